/*
 * Stand-in for the maker's SignalR wrapper library (Sellerix.SignalR.Extension), which no registry
 * serves: the typed event registration over IConnection's untyped one.
 */
using System;
using Sellerix.SignalR.Abstractions;

namespace Sellerix.SignalR.Extension
{
    public static class ConnectionExtensions
    {
        public static void On<T>(this IConnection connection, string eventName, Action<T> action)
        {
            connection.On(eventName, typeof(T), argument => action((T)argument));
        }
    }
}
