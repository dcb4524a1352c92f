/*
 * Limits how many ragdolls exist at once and chooses which ones to keep. ShouldRagdoll decides
 * whether a new ragdoll at a position is worth keeping, and StartTracking registers one. When the
 * list is full, the newcomer replaces the entry in the last allowed slot. Each item's score is its
 * squared distance from the player plus an age term, and lower is better. The list is sorted
 * ascending, so the last entry is the one to drop. The per-frame Update callback refreshes the
 * limits from the ragdoll setting, advances the shared clock and expires old or destroyed entries.
 * OnShift keeps live ragdolls in place when the floating origin moves.
 */
using ModLoader;
using Welremex;
using System.Collections.Generic;
using UnityEngine;

using Vector3Int = Welremex.Vector3Int;
using Time = UnityEngine.Time;

namespace ColonySurvival.Client
{
    [ModLoader.ModManager]
    public static class RagdollTracker
    {
        /// <summary>
        /// The start voxel is converted from floating-origin space to real coordinates, so later
        /// origin shifts leave its score unchanged.
        /// </summary>
        private struct RagdollItem
        {
            public Transform transform;
            public double creationTime;
            public Vector3Int startPosition;

            public RagdollItem(Transform transform, double creationTime)
            {
                this.startPosition = new Vector3Int(FloatingOrigin.FakeToReal(transform.position));
                this.transform = transform;
                this.creationTime = creationTime;
            }
        }

        /// <summary>
        /// Both score parts read the static playerLocation and timeNow, so a sort uses whatever
        /// those held at the moment it ran.
        /// </summary>
        private class RagdollSorter : IComparer<RagdollItem>
        {
            public int Compare(RagdollItem x, RagdollItem y)
            {
                return Compare(x.startPosition, x.creationTime, y.startPosition, y.creationTime);
            }

            public int Compare(Vector3Int posA, double timeA, Vector3Int posB, double timeB)
            {
                // Example: 10 voxels away and 3 seconds old gives 100 - (5-3)^2 = 96; the same
                // distance at 9 seconds gives 100 + 2*(9-5)^2 = 132.
                var valA = (posA - playerLocation).SqrMagnitudeFloat + TimeToHeuristic(timeA);
                var valB = (posB - playerLocation).SqrMagnitudeFloat + TimeToHeuristic(timeB);
                return valA.CompareTo(valB);
            }

            private static float TimeToHeuristic(double time)
            {
                float howLongAgo = (float)(timeNow - time);
                // Heuristic: Rbfs last longer, but there's a disadvantage to a longer timer
                // For the first two seconds, it behaves as if they're all spawned at once, because they're equally interesting still.
                // Between 2 and 5 seconds, they scale like a distance away from the player, so the older ones become worth less.
                // After 5 seconds, we scale a quadratic cost on them, so that rbfs get cleared within 15 seconds at most at higher settings.
                if (howLongAgo == 0f)
                    return howLongAgo;
                // An age of exactly zero, as for a candidate scored at timeNow, yields 0, so a
                // newcomer lacks the -100 bonus that tracked ragdolls under two seconds old get.
                // The curve jumps from -100 to -9 at 2 seconds and meets 0 from both sides at 5.
                if (howLongAgo < 2f)
                    return -100;
                if (howLongAgo < 5f)
                {
                    howLongAgo = 5f - howLongAgo;
                    return -1f * howLongAgo * howLongAgo;
                }
                else
                {
                    howLongAgo = howLongAgo - 5f;
                    return 2f * howLongAgo * howLongAgo;
                }
            }
        }

        /// <summary>
        /// Entries added by StartTracking stay unsorted until the next sort in ShouldRagdoll.
        /// </summary>
        static List<RagdollItem> trackedTransforms = new List<RagdollItem>();
        static RagdollSorter ragdollSorter = new RagdollSorter();

        /// <summary>
        /// Each stamp holds the frame in which its work last ran. -1 never equals Time.frameCount,
        /// which forces a new sort.
        /// </summary>
        static int frameLastSort = 0;
        static int frameLastPlayerUpdate = 0;

        static double timeNow = 0;
        static Vector3Int playerLocation;

        /// <summary>
        /// Both stay 0 until Update maps a known setting, and 0 makes ShouldRagdoll refuse every
        /// ragdoll.
        /// </summary>
        public static int settingMaxActive;
        public static double settingMaxTime;

        public static void StartTracking(Transform transform)
        {
            var item = new RagdollItem(transform, timeNow);

            if (trackedTransforms.Count < settingMaxActive)
            {
                trackedTransforms.Add(item);
            }
            else
            {
                // The whole parent GameObject is destroyed, not only the tracked transform, and
                // its slot goes to the new item.
                Object.Destroy(trackedTransforms[settingMaxActive - 1].transform.parent.gameObject);
                trackedTransforms[settingMaxActive - 1] = item;
            }

            // We need to re-sort the new item in its list.
            frameLastSort = -1;
        }

        public static bool ShouldRagdoll(Vector3 location)
        {
            if (settingMaxActive == 0)
                return false;

            // Below the cap every ragdoll is accepted without scoring.
            if (trackedTransforms.Count < settingMaxActive)
                return true;

            var currentFrame = Time.frameCount;

            if (frameLastPlayerUpdate != currentFrame)
            {
                frameLastPlayerUpdate = currentFrame;
                playerLocation = new Vector3Int(PlayerBody.PositionRealCamera);
            }

            if (frameLastSort != currentFrame)
            {
                frameLastSort = currentFrame;
                trackedTransforms.Sort(ragdollSorter);
            }

            // After the sort this entry has the highest score, so it is the one a newcomer would
            // displace.
            var checkedItem = trackedTransforms[trackedTransforms.Count - 1];

            // The candidate is accepted when its score is at most the worst one, so ties favour
            // the newcomer.
            return ragdollSorter.Compare(new Vector3Int(location), timeNow, checkedItem.startPosition, checkedItem.creationTime) <= 0;
        }

        [ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.client.ragdollupdate")]
        static void Update()
        {
            // Re-read every frame, so a setting change applies at once. Only High and VeryHigh
            // keep ragdolls longer than 10 seconds.
            switch ((Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll)SavedVariables.Get.Ragdoll)
            {
                case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.VeryHigh:
                    settingMaxActive = 64;
                    settingMaxTime = 15;
                    break;
                case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.High:
                    settingMaxActive = 32;
                    settingMaxTime = 12;
                    break;
                case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.Medium:
                    settingMaxActive = 16;
                    settingMaxTime = 10;
                    break;
                case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.Low:
                    settingMaxActive = 8;
                    settingMaxTime = 10;
                    break;
                case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.VeryLow:
                    settingMaxActive = 4;
                    settingMaxTime = 10;
                    break;
                case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.Minimum:
                    settingMaxActive = 2;
                    settingMaxTime = 10;
                    break;
            }

            timeNow = ServerTime.SecondsSinceStart;

            // i only advances when nothing was removed, because RemoveAt shifts the next entry
            // into slot i.
            for (int i = 0; i < trackedTransforms.Count;)
            {
                var item = trackedTransforms[i];
                // Unity compares a destroyed Transform equal to null, so ragdolls destroyed
                // elsewhere just drop out.
                if (item.transform == null)
                {
                    trackedTransforms.RemoveAt(i);
                }
                else if (timeNow - item.creationTime > settingMaxTime)
                {
                    Object.Destroy(item.transform.parent.gameObject);
                    trackedTransforms.RemoveAt(i);
                }
                else
                {
                    ++i;
                }
            }
        }

        [ModCallback(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.ragdollmove")]
        static void OnShift(Vector3Int shift)
        {
            var offset = shift.Vector;

            for (int i = 0; i < trackedTransforms.Count;)
            {
                var item = trackedTransforms[i];
                if (item.transform == null)
                {
                    trackedTransforms.RemoveAt(i);
                }
                else
                {
                    // Moving each ragdoll against the shift keeps it at the same real position;
                    // startPosition is already real and needs no change.
                    item.transform.position -= offset;
                    ++i;
                }
            }
        }
    }
}
