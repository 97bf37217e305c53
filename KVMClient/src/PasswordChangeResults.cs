using System;

namespace KVMClient
{
    /// <summary>
    /// Result type indicating the actions taken and any error messages that may have occurred trying
    /// to change the password for units in the unit list.
    /// </summary>
    [Flags]
    public enum PasswordChangeResults
    {
        /// <summary>
        /// No action taken.
        /// </summary>
        None = 0,

        /// <summary>
        /// The operation was entirely successful.
        /// </summary>
        Success = 1 << 0,

        /// <summary>
        /// The old password supplied was incorrect.
        /// </summary>
        OldPasswordInvalid = 1 << 1,

        /// <summary>
        /// A new password was specified, but the format was incorrect.
        /// </summary>
        NewPasswordInvalid = 1 << 2,

        /// <summary>
        /// No new password was specified.
        /// </summary>
        NewPasswordMissing = 1 << 3,

        /// <summary>
        /// Encountered an error on the PC side.
        /// </summary>
        FailedPCSide = 1 << 4,

        /// <summary>
        /// Encountered an error on the device side.
        /// </summary>
        FailedDeviceSide = 1 << 5,

        /// <summary>
        /// One or more units are inaccessible.
        /// </summary>
        InaccessibleDevicesExist = 1 << 6,

        /// <summary>
        /// Access is denied as secret key was given when device is already using the default one.
        /// </summary>
        DeviceAlreadyAccessible = 1 << 7,

        /// <summary>
        /// Target device address is unknown.
        /// </summary>
        DeviceAddressUnknown = 1 << 8,

        /// <summary>
        /// Access is denied as device secret key does not match the one given.
        /// </summary>
        DeviceAccessDenied = 1 << 9
    }
}
