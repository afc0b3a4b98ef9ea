/*
 * Keeps a single hub connection open for one event and restarts it whenever it closes
 * unexpectedly. Connect and stop both run under one semaphore, so at most one of them touches
 * _activeConnection at a time. A connect first stops any previous connection, starts a new one
 * with the event handler attached, and only then hooks Closed to a retry loop. That loop calls the
 * same connect path again with the reconnecting flag set. StopConnectionAsync sets the Stoped
 * state before stopping the link, and the Closed handler checks that state to tell a requested
 * stop from a dropped link.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sellerix.Logger;
using Sellerix.SignalR.Abstractions;
using Sellerix.SignalR.Extension;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public class ConnectionHandler : IDisposable
    {
        private readonly IConnectionFactory _connectionFactory;
        private readonly InternalLog _log;

        /// <summary>
        /// Volatile because the Closed handler reads it on whatever thread raises the event,
        /// outside the lock.
        /// </summary>
        private volatile InternalState _internalState;
        private IConnection _activeConnection;

        /// <summary>
        /// One permit: connect and stop calls queue behind each other instead of overlapping.
        /// </summary>
        private SemaphoreSlim _lock = new(1, 1);

        /// <summary>
        /// Reports Disconnected whenever no connection is stored, including after a stop or a
        /// failed start.
        /// </summary>
        public ConnectionState ConnectionState => _activeConnection?.State ?? ConnectionState.Disconnected;

        public ConnectionHandler(IConnectionFactory factory, ILog log)
        {
            _connectionFactory =   factory ?? throw new ArgumentNullException(nameof(factory));
            _log = new InternalLog();
            _log.Init(log ?? throw new ArgumentNullException(nameof(log)));
        }

        public Task ConnectAndSubscribeHubEvent<T>(string url, string hubName, string eventName, Action<T> action)
        {
            return ConnectAndSubscribeHubEvent(url, hubName, eventName, action, false);
        }

        /// <summary>
        /// The reconnecting flag changes the state recorded while starting, and ends a retry that
        /// finds a requested stop or a link already up; otherwise the connect steps are the same
        /// for first connects and retries.
        /// </summary>
        private async Task ConnectAndSubscribeHubEvent<T>(string url, string hubName, string eventName,
            Action<T> action,
            bool reconnecting)
        {
            await _lock.WaitAsync();
            try
            {
                // The retry loop checks these before it waits for the lock, so they are checked
                // again here: a stop or another connect may have run in between.
                if (reconnecting && (_internalState == InternalState.Stoped || ConnectionState == ConnectionState.Connected))
                {
                    return;
                }

                // Stopping the old link first keeps one live connection per handler; during a
                // reconnect this clears the connection that just closed.
                if (_activeConnection != null)
                {
                    await StopConnectionUnsafeAsync();
                }

                _internalState = reconnecting
                    ? InternalState.Reconnecting
                    : InternalState.Connecting;
                _log.ByLevel(LogLevel.Info, $"[{nameof(ConnectionHandler)}] Starting Connection");
                var connection = _connectionFactory.CreateConnection(url, hubName);
                connection.On(eventName, action);
                await connection.StartAsync(); //may throw the exception if connection was not established
                // A Stoped state at this point means the new connection must not be kept, so it is
                // stopped and never stored.
                if (_internalState == InternalState.Stoped)
                {
                    await connection.StopAsync();
                    return;
                }

                // Closed is attached only after a successful start, so a failed start raises no
                // reconnect; the exception goes to the caller or the retry loop instead.
                connection.Closed += async exception =>
                {
                    if (_internalState == InternalState.Stoped)
                    {
                        _log.ByLevel(LogLevel.Info, $"[{nameof(ConnectionHandler)}] Connection was stoped. No reconnect attempt needed");
                        return;
                    }

                    if (exception == null)
                    {
                        _log.ByLevel(LogLevel.Info, $"[{nameof(ConnectionHandler)}] Connection Closed without exception. Starting reconnect");
                    }
                    else
                    {
                        _log.ByLevel(LogLevel.Error,
                            $"[{nameof(ConnectionHandler)}] Connection Closed with exception. Starting reconnect. Exception:\n{exception}");
                    }

                    while (true)
                    {
                        try
                        {
                            // The loop ends once the stored connection reports Connected or
                            // Connecting, that is, after an attempt has succeeded, or once a stop
                            // was requested.
                            if (_internalState == InternalState.Stoped ||
                                ConnectionState == ConnectionState.Connected ||
                                ConnectionState == ConnectionState.Connecting)
                                break;
                            await ConnectAndSubscribeHubEvent(url, hubName, eventName, action, true);
                        }
                        catch (Exception e)
                        {
                            _log.ByLevel(LogLevel.Error,
                                $"[{nameof(ConnectionHandler)}] Exception while trying to reconnect wait and try to reconnect:\n{e}");
                            // Failed attempts retry every 500 ms with no limit on the number of
                            // tries.
                            await TaskHelper.Delay(TimeSpan.FromMilliseconds(500));
                        }
                    }
                };
                _activeConnection = connection;
                _log.ByLevel(LogLevel.Info, $"[{nameof(ConnectionHandler)}] Connection established");
            }
            catch // don't matter which exception occurred the internal state is the same
            {
                _internalState = InternalState.Disconnected;
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task StopConnectionAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Clearing the field atomically makes ConnectionState report Disconnected from
                // here on.
                var connection = Interlocked.Exchange(ref _activeConnection, null);
                // Stoped is set before StopAsync so that the Closed event raised by stopping sees
                // it and skips the reconnect.
                _internalState = InternalState.Stoped;
                if (connection != null) // if connection is attempting to connect it will be stoped on connection success
                {
                    await connection.StopAsync();
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// The caller must already hold _lock; this method also leaves _internalState unchanged.
        /// </summary>
        private async Task StopConnectionUnsafeAsync()
        {
            var connection = Interlocked.Exchange(ref _activeConnection, null);
            if (connection != null) // if connection is attempting to connect it will be stoped on connection success
            {
                await connection.StopAsync();
            }
        }


        /// <summary>
        /// Dispose starts the stop without waiting for it, and any fault is only logged through a
        /// continuation on the default scheduler.
        /// </summary>
        public void Dispose()
        {
            StopConnectionAsync().ContinueWith(
                t => _log.ByLevel(LogLevel.Exception,
                    $"[{nameof(ConnectionHandler)}] Exception while disposing connection {t.Exception}"),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskHelper.DefaultScheduler);
        }

        public enum InternalState
        {
            Connecting,
            Connected,
            Stoped,
            Disconnected,
            Reconnecting
        }
    }
}
