/*
 * Stand-in for Unity's engine assembly, which can't run here: only the application's quitting
 * event, raised by Quit as the engine raises it when a game quits.
 */
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action quitting;

        public static void Quit()
        {
            quitting?.Invoke();
        }
    }
}
