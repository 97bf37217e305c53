using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Sv2Updater
{
    /// <summary>
    /// Checks the signature of an update package against the updater's public key.
    /// </summary>
    internal class SignatureValidator
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SignatureValidator));

        /// <summary>
        /// True when "file.sig", beside the executable like the file itself, is an RSA SHA-256
        /// signature of the file made with the private half of the shipped key.
        /// </summary>
        public bool VerifySignature(string fileName)
        {
            string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), fileName);
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(UpdaterResources.GetResources().GetString("PackagePublicKey"));
                    bool valid = rsa.VerifyData(File.ReadAllBytes(path), "SHA256", File.ReadAllBytes(path + ".sig"));
                    if (!valid)
                    {
                        Log.Warn("Package signature does not match: " + fileName);
                    }

                    return valid;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException)
            {
                Log.Warn("Package signature cannot be checked: " + fileName, e);
                return false;
            }
        }
    }
}
