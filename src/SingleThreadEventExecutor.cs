/*
 * Runs each event's handler on one captured SynchronizationContext. The client turns the raw bytes
 * into an action on the receiving thread, and only that action is posted, so the handler body runs
 * on the context's thread asynchronously.
 */
using System;
using System.Threading;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    internal class SingleThreadEventExecutor : IHttpEventExecutor
    {
        private readonly SynchronizationContext _synchronizationContext;
        private readonly IHttpEventClient _eventClient;
        private readonly SendOrPostCallback _sendOrPostCallback;

        public SingleThreadEventExecutor(SynchronizationContext synchronizationContext, IHttpEventClient eventClient)
        {
            _eventClient = eventClient;
            // The callback is created once, so each post reuses it rather than allocating a new
            // delegate.
            _sendOrPostCallback = (state) => {((Action)state).Invoke(); };
            
            _synchronizationContext = synchronizationContext;
        }

        public void HandleEvent(byte[] eventData)
        {
            var action = _eventClient.GetEventHandlerAction(eventData);
            _synchronizationContext.Post(_sendOrPostCallback, action);
        }
    }
    
}
