/*
 * The tests' in-memory edge of the host: connections that a test can fail to start, close, and
 * send events through, each kept in the order it was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Sellerix.SignalR.Abstractions;

namespace Sellerix.Protocol.Http.Client.EventsHandling.Tests
{
    public class InMemoryConnection : IConnection
    {
        private readonly InMemoryConnectionFactory _factory;
        private readonly Dictionary<string, Action<object>> _handlers = new();

        public InMemoryConnection(InMemoryConnectionFactory factory, string url, string hubName)
        {
            _factory = factory;
            Url = url;
            HubName = hubName;
        }

        public string Url { get; }

        public string HubName { get; }

        public ConnectionState State { get; private set; }

        public event Func<Exception, Task> Closed;

        /// <summary>
        /// Like a hub connection, a link comes up a moment after the start.
        /// </summary>
        public async Task StartAsync()
        {
            await Task.Delay(10);
            if (_factory.DownUrl == Url)
            {
                throw new InvalidOperationException($"{Url} is down");
            }
            State = ConnectionState.Connected;
        }

        /// <summary>
        /// Like a hub connection, stopping a live link raises Closed without an exception.
        /// </summary>
        public Task StopAsync()
        {
            if (State == ConnectionState.Connected)
            {
                Close(null);
            }
            return Task.CompletedTask;
        }

        public void On(string eventName, Type argumentType, Action<object> handler)
        {
            _handlers.Add(eventName, handler);
        }

        public void Raise(string eventName, string text)
        {
            _handlers[eventName](Encoding.UTF8.GetBytes(text));
        }

        public void Close(Exception exception)
        {
            State = ConnectionState.Disconnected;
            Task.Run(() => Closed?.Invoke(exception));
        }
    }

    public class InMemoryConnectionFactory : IConnectionFactory
    {
        private readonly List<InMemoryConnection> _created = new();

        public volatile string DownUrl;

        public IConnection CreateConnection(string url, string hubName)
        {
            lock (_created)
            {
                _created.Add(new InMemoryConnection(this, url, hubName));
                return _created[^1];
            }
        }

        public InMemoryConnection[] Created(string url)
        {
            lock (_created)
            {
                return _created.Where(connection => connection.Url == url).ToArray();
            }
        }

        public InMemoryConnection Last(string url)
        {
            return Created(url).Last();
        }
    }
}
