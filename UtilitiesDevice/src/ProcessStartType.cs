namespace Utilities.Device
{
    /// <summary>
    /// How to start an application
    /// </summary>
    public enum ProcessStartType
    {
        /// <summary>Start the application and continue without waiting.</summary>
        Launch,
        /// <summary>Start the application and wait for it to terminate.</summary>
        Wait
    }
}
