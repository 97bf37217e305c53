using System;
using System.Xml.Serialization;
using Utilities.Internal.Shared;

namespace Utilities.Device
{
    /// <summary>
    /// This class implements common logic for reading/writing settings files, to be used by
    /// subclasses.
    /// </summary>
    /// <remarks>
    /// This class should not be used directly, but rather extended for specific settings.
    /// </remarks>
    [Serializable]
    public class SettingsBase
    {
        /// <summary>
        /// Specifies whether subclasses should save their settings when they are modified.
        /// Default value: true
        /// </summary>
        [XmlIgnore]
        public bool AutoSave
        {
            get { return this.autoSave; }
            set { this.autoSave = value; }
        }

        /// <summary>
        /// Excluded from serialization, so this flag is never read back from a settings file.
        /// </summary>
        [NonSerialized]
        private bool autoSave = true;

        [XmlIgnore]
        protected string FileName
        {
            get { return this.fileName; }
            set { this.fileName = value; }
        }

        /// <summary>
        /// Saves the settings to file.
        /// </summary>
        public void Save()
        {
            // Writes to the current FileName, which is the default path unless a subclass sets
            // another.
            Save(this, this.fileName);
        }

        /// <summary>
        /// This method provides a common way for classes deriving from this one to load settings from an external file.
        /// </summary>
        /// <param name="file">The file containing the settings.</param>
        /// <param name="expectedType">The expected type of the settings.</param>
        /// <returns>The loaded settings.</returns>
        protected static SettingsBase Load(string file, Type expectedType)
        {
            // The cast throws InvalidCastException if the loaded object does not derive from
            // SettingsBase.
            return (SettingsBase)SimpleXmlSerializer.Load(file, expectedType);
        }

        /// <summary>
        /// This method provides a common way for classes deriving from this one to save settings to an external file.
        /// </summary>
        /// <param name="obj">The settings object</param>
        /// <param name="file">The desired destination file.</param>
        protected static void Save(SettingsBase obj, string file)
        {
            SimpleXmlSerializer.Save(obj, file);
        }

        [NonSerialized]
        private string fileName = "/rw/config/Settings.xml";

        /// <summary>
        /// Subclasses call this after changing a value. With AutoSave false, changes stay in memory
        /// until Save is called.
        /// </summary>
        protected void AutoSaveNow()
        {
            if (this.autoSave)
            {
                this.Save();
            }
        }
    }
}
