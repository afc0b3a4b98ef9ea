/*
 * Lets incoming bytes be handled directly or on a chosen thread.
 */
namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    internal interface IHttpEventExecutor
    {
        void HandleEvent(byte[] eventData);
    }
}
