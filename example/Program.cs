/*
 * The library's short example: arguments in threes, url hub event, one configuration entry each.
 * It prints every event's bytes as UTF-8 text until Enter is pressed, then stops its connections.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Sellerix.Logger;
using Sellerix.Protocol.Http.Client;
using Sellerix.Protocol.Http.Client.EventsHandling;
using Sellerix.SignalR;
using Sellerix.SignalR.Configuration.Editor;

namespace Example
{
    /// <summary>
    /// Prints each event's payload as text, so the example needs no type of its own for the data it
    /// receives.
    /// </summary>
    public class PrintingEventClient : IHttpEventClient
    {
        public void HandleEvent(byte[] eventData)
        {
            // Encoding.UTF8.GetString replaces invalid byte sequences with U+FFFD instead of
            // throwing, so any payload prints.
            Console.WriteLine($"[{nameof(PrintingEventClient)}] {Encoding.UTF8.GetString(eventData)}");
        }

        public Action GetEventHandlerAction(byte[] eventData)
        {
            // The lambda captures eventData, so a handler bound to a thread can run it later and
            // still print these bytes.
            return () => HandleEvent(eventData);
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Integer division drops leftover arguments: 7 arguments give 2 connections and the
            // seventh is ignored, while fewer than 3 give an empty array.
            var connections = new SignalRConfigurionDetails[args.Length / 3];
            for (var i = 0; i < connections.Length; i++)
            {
                // Entry i takes arguments 3i, 3i+1 and 3i+2 as url, hub and event; for i = 1 that
                // is args[3], args[4] and args[5].
                connections[i] = new SignalRConfigurionDetails { Url = args[3 * i], HubName = args[3 * i + 1], EventName = args[3 * i + 2] };
            }

            var log = new ConsoleLog();
            var factory = new SignalRConnectionFactory();
            // The lambda ignores its details, so every connection handler shares one factory and
            // one log.
            var handler = HttpEventsHandler.CreateUnbounded(new SignalRConfiguration { Connections = connections },
                details => new ConnectionHandler(factory, log), new PrintingEventClient());
            // With no arguments the list is empty and nothing connects; if any endpoint fails to
            // start, the exception ends the program here.
            await handler.ConnectAsync();
            // Events print from the connections' own threads while this call blocks.
            Console.ReadLine();
            await handler.StopConnectionAsync();
        }
    }
}
