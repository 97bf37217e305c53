using System;

namespace Utilities.Internal.Shared
{
    internal static class RuntimeInfo
    {
        /// <summary>
        /// Returns <c>true</c> if the current runtime environment is Mono (which emulates Microsoft's CLR).
        /// </summary>
        public static bool IsRunningOnMono()
        {
            // Only the Mono runtime defines this type, so its presence is the detection test.
            return Type.GetType("Mono.Runtime") != null;
        }
    }
}
