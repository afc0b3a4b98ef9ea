/*
 * Stand-in for the maker's SignalR wrapper library (Sellerix.SignalR), which no registry serves:
 * each connection hands on to a HubConnection of Microsoft.AspNetCore.SignalR.Client built for
 * url + "/" + hubName.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Sellerix.SignalR.Abstractions;

namespace Sellerix.SignalR
{
    /// <summary>
    /// Adapts a SignalR client HubConnection to IConnection: its Connecting and Reconnecting states
    /// both report as Connecting, Closed handlers attach straight to the HubConnection, and each
    /// event passes its single argument to the handler.
    /// </summary>
    public class SignalRConnectionFactory : IConnectionFactory
    {
        public IConnection CreateConnection(string url, string hubName)
        {
            return new SignalRConnection(new HubConnectionBuilder().WithUrl(url + "/" + hubName).Build());
        }
    }

    public class SignalRConnection : IConnection
    {
        private readonly HubConnection _hubConnection;

        public SignalRConnection(HubConnection hubConnection)
        {
            _hubConnection = hubConnection;
        }

        public ConnectionState State => _hubConnection.State switch
        {
            HubConnectionState.Connected => ConnectionState.Connected,
            HubConnectionState.Disconnected => ConnectionState.Disconnected,
            _ => ConnectionState.Connecting
        };

        public event Func<Exception, Task> Closed
        {
            add => _hubConnection.Closed += value;
            remove => _hubConnection.Closed -= value;
        }

        public Task StartAsync()
        {
            return _hubConnection.StartAsync();
        }

        public Task StopAsync()
        {
            return _hubConnection.StopAsync();
        }

        public void On(string eventName, Type argumentType, Action<object> handler)
        {
            _hubConnection.On(eventName, new[] { argumentType }, (arguments, state) =>
            {
                handler(arguments[0]);
                return Task.CompletedTask;
            }, null);
        }
    }
}
