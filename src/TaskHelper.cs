/*
 * Small wrappers around Task.Delay and the default scheduler.
 */
using System;
using System.Threading.Tasks;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    internal class TaskHelper
    {
        public static Task Delay(TimeSpan delay)
        {
            return Task.Delay(delay);
        }

        public static TaskScheduler DefaultScheduler => TaskScheduler.Default;
    }
}
