/*
 * Persists the agent's last lock decision as indented JSON at AppPaths.LockStateJson so it
 * outlives restarts. MarkLocked and MarkUnlocked load the file, set Desired, the action name, a
 * UTC timestamp and ServerSynced, then write it back. Load returns a new State with Desired
 * "unknown" when the file is missing, unreadable or holds invalid JSON. Read and write errors are
 * logged rather than thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace PCController
{
    public static class LockStateStore
    {
        public class State
        {
            public string Desired { get; set; } = "unknown"; // locked | unlocked
            public string LastAppliedAction { get; set; }
            public string LastAppliedAt { get; set; }
            public bool ServerSynced { get; set; }
        }

        public static State Load()
        {
            try
            {
                if (File.Exists(AppPaths.LockStateJson))
                {
                    var json = File.ReadAllText(AppPaths.LockStateJson);
                    var state = JsonConvert.DeserializeObject<State>(json);
                    // JSON that deserializes to null, such as the literal null, falls through to a
                    // new default State.
                    if (state != null) return state;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("LockStateStore", "Failed to load lock state", ex.Message);
            }

            return new State();
        }

        public static void Save(State state)
        {
            try
            {
                // Creates the folder on first save; CreateDirectory does nothing if it already
                // exists.
                Directory.CreateDirectory(AppPaths.RootDir);
                File.WriteAllText(AppPaths.LockStateJson, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.LogError("LockStateStore", "Failed to save lock state", ex);
            }
        }

        public static void MarkLocked(string action = "lock")
        {
            var state = Load();
            state.Desired = "locked";
            state.LastAppliedAction = action ?? "lock";
            // The "O" format gives the round-trip ISO 8601 form, ending in Z for a UTC value.
            state.LastAppliedAt = DateTime.UtcNow.ToString("O");
            state.ServerSynced = true;
            Save(state);
        }

        public static void MarkUnlocked(string action = "unlock")
        {
            var state = Load();
            state.Desired = "unlocked";
            state.LastAppliedAction = action ?? "unlock";
            state.LastAppliedAt = DateTime.UtcNow.ToString("O");
            state.ServerSynced = true;
            Save(state);
        }

        /// <summary>
        /// True only when Desired equals "unlocked" ignoring case; "locked", "unknown" or a missing
        /// file give false.
        /// </summary>
        public static bool ShouldStayUnlockedWhileOffline()
        {
            var state = Load();
            return string.Equals(state.Desired, "unlocked", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always show the kiosk lock on agent startup (fail closed).
        /// Server still controls unlock state after the app connects.
        /// </summary>
        public static bool ShouldFailClosedOnBoot()
        {
            // Returns true whatever the stored state holds.
            Load();
            return true;
        }
    }
}
