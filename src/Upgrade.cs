/*
 * Reads and changes a JSON upgrade-state file through the XML mapping of JsonReaderWriterFactory.
 * Load fills Account, Time, Version, Timestamp and the stored path, and Check logs them.
 * ForceIteUpgrade calls Utility.KillJava, backs up the file, overwrites its timestamp with a fixed
 * value, logs the outcome and then runs the launcher. The backup is the same path plus "_tmp". It
 * is created only if it does not already exist, so the first copy survives later runs, and it is
 * copied back when Save fails.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Runtime.Serialization.Json;

namespace DiagnosticTool
{
    public class Upgrade
    {
        private readonly Logger _logger;

        public string Account { get; private set;}

        public string Time { get; private set;}

        public string Version { get; private set;}

        public long Timestamp { get; private set;}

        private string _path;

        public string Path
        {
            get
            {
                // The stored path is used when Load has set it; otherwise the path is built from
                // Settings.InstallerType.
                return _path ?? String.Format(@"/versions/latest.{0}/Gateway.Service.zip",Settings.InstallerType);
            }
        }

        public string NewTimeStamp
        {
            get
            {
                return "1000701111";
            }
        }

        public Upgrade(Logger logger)
        {
            _logger = logger;

            // The backup is made as soon as the object is created, before any Save can change the
            // file.
            BackupUpgradeFile(Settings.UpgradeFileLocation);
        }

        static void BackupUpgradeFile(string location)
        {
            // An existing "_tmp" copy is never overwritten, and nothing is copied when the source
            // file is missing.
            if (location != null && !File.Exists(location + "_tmp") && File.Exists(location))
            {
                File.Copy(location, location + "_tmp");
            }
        }

        static void RestoreUpgradeFile(string location)
        {
            // File.Delete does not throw when the file is already absent. The file is deleted
            // before the copy because File.Copy without overwrite fails if the target exists.
            File.Delete(Settings.UpgradeFileLocation);
            if (location != null && File.Exists(location + "_tmp"))
            {
                File.Copy(location + "_tmp", location);
            }
        }

        public void ForceIteUpgrade()
        {
            _logger.AddSection(String.Format(@"Performing ITE upgrade for {0}",Settings.InstallerType));
            Utility.KillJava();
            BackupUpgradeFile(Settings.UpgradeFileLocation);
            if (!Save(Settings.UpgradeFileLocation, NewTimeStamp))
            {
                _logger.AddError(String.Format(@"Failed to force upgrade for {0}",Settings.InstallerType));
            }
            else
            {
                _logger.AddInfo(String.Format(@"{0} upgraded successfully", Settings.InstallerType));
            }
            // The launcher runs whether or not the save succeeded.
            Utility.RunLauncher(Settings.InstallerType);
        }

        /// <summary>
        /// Returns true only if the file was parsed, its timestamp element was set and the whole
        /// document was written back. A null path returns false without touching the file.
        /// </summary>
        public bool Save(string path, string newTimeStamp)
        {
            if (path != null)
            {
                try
                {
                    using (var fileStream = new FileStream(path, FileMode.Open))
                    {
                        using (var reader = JsonReaderWriterFactory.CreateJsonReader(fileStream, new XmlDictionaryReaderQuotas()))
                        {
                            var xml = XElement.Load(reader);
                            xml.XPathSelectElement("//timestamp").Value = newTimeStamp;
                            // The file is truncated before rewriting because the new JSON can be
                            // shorter than the old. Setting the length to 0 also moves the
                            // position to 0, so writing starts at the beginning.
                            fileStream.SetLength(0);
                            using (var w = JsonReaderWriterFactory.CreateJsonWriter(fileStream, Encoding.UTF8))
                            {
                                xml.WriteTo(w);
                            }
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as invalid JSON or a missing timestamp element, restores
                    // the backup over the possibly truncated file.
                    RestoreUpgradeFile(Settings.UpgradeFileLocation);
                    return false;
                }
            }
            return false;
        }

        public bool Load(string path)
        {
            if (path != null)
            {
                try
                {
                    // FileShare.ReadWrite lets the file be read while another process has it open
                    // for writing.
                    using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var reader = JsonReaderWriterFactory.CreateJsonReader(fileStream, new XmlDictionaryReaderQuotas()))
                        {
                            var xml = XElement.Load(reader);
                            Account = xml.XPathSelectElement("//account").Value;
                            Time = xml.XPathSelectElement("//date").Value;
                            Version = xml.XPathSelectElement("//version").Value;
                            // long.Parse throws on a non-numeric value, which the catch turns into
                            // a false result.
                            Timestamp = long.Parse(xml.XPathSelectElement("//timestamp").Value);
            
                            _path = xml.XPathSelectElement("//path").Value;
                            return true;
                        }
                    }
                }
                catch
                {
                    // Properties assigned before the failure keep their new values; the rest keep
                    // their previous ones.
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// A load failure is reported as one error line under the section heading instead of being
        /// thrown.
        /// </summary>
        public void Check(string upgradePath)
        {
            var result = Load(upgradePath);
            _logger.AddSection("ITE Properties");
            if (result)
            {
                _logger.AddInfo("Account: " + Account);
                _logger.AddInfo("Version: " + Version);
                _logger.AddInfo("Last upgrade time: " + Time);
                _logger.AddInfo("Timestamp: " + Timestamp);
            }
            else
            {
                _logger.AddError("Properties can't be loaded");
            }
        }

    }
}
