namespace KVMClient
{
    /// <summary>
    /// Types of discovery progress enumeration messages
    /// </summary>
    public enum UnitSnapshotProgressType
    {
        /// <summary>
        /// Unit information changed type.
        /// </summary>
        UnitChanged,

        /// <summary>
        /// Unit information added type.
        /// </summary>
        UnitAdded,

        /// <summary>
        /// Unit information removed type.
        /// </summary>
        UnitRemoved,

        /// <summary>
        /// New settings were successfully applied to the unit.
        /// </summary>
        UnitSettingsApplied,

        /// <summary>
        /// New user information was applied to the unit.
        /// </summary>
        UnitUserTableChanged
    }
}
