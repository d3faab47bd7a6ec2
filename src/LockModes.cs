namespace Cofferforge
{
    /// <summary>
    /// Stored as an int under ChestLocks.ModeKey; LockPolicy.Valid accepts 0 to 2.
    /// </summary>
    internal enum LockMode
    {
        Unlocked = 0,
        Soft = 1,
        Hard = 2
    }

    internal enum LockCycle
    {
        SoftFirst,
        HardFirst
    }
}
