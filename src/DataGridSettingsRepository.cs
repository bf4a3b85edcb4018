/*
 * Stores DataGridSettings as one XML file per settings name inside a folder, using XmlSerializer.
 * The instance methods use the folder given to the constructor and pass the work to the static
 * Save and Load. Those build the path as folder plus name plus ".xml". Load does not throw for a
 * missing or unreadable file; it falls back to new settings that carry the requested name.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Galbemex.UI.WPF
{
    public class DataGridSettingsRepository : IDataGridSettingsRepository
    {
        private string _storageFolder;

        public DataGridSettingsRepository(string folder)
        {
            _storageFolder = folder;
        }

        public static void Save(DataGridSettings settings, string storageFolder, string settingsName)
        {
            // For example, folder "C:\cfg" and name "Orders" give "C:\cfg\Orders.xml".
            string settingsFile = Path.Combine(storageFolder, settingsName + ".xml");
            var serializer = new XmlSerializer(typeof(DataGridSettings));
            // FileMode.Create truncates an existing file, so a shorter document leaves no bytes
            // behind from the old one.
            using (FileStream fs = new FileStream(settingsFile, FileMode.Create))
            {
                serializer.Serialize(fs, settings);
            }
        }

        public void Save(DataGridSettings settings, string settingsName)
        {
            Save(settings, _storageFolder, settingsName);
        }

        public void Save(DataGridSettings settings)
        {
            // The settings' own Name becomes the file name.
            Save(settings, settings.Name);
        }

        public DataGridSettings Load(string settingsName)
        {
            return Load(_storageFolder, settingsName);
        }

        public static DataGridSettings Load(string storageFolder, string settingsName)
        {
            string settingsFile = Path.Combine(storageFolder, settingsName + ".xml");

            if (File.Exists(settingsFile))
            {
                try
                {
                    var settings = Deserialize(settingsFile);
                    // The name passed in replaces whatever name the XML held, so the settings
                    // always report the file name they were loaded from.
                    settings.Name = settingsName;

                    return settings;
                }
                catch (Exception)
                {
                }
            }

            // Reached both when the file is missing and when deserializing failed; in either case
            // the caller gets empty settings instead of an exception.
            return new DataGridSettings() { Name = settingsName };
        }

        private static DataGridSettings Deserialize(string filename)
        {
            DataGridSettings settings = null;
            using (FileStream stream = File.OpenRead(filename))
            using (XmlReader reader = XmlReader.Create(stream))
            {
                var serializer = new XmlSerializer(typeof(DataGridSettings));
                settings = (DataGridSettings)serializer.Deserialize(reader);
            }
            return settings;
        }
    }
}
