/*
 * Reconciles a stored list of installed items with what actually exists under the install folder,
 * and writes the merged list to the configuration file. UpdateConfiguration scans the folder
 * recursively, hashing each file, keeps the items relevant to the current installer type, and uses
 * InstalledItemComparer to find those not yet in the configuration. Checksums of known items are
 * then refreshed from the scan, and new items whose path and type match an entry filtered out of
 * the configuration are marked Ignore. The output is the unfiltered configuration list followed by
 * the new items that survive filtering, so existing entries are kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Checker;

namespace DiagnosticTool
{
    /// <summary>
    /// Adds to the original list those items, that is not present in it,
    /// marking them as to be appended.        
    /// </summary>
    class Updater
    {
        private static InstalledItem[] GetItemsDifference(IEnumerable<InstalledItem> currentItems, IEnumerable<InstalledItem> actualItems)
        {
            // Returns the items in actualItems that have no equal in currentItems, as judged by
            // InstalledItemComparer.
            return actualItems.Except(currentItems, new InstalledItemComparer()).ToArray();
        }

        private static InstalledItem[] GetSymmetricDifference(IEnumerable<InstalledItem> currentItems, IEnumerable<InstalledItem> actualItems)
	    {
            // Returns the items found in exactly one of the two lists. In UpdateConfiguration the
            // second list is a filtered subset of the first, so the result is the entries that the
            // filter removed.
            return actualItems.Except(currentItems, new InstalledItemComparer()).Union(currentItems.Except(actualItems, new InstalledItemComparer())).ToArray();
	    }

        private static bool IsPathAndTypeEqual(InstalledItem newFile, InstalledItem fileToIgnore)
        {
            return newFile.Path == fileToIgnore.Path &&
                   newFile.Type == fileToIgnore.Type;
        }

        /// <summary>
        /// Compares every pair by path and type only; checksum and action play no part in the
        /// match.
        /// </summary>
        private static void FillIgnoredEntries(IEnumerable<InstalledItem> newFiles, IEnumerable<InstalledItem> filesToIgnore)
        {
            foreach (var newFile in newFiles)
            {
                foreach (var fileToIgnore in filesToIgnore)
                {
                    if (IsPathAndTypeEqual(newFile, fileToIgnore))
                    {
                        newFile.Action = EntryAction.Ignore;
                    }
                }
            }
        }

        private static InstalledItem[] FilterItems(IEnumerable<InstalledItem> installedItems)
        {
            // Requires EntryAction to have a member named exactly like the current installer type,
            // otherwise Enum.Parse throws. It keeps items tagged for that type, plus All items
            // whose path does not end in ".log".
            var entryAction = (EntryAction)Enum.Parse(typeof(EntryAction), Settings.InstallerType.ToString());
            return installedItems.Where(item =>
                item.Action == entryAction || (item.Action == EntryAction.All && !item.Path.EndsWith(".log"))).ToArray();
        }

        /// <summary>
        /// Keeps the order: existing items first, then the new ones.
        /// </summary>
        private static InstalledItem[] Concat(InstalledItem[] installedItems, InstalledItem[] newItems)
        {
            var result = new InstalledItem[installedItems.Length + newItems.Length];
            installedItems.CopyTo(result, 0);
            newItems.CopyTo(result, installedItems.Length);

            return result;
        }

        /// <summary>
        /// Works depth first: each directory is added before its contents, and a folder's files
        /// come after its subdirectories. Files that cannot be hashed get a null checksum.
        /// </summary>
        private static InstalledItem[] GetActualFiles(string path, InstalledItem[] items)
        {
            var directories = Directory.GetDirectories(path);
            foreach (var dir in directories)
            {
                items = AddItem(items, dir, EntryType.Directory, EntryAction.All, null, false);
                items = GetActualFiles(dir, items);
            }
            var files = Directory.GetFiles(path);
            foreach (var file in files)
            {
                items = AddItem(items, file, EntryType.File, EntryAction.All, HashCalculator.Calculate(file), false);
            }

            return items;
        }

        /// <summary>
        /// Each call copies the whole array into a new one that is one element longer, so the
        /// caller must use the returned array.
        /// </summary>
        private static InstalledItem[] AddItem(InstalledItem[] files, string path, EntryType type, EntryAction action, string checksum, bool canBeZero)
        {
            var appended = new InstalledItem[1];
            var combined = new InstalledItem[files.Length + 1];

            appended[0] = new InstalledItem
            {
                Path = path,
                Type = type,
                Action = action,
                Checksum = checksum,
                CanBeZero = canBeZero
            };

            files.CopyTo(combined, 0);
            appended.CopyTo(combined, files.Length);

            return combined;
        }

        private static void WriteConfiguration(IEnumerable<InstalledItem> items)
        {
            if (items == null) return;

            // The path is relative, so the file is created in the current working directory, and
            // FileMode.Create overwrites any existing file.
            using (var stream = new FileStream(Settings.ConfigurationFile, FileMode.Create))
            using (var jsonWriter = JsonReaderWriterFactory.CreateJsonWriter(stream, System.Text.Encoding.UTF8))
            {
                // The "type" attributes tell the JSON writer to emit the root as an object and
                // InstalledFiles as an array.
                var root = new XElement("root", new XAttribute("type", "object"));

                var installedFiles = new XElement("InstalledFiles", new XAttribute("type", "array"));
                foreach (var item in items)
                {
                    Configuration.AddInstalledFile(installedFiles, item);
                }
                root.Add(installedFiles);

                root.WriteTo(jsonWriter);
            }
        }

        /// <summary>
        /// For each item, sets Parent to the last element whose path equals the item's directory,
        /// or to null when none matches. The array is changed in place and then returned.
        /// </summary>
        private static InstalledItem[] MakeLinkedList(InstalledItem[] list)
        {
            foreach (var item in list)
            {
                var parentPath = Path.GetDirectoryName(item.Path);
                item.Parent = null;
                foreach (var element in list)
                {
                    if (Configuration.IsPathEqual(element.Path, parentPath))
                    {
                        item.Parent = element;
                    }
                }
            }

            return list;
        }

        private static void RefreshChecksum(InstalledItem[] unfilteredInstalledItems, InstalledItem[] actualFiles,
            InstallerType installerType)
        {
            foreach (var file in unfilteredInstalledItems)
            {
                if (file.Type != EntryType.Directory &&
                    file.Action != EntryAction.Ignore)
                {
                    var path = Configuration.ExpandVariable(file.Path, "$(ProgramFiles)",
                                                            Environment.GetFolderPath(
                                                                Environment.SpecialFolder.ProgramFiles));
                    path = Configuration.ExpandVariable(path, "$(InstallerType)", installerType.ToString());
                    path = Path.GetFullPath(path);
                    // Compares fully normalized paths; the first scanned item that matches
                    // supplies the checksum.
                    var fileToUpdate = actualFiles.FirstOrDefault(i => Path.GetFullPath(i.Path) == path);
                    if (fileToUpdate != null)
                    {
                        file.Checksum = fileToUpdate.Checksum;
                    }
                }
            }
        }

        public void UpdateConfiguration(Configuration configuration)
        {
            // When the install folder is missing, the configuration file is left untouched.
            if (!Directory.Exists(configuration.InstallLocation))
            {
                return;
            }
            Configuration.Expand(configuration.UnfilteredInstalledItems);
            
            var actualFiles = GetActualFiles(configuration.InstallLocation, new InstalledItem[] {});
            var filteredActualItems = FilterItems(actualFiles);
            Configuration.Expand(filteredActualItems);
            filteredActualItems = MakeLinkedList(filteredActualItems);

            var appendedItems = GetItemsDifference(configuration.InstalledItems, filteredActualItems);
            Configuration.Expand(appendedItems);

            // Changes the unfiltered items in place, so the Concat below writes the refreshed
            // checksums.
            RefreshChecksum(configuration.UnfilteredInstalledItems, filteredActualItems, configuration.InstallerType);
            
            var ignored = GetSymmetricDifference(configuration.UnfilteredInstalledItems,
                                                 FilterItems(configuration.UnfilteredInstalledItems));
            // Ignore is not an action that FilterItems keeps, so items marked here are dropped at
            // the next step.
            FillIgnoredEntries(appendedItems, ignored);
            
            var filteredAppendedItems = FilterItems(appendedItems);
            var installedItems = Concat(configuration.UnfilteredInstalledItems, filteredAppendedItems);
            WriteConfiguration(installedItems);
        }
    }
}
