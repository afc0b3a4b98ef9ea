/*
 * Stand-in for the back end's SignalR server, which these machines lack. Started with
 * --urls http://127.0.0.1:PORT --hub NAME --event NAME, it maps one empty hub at /NAME and sends
 * each line of its standard input to every connected client as the line's UTF-8 bytes, under the
 * event name. It runs until stopped with Ctrl+C or killed.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace HubServer
{
    public class EventsHub : Hub
    {
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSignalR();
            var app = builder.Build();
            var eventName = app.Configuration["event"];
            app.MapHub<EventsHub>("/" + app.Configuration["hub"]);
            app.Start();
            var hubContext = app.Services.GetRequiredService<IHubContext<EventsHub>>();
            Task.Run(async () =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    await hubContext.Clients.All.SendAsync(eventName, Encoding.UTF8.GetBytes(line));
                }
            });
            app.WaitForShutdown();
        }
    }
}
