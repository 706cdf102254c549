/*
 * Works out where the service is installed and which installer type it uses, then reads the list
 * of expected installed entries from a JSON configuration file and prepares it for checking. Load
 * runs the steps in a fixed order: install properties from the registry with a folder probe as
 * fallback, raw parsing, a deep copy kept as UnfilteredInstalledItems, then filtering by installer
 * type, variable expansion and parent linking. The JSON is read through the XML mapping of
 * JsonReaderWriterFactory, where each JSON value becomes an element with a "type" attribute.
 * AddInstalledFile builds entries in that same shape, so they can be written back as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Xml.XPath;
using System.Runtime.Serialization.Json;

namespace DiagnosticTool
{
    public class Configuration
    {
        /// <summary>
        /// After Load these entries are filtered, expanded and parent-linked; calling
        /// LoadUnfilteredConfiguration alone leaves them raw, with placeholders still in their
        /// paths.
        /// </summary>
        public InstalledItem[] InstalledItems { get; private set; }

        /// <summary>
        /// Copy taken before filtering, so it keeps entries of every action and their unexpanded
        /// paths.
        /// </summary>
        public InstalledItem[] UnfilteredInstalledItems { get; private set; }

        public InstallerType InstallerType { get; private set; }

        public string InstallLocation { get; private set; }

        /// <summary>
        /// Each item is cloned because Expand and MakeLinkedList change items in place; sharing the
        /// objects would also change the unfiltered copy.
        /// </summary>
        InstalledItem[] CloneInstalledItems()
        {
            return InstalledItems.Select(installedItem => installedItem.Clone()).ToArray();
        }

        /// <summary>
        /// In the JSON-to-XML mapping a JSON null becomes an element with type="null" and an empty
        /// Value, so both that case and a missing element yield defaultValue, and null stays
        /// distinct from "".
        /// </summary>
        static string GetElementValue(XElement element, string defaultValue)
        {
            if (element == null)
            {
                return defaultValue;
            }
            var xAttribute = element.Attribute("type");
            if (xAttribute.Value == "null")
            {
                return defaultValue;
            }
            else
            {
                return element.Value;
            }
        }

        /// <summary>
        /// Fallback used when the registry search finds nothing: assumes the standard Program Files
        /// path and keeps the first installer type only if a subfolder named after it exists. For
        /// example, if "&lt;location&gt;\&lt;first type name&gt;" is absent, the other type is
        /// chosen.
        /// </summary>
        static void FindApplicationPropertiesFromInstallLocation(out string installLocation, out InstallerType installerType)
        {
            installLocation = string.Format(@"{0}\ZoomAndGo Inc\ITE Gateway Service", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

            installerType = InstallerType.Sabre;

            if (!Directory.Exists(string.Format(@"{0}\{1}", installLocation, installerType)))
            {
                installerType = InstallerType.Worldspan;
            }
        }

        /// <summary>
        /// Searches the uninstall keys, using the Wow6432Node view when Settings.Is64Bit is set,
        /// for a DisplayName with the fixed prefix. The rest of that name is parsed
        /// case-insensitively as the InstallerType, and the first match ends the search. If nothing
        /// matches, installLocation stays null, and the caller treats that as "not found".
        /// </summary>
        static void FindApplicationPropertiesFromRegistry(out string installLocation, out InstallerType installerType)
        {
            installLocation = null;
            installerType = InstallerType.Worldspan;
            const string uninstallKey = @"SOFTWARE{0}\Microsoft\Windows\CurrentVersion\Uninstall";
            using (var key = Registry.LocalMachine.OpenSubKey(string.Format(uninstallKey, Settings.Is64Bit ? @"\Wow6432Node" : string.Empty)))
            {
                if (key != null)
                {
                    foreach (var subkeyName in key.GetSubKeyNames())
                    {
                        var subKey = key.OpenSubKey(subkeyName);
                        try
                        {
                            if (subKey != null && subKey.GetValue("DisplayName") != null && subKey.GetValue("InstallLocation") != null)
                            {
                                var displayName = subKey.GetValue("DisplayName").ToString();
                                if (displayName.StartsWith("Instant Travel Expert Gateway Service for "))
                                {
                                    // Enum.Parse throws if the text after the prefix is not an
                                    // InstallerType member.
                                    installerType = (InstallerType)Enum.Parse(typeof(InstallerType), displayName.Substring("Instant Travel Expert Gateway Service for ".Length), true);
                                    installLocation = subKey.GetValue("InstallLocation").ToString();
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            // Runs for every opened subkey, including the one that triggered the
                            // break.
                            if (subKey != null) subKey.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: the installer type must be known before filtering, and the unfiltered
        /// copy must be cloned before FilterConfiguration replaces and mutates InstalledItems.
        /// </summary>
        public void Load()
        {
            FillApplicationProperties();
            LoadUnfilteredConfiguration();
            UnfilteredInstalledItems = CloneInstalledItems();
            // EntryAction needs a member with the same name as each InstallerType value; otherwise
            // Enum.Parse throws.
            var entryAction = (EntryAction)Enum.Parse(typeof(EntryAction), InstallerType.ToString());
            FilterConfiguration(entryAction);
        }

        /// <summary>
        /// A zero-length file counts the same as a missing one.
        /// </summary>
        static bool IsConfigurationOk()
        {
            var fileInfo = new FileInfo(Settings.ConfigurationFile);
            return fileInfo.Exists && fileInfo.Length > 0;
        }

        public void LoadUnfilteredConfiguration()
        {
            if (!IsConfigurationOk())
            {
                throw new Exception("Configuration file is empty or doesn't exist");
            }

            // FileMode.Open still throws if the file disappears between the check and this call.
            using (var fileStream = new FileStream(Settings.ConfigurationFile, FileMode.Open))
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(fileStream, new XmlDictionaryReaderQuotas()))
                {
                    var root = XElement.Load(reader);
                    // Selects every element of each InstalledFiles array. Type and Action are
                    // parsed case-insensitively, and a missing or null value for either makes
                    // Enum.Parse throw. Path and Checksum default to null, and CanBeZero defaults
                    // to false.
                    InstalledItems = root.XPathSelectElements("//InstalledFiles/item").Select(i=>new InstalledItem
                        {
                            Path = GetElementValue(i.XPathSelectElement("Path"), null),
                            Type = (EntryType)Enum.Parse(typeof(EntryType), GetElementValue(i.XPathSelectElement("Type"), null), true),
                            Action = (EntryAction)Enum.Parse(typeof(EntryAction), GetElementValue(i.XPathSelectElement("Action"), null), true),
                            Checksum = GetElementValue(i.XPathSelectElement("Checksum"), null),
                            CanBeZero = bool.Parse(GetElementValue(i.XPathSelectElement("CanBeZero"), false.ToString())),
                        }).ToArray();
                }
            }
        }

        /// <summary>
        /// Keeps the entries for this installer type plus the All and Ignore ones. Variables are
        /// expanded before linking because parents are matched on the final paths.
        /// </summary>
        void FilterConfiguration(EntryAction entryAction)
        {
            InstalledItems = InstalledItems.Where(item => item.Action == entryAction || item.Action == EntryAction.All || item.Action == EntryAction.Ignore).ToArray();
            Expand(InstalledItems);
            MakeLinkedList(InstalledItems);
        }

        void FillApplicationProperties()
        {
            string installLocation;
            InstallerType installerType;
            FindApplicationPropertiesFromRegistry(out installLocation, out installerType);
            // A null location is the registry search's "not found" result; the fallback then
            // overwrites both values.
            if (installLocation == null)
            {
                FindApplicationPropertiesFromInstallLocation(out installLocation, out installerType);
            }
            InstallLocation = installLocation;
            InstallerType = installerType;
        }

        /// <summary>
        /// Sets each item's Parent to the entry whose path equals the item's directory, so
        /// "C:\P\App\a.txt" links to the "C:\P\App" entry. The inner loop has no break, so with
        /// duplicate paths the last one in the array wins, and no match leaves Parent null. Every
        /// pair of items is compared.
        /// </summary>
        void MakeLinkedList(InstalledItem[] list)
        {
            foreach (var item in list)
            {
                var parent = Path.GetDirectoryName(item.Path);
                item.Parent = null;
                foreach (var parentItem in list)
                {
                    if (IsPathEqual(parentItem.Path, parent))
                    {
                        item.Parent = parentItem;
                    }
                }
            }
        }

        /// <summary>
        /// Trailing backslashes are removed and the comparison ignores case, so "C:\A\" equals
        /// "c:\a".
        /// </summary>
        public static bool IsPathEqual(string path1, string path2)
        {
            var trimmedPath1 = path1.TrimEnd('\\');
            var trimmedPath2 = path2.TrimEnd('\\');
            return string.Compare(trimmedPath1, trimmedPath2, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Takes the installer type from Settings.InstallerType, not from this instance's
        /// InstallerType property.
        /// </summary>
        public static void Expand(InstalledItem[] items)
        {
            ExpandVariable(items, "$(ProgramFiles)", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            ExpandVariable(items, "$(InstallerType)", Settings.InstallerType.ToString());
        }

        public static void ExpandVariable(IEnumerable<InstalledItem> list, string variable, string value)
        {
            foreach (var item in list)
            {
                item.Path = ExpandVariable(item.Path, variable, value);
            }
        }

        /// <summary>
        /// String.Replace is case-sensitive and replaces every occurrence, so "$(programfiles)" is
        /// left as it is.
        /// </summary>
        public static string ExpandVariable(string path, string variable, string value)
        {
            return path.Replace(variable, value);
        }

        /// <summary>
        /// Produces an element in the JSON mapping shape. A null value becomes a type="null"
        /// element, which GetElementValue reads back as its default.
        /// </summary>
        static XElement CreateJsonElement(string name, string type, object value)
        {
            if (value != null)
            {
                return new XElement(name, new XAttribute("type", type), value);
            }
            else
            {
                return new XElement(name, new XAttribute("type", "null"));
            }
        }



        /// <summary>
        /// Writes the same five fields that LoadUnfilteredConfiguration reads, with enums stored by
        /// name so they parse back. Parent is not written; it is rebuilt by MakeLinkedList.
        /// </summary>
        public static void AddInstalledFile(XElement installedFiles, InstalledItem installedItem)
        {
            var item = new XElement("item", new XAttribute("type", "object"));
            item.Add(CreateJsonElement("Path", "string", installedItem.Path));
            item.Add(CreateJsonElement("Type", "string", installedItem.Type));
            item.Add(CreateJsonElement("Action", "string", installedItem.Action));
            item.Add(CreateJsonElement("Checksum", "string", installedItem.Checksum));
            item.Add(CreateJsonElement("CanBeZero", "boolean", installedItem.CanBeZero));
            installedFiles.Add(item);
        }
    }
}
