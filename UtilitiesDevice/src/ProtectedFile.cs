/*
 * Saves an object to a file as DataContract JSON protected with Windows DPAPI at machine scope,
 * and restores it by reversing those steps. Save serializes the object, protects the bytes with
 * the entropy from SaltCopy, zeroes the plain bytes, then writes the file. Restore reads the whole
 * file, unprotects it with the same entropy and deserializes it. Both calls must use the same T
 * and the same entropy, or unprotecting or reading fails. The listed file and crypto exceptions
 * raised inside their try blocks are logged as warnings and turned into a false result.
 */
namespace Utilities.Device
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using log4net;

    /// <summary>
    /// Manages the save and restore of a Data Contract Serialized object
    /// </summary>
    public class ProtectedFile
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ProtectedFile));

        /// <summary>
        /// Builds a new byte array on every read, so clearing one copy after use never affects
        /// later calls.
        /// </summary>
        private static byte[] SaltCopy
        {
            get { return System.Text.Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"); }
        }

        /// <summary>
        /// Protect and save the originalObject to the path provided
        /// </summary>
        /// <typeparam name="T">The type of Object to Protected and save (i.e. dataToProtect as originalObject)</typeparam>
        /// <param name="filePath">File to save the object to</param>
        /// <param name="dataToProtect">Original object to protect and save</param>
        /// <returns>Returns true if saved, false otherwise</returns>
        public static bool Save<T>(string filePath, T dataToProtect)
        {
            byte[] originalObject = null;
            byte[] salt = SaltCopy;
            byte[] encryptedData = null;

            // Serialization runs before the try block, so its exceptions reach the caller instead
            // of producing false.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(memoryStream, dataToProtect);

                originalObject = memoryStream.ToArray();
            }

            // LocalMachine scope ties the protected bytes to this machine rather than to a user
            // account. The salt is passed as the optional entropy and must match on Unprotect. An
            // exception from this call also reaches the caller.
            encryptedData = ProtectedData.Protect(originalObject, salt, DataProtectionScope.LocalMachine);

            // clean up memory
            Array.Clear(originalObject, 0, originalObject.Length);
            // This clears only this call's private copy of the salt.
            Array.Clear(salt, 0, salt.Length);

            FileStream fileStream = null;
            try
            {
                // FileMode.Create truncates an existing file, so a failed write can leave a
                // partial or empty file behind.
                fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);

                fileStream.Write(encryptedData, 0, encryptedData.Length);

                return true;
            }
            catch (CryptographicException e)
            {
                // Each catch below only logs the exception and falls through to return false.
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            catch (ArgumentException e)
            {
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            catch (NotSupportedException e)
            {
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            catch (FileNotFoundException e)
            {
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            catch (IOException e)
            {
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            catch (System.Security.SecurityException e)
            {
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            catch (ObjectDisposedException e)
            {
                Log.WarnFormat("{0} failed with {1}.", nameof(Save), e);
            }
            finally
            {
                // The stream is released on both the success and failure paths. The return true
                // inside the try still runs this block first.
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Restore the originalObject from the previously protected file store at the path provided
        /// </summary>
        /// <typeparam name="T">The type of Object to Restore (i.e. protectedData as originalObject)</typeparam>
        /// <param name="filePath">File to restore the object from</param>
        /// <param name="protectedData">Protected object to be restored</param>
        /// <returns>Returns true if restored, false otherwise</returns>
        public static bool Restore<T>(string filePath, out T protectedData)
        {
            // A file that does not exist skips everything and returns false with protectedData set
            // to default(T).
            FileInfo fileInfo = new FileInfo(filePath);

            if (fileInfo.Exists)
            {
                FileStream fileStream = null;
                byte[] encryptedData = null;
                byte[] salt = null;

                try
                {
                    fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                    // read encripted data from file
                    encryptedData = new byte[fileInfo.Length];
                    // The whole file is expected from one Read call. If fewer bytes arrive,
                    // nothing is decrypted and the method falls through to return false.
                    if (fileStream.Read(encryptedData, 0, encryptedData.Length) == encryptedData.Length)
                    {
                        salt = SaltCopy;

                        // decript data and extract DLM object
                        byte[] originalObject = ProtectedData.Unprotect(encryptedData, salt, DataProtectionScope.LocalMachine);
                        // Unprotected JSON bytes are deserialized as T. If T differs from the type
                        // used in Save, the data may not map.
                        using (MemoryStream stream = new MemoryStream(originalObject))
                        {
                            DataContractJsonSerializer bin = new DataContractJsonSerializer(typeof(T));

                            protectedData = (T)bin.ReadObject(stream);
                        }

                        // clean up memory
                        Array.Clear(originalObject, 0, originalObject.Length);

                        // Only the listed exception types become false. Any other exception
                        // propagates after the finally block runs.
                        return true;
                    }
                }
                catch (CryptographicException ce)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), ce);
                }
                catch (ArgumentException ae)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), ae);
                }
                catch (NotSupportedException ne)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), ne);
                }
                catch (FileNotFoundException fe)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), fe);
                }
                catch (IOException ie)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), ie);
                }
                catch (System.Security.SecurityException se)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), se);
                }
                catch (UnauthorizedAccessException ue)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), ue);
                }
                catch (ObjectDisposedException ode)
                {
                    Log.WarnFormat("{0} failed with {1}.", nameof(Restore), ode);
                }
                finally
                {
                    // The salt is null when the file read came up short, so it is cleared only if
                    // it was fetched.
                    if (salt != null)
                    {
                        Array.Clear(salt, 0, salt.Length);
                    }

                    if (fileStream != null)
                    {
                        fileStream.Dispose();
                    }
                }
            }

            // Reached on a missing file, a short read or a caught exception.
            protectedData = default(T);
            return false;
        }
    }
}
