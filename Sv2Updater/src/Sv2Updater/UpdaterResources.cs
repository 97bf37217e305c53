using System.Resources;

namespace Sv2Updater
{
    internal static class UpdaterResources
    {
        /// <summary>
        /// The updater's strings, its icon and its package-signing public key.
        /// </summary>
        public static ResourceManager GetResources()
        {
            return new ResourceManager("Sv2Updater.UpdaterResources", typeof(UpdaterResources).Assembly);
        }
    }
}
