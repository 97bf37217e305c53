using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace Utilities.Internal.Shared
{
    /// <summary>
    /// Static class containing convenience method for loading and saving serializable object
    /// instances as XML data.
    /// </summary>
    internal static class SimpleXmlSerializer
    {
        /// <summary>
        /// Loads the object data from the given required <paramref name="file"/> and transforms it to an
        /// object instance of the expected type.
        /// </summary>
        /// <returns>Null if the <paramref name="file"/> doesn't exist or if an exception
        /// occurs while deserializing the object.</returns>
        public static object Load(string file, Type expectedType)
        {
            if (expectedType == null)
            {
                throw new ArgumentNullException("expectedType");
            }
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentException("string is null or empty", "file");
            }

            // A missing file returns null without reading, the same result as a parse failure.
            if (new FileInfo(file).Exists)
            {
                // thread-safety
                lock (syncLock)
                {
                    try
                    {
                        using (XmlTextReader reader = new XmlTextReader(file))
                        {
                            // External resolution is disabled and DTDs are ignored, so the
                            // document cannot pull in outside entities while it is read.
                            reader.XmlResolver = null;
                            reader.DtdProcessing = DtdProcessing.Ignore;
                            XmlSerializer serializer = new XmlSerializer(expectedType);
                            return serializer.Deserialize(reader);
                        }
                    }
                    catch (XmlException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the object data from the given required <paramref name="stream"/> and transforms it to an
        /// object instance of the expected type.
        /// </summary>
        /// <returns>Null if an exception occurs while deserializing the object.</returns>
        public static object Load(Stream stream, Type expectedType)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (expectedType == null)
            {
                throw new ArgumentNullException("expectedType");
            }

            // thread-safety
            lock (syncLock)
            {
                try
                {
                    using (XmlTextReader reader = new XmlTextReader(stream))
                    {
                        reader.XmlResolver = null;
                        reader.DtdProcessing = DtdProcessing.Ignore;
                        XmlSerializer serializer = new XmlSerializer(expectedType);
                        return serializer.Deserialize(reader);
                    }
                }
                catch (XmlException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Saves the given required <paramref name="valueToSave"/> object data to an XML file.
        /// </summary>
        public static void Save(object valueToSave, string file)
        {
            if (valueToSave == null)
            {
                throw new ArgumentNullException("valueToSave");
            }
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentException("string is null or empty", "file");
            }

            // thread-safety
            lock (syncLock)
            {
                // The object is written to a temporary file first. The old file is replaced only
                // once serialization has succeeded; a failure reaches the caller.
                string temporaryFile = file + ".tmp";

                // set up the writer properties
                XmlWriterSettings writerSettings = new XmlWriterSettings();
                writerSettings.Encoding = Encoding.UTF8;
                writerSettings.Indent = true;
                writerSettings.NewLineOnAttributes = true;
                writerSettings.NewLineHandling = NewLineHandling.Replace;
                writerSettings.NewLineChars = Environment.NewLine;
                XmlWriter writer = null;

                try
                {
                    writer = XmlWriter.Create(temporaryFile, writerSettings);

                    // serialize the object to the xml file
                    XmlSerializer serializer = new XmlSerializer(valueToSave.GetType());
                    serializer.Serialize(writer, valueToSave);
                }
                catch (InvalidOperationException)
                {
                    writer?.Close();
                    File.Delete(temporaryFile);
                    throw;
                }
                finally
                {
                    // only close the writer if it isn't null
                    if (writer != null)
                        writer.Close();
                }

                FileInfo f = new FileInfo(file);
                if (f.Exists)
                {
                    f.Delete();
                }
                File.Move(temporaryFile, file);
            }
        }

        /// <summary>
        /// This single lock serializes every load and save in the process, across all files.
        /// </summary>
        private static object syncLock = new object();
    }
}
