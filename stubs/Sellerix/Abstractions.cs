/*
 * Stand-in for the maker's SignalR wrapper library (Sellerix.SignalR.Abstractions), which no
 * registry serves: a hub connection's state, the connection itself, and the factory that makes one
 * for a url and a hub name.
 */
using System;
using System.Threading.Tasks;

namespace Sellerix.SignalR.Abstractions
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public interface IConnection
    {
        ConnectionState State { get; }

        event Func<Exception, Task> Closed;

        Task StartAsync();

        Task StopAsync();

        /// <summary>
        /// Calls the handler with the event's one argument, read as the given type.
        /// </summary>
        void On(string eventName, Type argumentType, Action<object> handler);
    }

    public interface IConnectionFactory
    {
        IConnection CreateConnection(string url, string hubName);
    }
}
