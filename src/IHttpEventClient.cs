/*
 * What the game's code implements to receive events: the bytes either handled at once, or turned
 * into an action that runs later on the thread the handler was bound to.
 */
using System;

namespace Sellerix.Protocol.Http.Client
{
    public interface IHttpEventClient
    {
        void HandleEvent(byte[] eventData);

        Action GetEventHandlerAction(byte[] eventData);
    }
}
