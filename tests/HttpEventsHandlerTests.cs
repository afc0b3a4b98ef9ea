/*
 * The library's jobs, each through its public factories as a caller joins them:
 * details => new ConnectionHandler(factory, log), with an in-memory connection factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sellerix.Logger;
using Sellerix.SignalR.Abstractions;
using Sellerix.SignalR.Configuration.Editor;
using Xunit;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Tests
{
    /// <summary>
    /// The test class is its own IHttpEventClient, so every handler built here writes decoded
    /// events into _handled. xUnit makes a fresh instance for each test, so each test starts with
    /// empty lists and a new factory.
    /// </summary>
    public class HttpEventsHandlerTests : IHttpEventClient
    {
        private readonly InMemoryConnectionFactory _factory = new();
        /// <summary>
        /// Keeps every ConnectionHandler in creation order, so tests can check their states and
        /// AssertStoppedWithoutReconnect covers them all.
        /// </summary>
        private readonly List<ConnectionHandler> _connectionHandlers = new();
        private readonly List<string> _handled = new();

        void IHttpEventClient.HandleEvent(byte[] eventData)
        {
            // Locked because events may be handled on threads other than the test's.
            lock (_handled)
            {
                _handled.Add(Encoding.UTF8.GetString(eventData));
            }
        }

        Action IHttpEventClient.GetEventHandlerAction(byte[] eventData)
        {
            // Delegates to HandleEvent, so a posted action records the same text as a direct call.
            return () => ((IHttpEventClient)this).HandleEvent(eventData);
        }

        /// <summary>
        /// Fits the handler-factory delegate that HttpEventsHandler takes. Since details is
        /// ignored, a test may pass null to get a standalone ConnectionHandler.
        /// </summary>
        private ConnectionHandler NewConnectionHandler(SignalRConfigurionDetails details)
        {
            var connectionHandler = new ConnectionHandler(_factory, new ConsoleLog());
            lock (_connectionHandlers)
            {
                _connectionHandlers.Add(connectionHandler);
            }
            return connectionHandler;
        }

        /// <summary>
        /// Derives each endpoint's names from its url: "a" gives hub "aHub" and event "aEvent", the
        /// names that Raise and the HubName asserts use.
        /// </summary>
        private static SignalRConfiguration Configuration(params string[] urls)
        {
            return new SignalRConfiguration
            {
                Connections = urls.Select(url => new SignalRConfigurionDetails { Url = url, HubName = url + "Hub", EventName = url + "Event" }).ToArray()
            };
        }

        /// <summary>
        /// With no urls, Connections is an empty array, which ConnectAsync accepts.
        /// </summary>
        private async Task<HttpEventsHandler> ConnectUnbounded(params string[] urls)
        {
            var handler = HttpEventsHandler.CreateUnbounded(Configuration(urls), NewConnectionHandler, this);
            await handler.ConnectAsync();
            return handler;
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            // Polls every 10 ms up to 500 times, about five seconds. The final assert makes a
            // condition that never holds fail the test instead of hanging it.
            for (var i = 0; i < 500 && !condition(); i++)
            {
                await Task.Delay(10);
            }
            Assert.True(condition());
        }

        private async Task AssertStoppedWithoutReconnect(params string[] urls)
        {
            // Counts connections per url only once every recorded handler is Disconnected. After a
            // 1.2 s wait the counts must be unchanged, so a reconnect or retry started after the
            // stop would show as a new connection.
            await WaitUntil(() => _connectionHandlers.All(handler => handler.ConnectionState == ConnectionState.Disconnected));
            var created = urls.Select(url => _factory.Created(url).Length).ToArray();
            await Task.Delay(1200);
            Assert.Equal(created, urls.Select(url => _factory.Created(url).Length));
            // The newest connection for each url must be down as well, not just the handlers' view
            // of it.
            Assert.All(urls, url => Assert.Equal(ConnectionState.Disconnected, _factory.Last(url).State));
        }

        [Fact]
        public async Task EventsFromEveryEndpointReachTheClient()
        {
            await ConnectUnbounded("a", "b");

            Assert.Equal("aHub", _factory.Last("a").HubName);
            Assert.Equal("bHub", _factory.Last("b").HubName);
            _factory.Last("a").Raise("aEvent", "1");
            _factory.Last("b").Raise("bEvent", "2");
            // Raise runs the subscribed handler synchronously, so an unbounded handler has
            // recorded both texts before this check, in raise order.
            Assert.Equal(new[] { "1", "2" }, _handled);
        }

        [Fact]
        public async Task BoundedHandlerPostsToTheCreatingContextOrFallsBackToHandleEvent()
        {
            // The bounded factory captures the current SynchronizationContext: "a" gets the
            // recording context and "b" gets null. The old context is restored so the rest of the
            // test runs as before.
            var previous = SynchronizationContext.Current;
            var context = new RecordingContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var bounded = HttpEventsHandler.CreateBoundedToCurrentThread(Configuration("a"), NewConnectionHandler, this);
            SynchronizationContext.SetSynchronizationContext(null);
            var unbounded = HttpEventsHandler.CreateBoundedToCurrentThread(Configuration("b"), NewConnectionHandler, this);
            SynchronizationContext.SetSynchronizationContext(previous);
            await bounded.ConnectAsync();
            await unbounded.ConnectAsync();

            _factory.Last("a").Raise("aEvent", "posted");
            // The event for "a" is only queued on the recording context, so nothing is handled
            // until the test runs the posted action.
            Assert.Empty(_handled);
            context.Posted.Single().Invoke();
            _factory.Last("b").Raise("bEvent", "direct");
            // "b" had no context to post to, so its event went straight to HandleEvent.
            Assert.Equal(new[] { "posted", "direct" }, _handled);
        }

        [Fact]
        public async Task ConnectAsyncChecksTheListAndFaultsOnAFailedEndpointOnly()
        {
            var unconfigured = HttpEventsHandler.CreateUnbounded(new SignalRConfiguration(), NewConnectionHandler, this);
            // Null Connections makes ConnectAsync throw ArgumentNullException during the call
            // itself, not in the returned task, which is why the task is discarded inside
            // Record.Exception.
            Assert.IsType<ArgumentNullException>(Record.Exception(() => { _ = unconfigured.ConnectAsync(); }));
            // An empty list connects nothing and succeeds.
            await ConnectUnbounded();

            // From here every StartAsync for "b" throws InvalidOperationException.
            _factory.DownUrl = "b";
            await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectUnbounded("a", "b"));
            Assert.Equal(ConnectionState.Connected, _factory.Last("a").State);
            // The expected order, "a" then "b", assumes handlers are created in configuration
            // order.
            Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Disconnected }, _connectionHandlers.Select(handler => handler.ConnectionState));
        }

        [Fact]
        public async Task ClosedLinkIsReconnectedAndFailedReconnectsAreRetried()
        {
            await ConnectUnbounded("a");

            // A close with an exception and a close with null each lead to a new connection. The
            // counts 2 and 3 include the first connection.
            _factory.Last("a").Close(new Exception("dropped"));
            await WaitUntil(() => _factory.Created("a").Length == 2 && _factory.Last("a").State == ConnectionState.Connected);
            _factory.Last("a").Close(null);
            await WaitUntil(() => _factory.Created("a").Length == 3 && _factory.Last("a").State == ConnectionState.Connected);

            _factory.DownUrl = "a";
            _factory.Last("a").Close(new Exception("dropped"));
            // Three connections existed before this drop, so reaching five means at least two
            // reconnect attempts failed and were retried.
            await WaitUntil(() => _factory.Created("a").Length >= 5);
            _factory.DownUrl = null;
            // Once the url is up again, a later retry succeeds. The event raised through the
            // newest connection then shows that the new link is subscribed.
            await WaitUntil(() => _connectionHandlers[0].ConnectionState == ConnectionState.Connected);
            _factory.Last("a").Raise("aEvent", "after reconnect");
            Assert.Equal(new[] { "after reconnect" }, _handled);

            // A second connect replaces the live link, and the replaced link is not reconnected.
            var created = _factory.Created("a").Length;
            // The subscriber does nothing, because only the connection count is checked.
            await _connectionHandlers[0].ConnectAndSubscribeHubEvent<byte[]>("a", "aHub", "aEvent", (byte[] eventData) => { });
            await Task.Delay(1200);
            // Exactly one more connection is allowed: the one this connect made.
            Assert.Equal(created + 1, _factory.Created("a").Length);
        }

        [Fact]
        public async Task StopEndsTheLinksAndTheRetriesWithoutReconnect()
        {
            var handler = await ConnectUnbounded("a", "b");
            await handler.StopConnectionAsync();
            await AssertStoppedWithoutReconnect("a", "b");

            // A standalone ConnectionHandler with no HttpEventsHandler above it. It is recorded in
            // _connectionHandlers, so the final check covers it.
            var connectionHandler = NewConnectionHandler(null);
            await connectionHandler.ConnectAndSubscribeHubEvent<byte[]>("c", "cHub", "cEvent", (byte[] eventData) => { });
            _factory.DownUrl = "c";
            _factory.Last("c").Close(new Exception("dropped"));
            // Three or more "c" connections means retries against the down url are under way when
            // the stop is called.
            await WaitUntil(() => _factory.Created("c").Length >= 3);
            await connectionHandler.StopConnectionAsync();
            // With the url back up, any retry still pending would succeed and add a connection,
            // which the final check would catch.
            _factory.DownUrl = null;
            await AssertStoppedWithoutReconnect("c");
        }

        [Fact]
        public async Task DisposeStopsEveryConnection()
        {
            var handler = await ConnectUnbounded("a", "b");
            // Dispose returns without a task, so the stop is checked by polling. The later
            // StopConnectionAsync must still complete without throwing.
            handler.Dispose();
            await AssertStoppedWithoutReconnect("a", "b");
            await handler.StopConnectionAsync();
        }

        [Fact]
        public async Task QuittingTheApplicationStopsEveryConnection()
        {
            await ConnectUnbounded("a", "b");

            var previous = SynchronizationContext.Current;
            // Quitting is raised while a recording context is current, and nothing posted to that
            // context is ever run. The connections must therefore stop without relying on work
            // posted there.
            SynchronizationContext.SetSynchronizationContext(new RecordingContext());
            UnityEngine.Application.Quit();
            SynchronizationContext.SetSynchronizationContext(previous);
            await AssertStoppedWithoutReconnect("a", "b");
        }

        private class RecordingContext : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks are stored, not run, so the test decides when a bounded handler's
            /// work happens.
            /// </summary>
            public readonly List<Action> Posted = new();

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Wraps callback and state into one Action that the test can invoke.
                Posted.Add(() => callback(state));
            }
        }
    }
}
