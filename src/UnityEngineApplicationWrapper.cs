/*
 * Subscribes to Unity's static Application.quitting event through reflection, so the code loads
 * and runs even without Unity.
 */
using System;
using System.Reflection;

namespace Sellerix.Protocol.Http.Client.EventsHandling
{
    public class UnityEngineApplicationWrapper
    {
        private static EventInfo s_quittingEvent;
        /// <summary>
        /// When the UnityEngine assembly cannot be resolved, the event stays null, and both add and
        /// remove do nothing.
        /// </summary>
        static UnityEngineApplicationWrapper()
        {
            var type = Type.GetType("UnityEngine.Application, UnityEngine");
            if (type == null)
            {
                return;
            }
            s_quittingEvent = type.GetEvent("quitting", BindingFlags.Public|BindingFlags.Static);
        }

        public static void AddQuittingHandler(Action handler)
        {
            if (s_quittingEvent == null)
            {
                return;
            }
            s_quittingEvent.AddEventHandler(null,handler);
        }
        public static void RemoveQuittingHandler(Action handler)
        {
            if (s_quittingEvent == null)
            {
                return;
            }
            s_quittingEvent.RemoveEventHandler(null,handler);
        }
    }
}
