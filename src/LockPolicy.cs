/*
 * Pure lock-mode rules: decoding a stored mode, who counts as owner, what automatic and manual
 * access each mode allows, the toggle order, and whether a requested change may be applied, plus
 * display text.
 */
namespace Cofferforge
{
    internal static class LockPolicy
    {
        internal static bool Valid(int mode)
        {
            return mode >= (int)LockMode.Unlocked && mode <= (int)LockMode.Hard;
        }

        /// <summary>
        /// -1 means no stored mode, so the legacy flag decides. An out-of-range mode, or one
        /// disagreeing with the flag (non-zero must pair with legacyLocked), gives Hard: stored 0
        /// with legacyLocked true gives Hard.
        /// </summary>
        internal static LockMode Resolve(int storedMode, bool legacyLocked)
        {
            if (storedMode == -1)
                return legacyLocked ? LockMode.Hard : LockMode.Unlocked;
            if (!Valid(storedMode) || (storedMode != 0) != legacyLocked)
                return LockMode.Hard;
            return (LockMode)storedMode;
        }

        /// <summary>
        /// Needs a non-zero creator equal to the recorded owner and acting.
        /// </summary>
        internal static bool Owner(long creator, long recordedOwner, long actor)
        {
            return creator != 0L && creator == recordedOwner && actor != 0L && actor == creator;
        }

        internal static bool AllowsAutomatic(LockMode mode, long creator, long recordedOwner, long actor)
        {
            return mode == LockMode.Unlocked || Owner(creator, recordedOwner, actor);
        }

        internal static bool AllowsManual(LockMode mode, long creator, long recordedOwner, long actor)
        {
            return mode == LockMode.Unlocked || mode == LockMode.Soft || Owner(creator, recordedOwner, actor);
        }

        /// <summary>
        /// HardFirst cycles Unlocked, Hard, Soft, Unlocked; otherwise Unlocked, Soft, Hard,
        /// Unlocked.
        /// </summary>
        internal static LockMode Next(LockMode mode, LockCycle cycle, bool enableNewLocks)
        {
            if (!enableNewLocks) return LockMode.Unlocked;
            var first = cycle == LockCycle.HardFirst ? LockMode.Hard : LockMode.Soft;
            var second = first == LockMode.Soft ? LockMode.Hard : LockMode.Soft;
            if (mode == LockMode.Unlocked) return first;
            return mode == first ? second : LockMode.Unlocked;
        }

        /// <summary>
        /// expected must equal current, so a change based on a stale read is refused; with new
        /// locks disabled only unlocking (0) passes.
        /// </summary>
        internal static bool CanChange(long creator, long actor, bool busy, bool access,
            LockMode current, int expected, int desired, bool enableNewLocks)
        {
            return Valid(expected) && Valid(desired) && (int)current == expected && desired != expected
                && creator != 0L && actor == creator && !busy && access
                && (desired == 0 || enableNewLocks);
        }

        internal static string Label(LockMode mode)
        {
            if (mode == LockMode.Soft) return "Soft locked (manual access allowed)";
            if (mode == LockMode.Unlocked) return "Unlocked";
            // Any mode other than Soft and Unlocked reads as hard.
            return "Hard locked (owner only)";
        }

        internal static string Action(LockMode mode)
        {
            if (mode == LockMode.Soft) return "Set soft lock";
            if (mode == LockMode.Unlocked) return "Unlock";
            return "Set hard lock";
        }
    }
}
