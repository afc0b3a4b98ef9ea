/*
 * Connects to every endpoint in the configuration and sends each binary event to one shared
 * executor. ConnectAsync builds one ConnectionHandler per configuration entry and connects them
 * all in parallel on the thread pool. The executor chosen by the factory methods decides whether
 * handlers run on the receiving thread or are posted to the creating thread's context. Stops are
 * triggered by StopConnectionAsync, by Dispose, or by the Unity quitting event registered in the
 * constructor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Sellerix.Logger;
using Sellerix.SignalR.Configuration;
using Sellerix.SignalR.Configuration.Editor;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public class HttpEventsHandler : IDisposable
    {
        private readonly Func<SignalRConfigurionDetails, ConnectionHandler> _connectionHandlerFactory;
        private readonly IConfiguration _configuration;
        private readonly IHttpEventExecutor _httpEventExecutor;
        ConnectionHandler[] _connectionHandlers;

        /// <summary>
        /// Registering the quitting handler here means every instance stops its connections when
        /// the application quits; outside Unity the registration does nothing.
        /// </summary>
        internal HttpEventsHandler(IConfiguration configuration,
            Func<SignalRConfigurionDetails, ConnectionHandler> connectionHandlerFactory,
            IHttpEventExecutor httpEventExecutor)
        {
            _configuration = configuration;
            _httpEventExecutor = httpEventExecutor;
            _connectionHandlerFactory = connectionHandlerFactory;
            UnityEngineApplicationWrapper.AddQuittingHandler(OnQuiting);
        }

        public Task ConnectAsync()
        {
            var connections = _configuration.Connections;
            if (connections == null)
            {
                // A null list throws synchronously, before any task is created.
                throw new ArgumentNullException(nameof(_configuration), $"Can't use {_configuration} because of missing connections list in it");
            }

            if (connections.Length == 0)
            {
                // An empty list only logs a warning, and the returned task completes with no
                // connections.
                Log.Warn($"[{nameof(HttpEventsHandler)}] No connections configurations. Nothing to do");
            }
            
            return Task.Run(async () =>
            { 
                // The array is allocated before any connect starts, so each slot can be filled by
                // its index from the parallel lambdas.
                _connectionHandlers = new ConnectionHandler[connections.Length];
            
                // If any single connect fails, the returned task faults, while the connections
                // that did succeed stay open.
                await Task.WhenAll(connections.Select(async (details, index) =>
                {
                    var connectionHandler = _connectionHandlerFactory(details);
                    _connectionHandlers[index] = connectionHandler;
                    await connectionHandler.ConnectAndSubscribeHubEvent<byte[]>(details.Url, details.HubName, details.EventName,
                        _httpEventExecutor.HandleEvent);
                }));
            });
        }

        public async Task StopConnectionAsync()
        {
            // Before ConnectAsync or after Dispose there is nothing to stop.
            if (_connectionHandlers == null || _connectionHandlers.Length == 0)
            {
                return;
            }
            await Task.WhenAll(_connectionHandlers.Select(connectionHandler => connectionHandler.StopConnectionAsync()));
        }

        void OnQuiting()
        {
            // Removing itself first keeps this from running more than once per instance.
            UnityEngineApplicationWrapper.RemoveQuittingHandler(OnQuiting);
            // Only faults are observed; they are logged on the synchronization context current
            // during the quit callback.
            StopConnectionAsync().ContinueWith(t => {if (t.Exception != null) Log.Error(t.Exception);}, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void Dispose()
        {
            UnityEngineApplicationWrapper.RemoveQuittingHandler(OnQuiting);
            if (_connectionHandlers == null || _connectionHandlers.Length == 0)
            {
                return;
            }
            Array.ForEach(_connectionHandlers, connectionHandler =>
            {
                connectionHandler.StopConnectionAsync();
                connectionHandler.Dispose();
            });
            // Clearing the array makes later stop and dispose calls no-ops.
            _connectionHandlers = null;
        }

        public static HttpEventsHandler CreateBoundedToCurrentThread(IConfiguration configuration, Func<SignalRConfigurionDetails, ConnectionHandler> connectionHandlerFactory, IHttpEventClient httpEventClient)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (connectionHandlerFactory == null) throw new ArgumentNullException(nameof(connectionHandlerFactory));
            if (httpEventClient == null) throw new ArgumentNullException(nameof(httpEventClient));
            // With no context, or with the plain base SynchronizationContext that posts to the
            // thread pool, there is no thread to bind to, so events are handled unbounded.
            if (System.Threading.SynchronizationContext.Current == null || System.Threading.SynchronizationContext.Current.GetType() ==
                typeof(System.Threading.SynchronizationContext))
            {
                return CreateUnbounded(configuration, connectionHandlerFactory, httpEventClient);
            }
            
            // The context is captured on the calling thread, so events are posted back to the
            // thread that called this factory.
            return new HttpEventsHandler(configuration, connectionHandlerFactory, new SingleThreadEventExecutor(System.Threading.SynchronizationContext.Current, httpEventClient));
        }

        public static HttpEventsHandler CreateUnbounded(IConfiguration configuration, Func<SignalRConfigurionDetails, ConnectionHandler> connectionHandlerFactory, IHttpEventClient httpEventClient)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (connectionHandlerFactory == null) throw new ArgumentNullException(nameof(connectionHandlerFactory));
            if (httpEventClient == null) throw new ArgumentNullException(nameof(httpEventClient));
            
            return new HttpEventsHandler(configuration, connectionHandlerFactory, new UnboundedEventExecutor(httpEventClient));
        }
    }

}
