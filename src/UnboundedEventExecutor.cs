/*
 * Passes each event straight to the client on whichever thread received it, with no marshalling.
 */
using Sellerix.Protocol.Http.Client;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public class UnboundedEventExecutor : IHttpEventExecutor
    {
        private readonly IHttpEventClient _eventClient;

        public UnboundedEventExecutor(IHttpEventClient eventClient)
        {
            _eventClient = eventClient;
        }

        public void HandleEvent(byte[] eventData)
        {
            _eventClient.HandleEvent(eventData);
        }
    }
}
