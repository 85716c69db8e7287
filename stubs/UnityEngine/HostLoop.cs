// Stand-in for the Unity engine's clock and player loop. The engine runs frames by itself; here
// the host steps them, each by the time it names.
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class HostLoop
    {
        /// <summary>
        /// Runs one frame of the given length: Start on behaviours that have not started, then
        /// Update, then LateUpdate, on enabled behaviours of active objects; then the objects
        /// passed to Destroy this frame are destroyed.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;

            MonoBehaviour[] behaviours = GameObject.World.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (Runs(behaviour) && !behaviour.started)
                {
                    behaviour.started = true;
                    Messages.Send(behaviour, "Start", null);
                }
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (Runs(behaviour))
                    Messages.Send(behaviour, "Update", null);
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (Runs(behaviour))
                    Messages.Send(behaviour, "LateUpdate", null);
            }
            Object.FinishDestroys();
        }

        private static bool Runs(MonoBehaviour behaviour)
        {
            return behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }
    }
}
