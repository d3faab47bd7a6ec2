namespace Cofferforge
{
    /// <summary>
    /// Stored as an int beside the lock data; a chest never set reads 0, which is Auto.
    /// </summary>
    internal enum MachineFeedMode
    {
        Auto = 0,
        LinkedOnly = 1,
        Off = 2
    }

    internal static class MachineFeedPolicy
    {
        internal static bool Valid(int mode)
        {
            return mode >= (int)MachineFeedMode.Auto && mode <= (int)MachineFeedMode.Off;
        }

        /// <summary>
        /// A value out of range decodes to Off, the strictest mode, as LockPolicy.Resolve does with
        /// a bad lock value.
        /// </summary>
        internal static MachineFeedMode Decode(int stored)
        {
            return Valid(stored) ? (MachineFeedMode)stored : MachineFeedMode.Off;
        }

        /// <summary>
        /// Auto feeds any machine, Linked only feeds only through an explicit station link, and
        /// Off never feeds.
        /// </summary>
        internal static bool Allows(MachineFeedMode mode, bool explicitLink)
        {
            return mode == MachineFeedMode.Auto || (mode == MachineFeedMode.LinkedOnly && explicitLink);
        }

        internal static MachineFeedMode Next(MachineFeedMode mode)
        {
            return mode == MachineFeedMode.Auto ? MachineFeedMode.LinkedOnly :
                mode == MachineFeedMode.LinkedOnly ? MachineFeedMode.Off : MachineFeedMode.Auto;
        }

        /// <summary>
        /// Compare-and-set: the request applies only when it was made against the current mode and
        /// asks for a different valid one.
        /// </summary>
        internal static bool CanChange(MachineFeedMode current, int expected, int desired)
        {
            return Valid(expected) && Valid(desired) && (int)current == expected && desired != expected;
        }
    }
}
