/*
 * Checks hot key settings: every transmitter invoke and the OSD invoke must be a permitted key
 * combination, and no two may share one combination. AreHotKeysValid merges the invokes into one
 * map keyed by UUID or "OSD". It runs IsValidKeyCombination on each entry and FindDuplicates on
 * the whole map, then folds both results into one tuple. A null or None combination counts as
 * valid and is never reported as a duplicate.
 */
namespace KVMClient
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Extio3.Types;

    public static class HotKeysHelper
    {
        /// <summary>
        /// Only these modifiers may appear as dead keys; any other dead key fails validation.
        /// </summary>
        private static Key[] allowedKeys = { Key.LeftControl, Key.RightControl, Key.LeftShift, Key.RightShift, Key.LeftAlt, Key.RightAlt };

        /// <summary>
        /// Item1 is true only when no entry is invalid and there are no duplicates. Item2 lists the
        /// keys of invalid entries and Item3 the duplicate groups.
        /// </summary>
        public static Tuple<bool, List<string>, List<DuplicateElement>> AreHotKeysValid(
            HotKeysSettings hotKeysSettings)
        {
            List<string> invalidKeys = new List<string>();

            // Copying leaves the caller's settings unchanged when OSD is added. Add throws if a
            // transmitter entry is already keyed "OSD".
            Dictionary<string, KeyCombination> combinedInvokes =
                new Dictionary<string, KeyCombination>(hotKeysSettings.TransmitterInvokesByUuid);
            combinedInvokes.Add("OSD", hotKeysSettings.OSDInvoke);

            foreach (KeyValuePair<string, KeyCombination> transmitterInvoke in combinedInvokes)
            {
                if (!IsValidKeyCombination(transmitterInvoke.Value))
                {
                    invalidKeys.Add(transmitterInvoke.Key);
                }
            }

            Tuple<bool, List<DuplicateElement>> dupResults = FindDuplicates(combinedInvokes);

            return new Tuple<bool, List<string>, List<DuplicateElement>>(!dupResults.Item1 && invalidKeys.Count == 0 , invalidKeys, dupResults.Item2);
        }

        public static Tuple<bool, List<DuplicateElement>> FindDuplicates(
            IDictionary<string, KeyCombination> transmitterInvokes)
        {
            // Groups entries whose combinations compare equal, so three UUIDs sharing one
            // combination give one element listing all three.
            List<DuplicateElement> dups = transmitterInvokes.GroupBy(ti => ti.Value)
                .Where(group => group.Count() > 1 && group.Key != KeyCombination.None)
                .Select(group => new DuplicateElement(group.Key, group.Select(x => x.Key).ToList()))
                .ToList();

            return new Tuple<bool, List<DuplicateElement>>(dups.Count != 0, dups);
        }

        /// <summary>
        /// Null or None means no hot key and passes. Otherwise one or two dead keys are required,
        /// though ScrollLock alone is allowed. Control plus ScrollLock without Shift or Alt fails,
        /// and Shift may not be the only modifier or be held on both sides. For example,
        /// Control+Shift+X passes, Shift+X fails, and Control+Alt+Shift+X fails with three dead
        /// keys.
        /// </summary>
        public static bool IsValidKeyCombination(KeyCombination keyCombination)
        {
            if (keyCombination == null || keyCombination == KeyCombination.None)
            {
                return true;
            }

            //Reserved key codes are not valid active keys
            if (keyCombination.ActiveKey <= Key.ErrorUndefined && keyCombination.ActiveKey >= Key.None)
            {
                return false;
            }

            // DeadKeys is enumerated again below, once for each Contains check.
            int deadKeyCount = keyCombination.DeadKeys.Count();

            //Get states for shift key pressed
            bool anyShift = keyCombination.DeadKeys.Contains(Key.LeftShift) ||
                            keyCombination.DeadKeys.Contains(Key.RightShift);
            bool bothShift = keyCombination.DeadKeys.Contains(Key.LeftShift) &&
                             keyCombination.DeadKeys.Contains(Key.RightShift);

            //Get states for control key pressed
            bool anyControl = keyCombination.DeadKeys.Contains(Key.LeftControl) ||
                              keyCombination.DeadKeys.Contains(Key.RightControl);

            //Get states for alt key pressed
            bool anyAlt = keyCombination.DeadKeys.Contains(Key.LeftAlt) ||
                          keyCombination.DeadKeys.Contains(Key.RightAlt);

            if (deadKeyCount == 0 && keyCombination.ActiveKey != Key.ScrollLock)
            {
                return false;
            }

            if (deadKeyCount > 2)
            {
                return false;
            }

            if (keyCombination.ActiveKey == Key.ScrollLock && anyControl && !anyShift && !anyAlt)
            {
                return false;
            }

            // The first clause rejects Shift as the lone modifier; the second rejects LeftShift
            // together with RightShift in any combination.
            if ((deadKeyCount == 1 && anyShift) || bothShift)
            {
                return false;
            }

            //Need to make sure only allowed characters are in key combination
            foreach (Key key in keyCombination.DeadKeys)
            {
                if (!Array.Exists(allowedKeys, k => k == key))
                {
                    return false;
                }
            }

            return true;
        }

        #region Nested types

        /// <summary>
        /// Holds one shared combination and the UUIDs, or "OSD", that use it.
        /// </summary>
        public class DuplicateElement
        {
            public DuplicateElement(KeyCombination keyCombination, IList<string> uuids)
            {
                KeyCombination = keyCombination;
                // ToList copies the list, so later changes to the caller's list do not affect this
                // element.
                Uuids = uuids.ToList();
            }

            public KeyCombination KeyCombination { get; private set; }

            public List<string> Uuids { get; private set; }
        }

        #endregion
    }
}
