/*
 * Builds a plain-text listing of every file under the folder held in srcPath, giving each file's
 * name, size, last-write time and MD5 hash in aligned columns. The top-level files come first,
 * then one section for each subfolder at any depth. The report is stored in GetFiles.fileList and
 * copied to Program.fileList. Indent and RightDent supply the padding spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Windows.Forms;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Resources;
using System.Linq;
using System.Globalization;

namespace DiagnosticTool
{
    internal class GetFiles
    {
        /// <summary>
        /// Set once when the type is first used, so later changes to Program.diagPath are not
        /// picked up here.
        /// </summary>
        public static string srcPath = Program.diagPath;
        public static string fileList = null;
        public static void populateFileList()
        {
            string newLine = Environment.NewLine;
            // Cleared so that a repeat call starts a fresh report instead of appending to the last
            // one.
            fileList = null;
            DirectoryInfo theFolder = new DirectoryInfo(srcPath);

            if (Directory.Exists(srcPath))
            {
                string fileName = null;
                string nextLength = null;
                int baseLength = 0;

                try
                {
                    // First() throws when the folder has no files; the empty catch then skips the
                    // whole base section.
                    FileInfo first = theFolder.GetFiles().OrderByDescending(f => f.Length).First();
                    long maxSize = first.Length;
                    string sizeString = maxSize.ToString("#,###");
                    // Width of the size column; for example, a largest size of 1234567 formats as
                    // 1,234,567, giving a width of 9.
                    baseLength = sizeString.Length;

                    //Calculate which is the longest filename
                    List<string> files = new List<string>();
                    foreach (string f in Directory.GetFiles(srcPath, "*.*"))
                    {
                        fileName = Path.GetFileName(f);
                        files.Add(fileName);
                    }

                    string firstName = files.OrderByDescending(s => s.Length).First();
                    int maxNameLength = firstName.Length;

                    fileList = "== Base Files ==" + newLine;

                    // Files are sorted only by extension, so files with the same extension keep
                    // the order GetFiles returns them in.
                    foreach (string aFile in Directory.GetFiles(srcPath, "*.*").OrderBy(f => new FileInfo(f).Extension))
                    {
                        fileName = Path.GetFileName(aFile);

                        int fileNameLength = fileName.Length;
                        int dentCount = maxNameLength - fileNameLength;
                        string fullPath = aFile + RightDent(dentCount);

                        FileInfo info = new FileInfo(aFile);

                        maxSize = info.Length;

                        string theNextLength = maxSize.ToString("#,###");
                        int nextLengthInt = theNextLength.Length;
                        // Right-aligns the size; with a width of 9, a 5,000-byte file gets
                        // Indent(4) in front of "5,000".
                        int resultDentCount = baseLength - nextLengthInt;

                        nextLength = Indent(resultDentCount) + info.Length.ToString("#,###");
                        nextLength = "| " + nextLength + " B ";

                        string theTime = null;

                        DateTime lastWrite = File.GetLastWriteTime(fullPath);

                        theTime = "| " + lastWrite.ToString("yyyy/MM/dd - hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture) + " ";

                        // A leading zero in the hour becomes a space and the remaining dash is
                        // dropped, so " - 09" becomes "   9" and " - 11" becomes "  11". Both keep
                        // the same width, so the column stays aligned.
                        theTime = theTime.Replace("- 0", "  ");
                        theTime = theTime.Replace("-", "");

                        string md5Hash = null;
                        md5Hash = "| " + MD5Hash.GetMD5Hash(fullPath);

                        fullPath = "  " + fullPath + "\t" + nextLength + theTime + md5Hash + newLine;

                        fileList = fileList + fullPath;
                    }
                }
                catch
                {
                }

                // Replacing the separator with '\0' makes it sort below every other character
                // under ordinal comparison. For example, a\b sorts before a-b, so each folder's
                // subfolders directly follow it.
                foreach (var name in Directory.EnumerateDirectories(srcPath, "*", SearchOption.AllDirectories).OrderBy(name => name.Replace(Path.DirectorySeparatorChar, '\0'), StringComparer.Ordinal))
                {
                    FileAttributes attr = File.GetAttributes(name);

                    if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        DirectoryInfo subFolder = new DirectoryInfo(name);

                        string subFolderPath = name;
                        string subName = null;
                        string subNextLength = null;
                        int subMaxLength = 0;

                        bool none;
                        // Only folders with files directly inside get a section; their own
                        // subfolders still come up later in this enumeration.
                        none = Directory.EnumerateFiles(subFolderPath).Any() ? false : true;

                        if (none == false)
                        {

                            string subResultInfo;

                            subResultInfo = newLine + "== " + subFolderPath + " folder ==" + newLine;
                            fileList += subResultInfo;

                            // This part is outside the try, so a failure while reading a subfolder
                            // leaves populateFileList with an exception and Program.fileList is
                            // not assigned.
                            FileInfo firstInfo = subFolder.GetFiles().OrderByDescending(sf => sf.Length).First();
                            var subMaxLengthString = firstInfo.Length.ToString("#,###");
                            subMaxLength = subMaxLengthString.Length + 1;

                            //Calculate which is the longest sub filename
                            List<string> files = new List<string>();
                            foreach (string f in Directory.GetFiles(subFolderPath, "*.*"))
                            {
                                subName = Path.GetFileName(f);
                                files.Add(subName);
                            }

                            string firstName = files.OrderByDescending(s => s.Length).First();
                            int maxNameLength = firstName.Length;

                            foreach (string aFile in Directory.GetFiles(name, "*.*").OrderBy(f => new FileInfo(f).Extension))
                            {
                                string subFullPath = aFile;
                                subName = Path.GetFileName(aFile);

                                int subFileNameLength = subName.Length;
                                // The extra 2 spaces stand in for the tab used between columns in
                                // the base section.
                                int subDentCount = maxNameLength - subFileNameLength + 2;

                                subFullPath = aFile + RightDent(subDentCount);

                                FileInfo theInfo = new FileInfo(aFile);

                                long subMaxSize = theInfo.Length;

                                string theSubNextLength = subMaxSize.ToString("#,###");
                                int subNextLengthInt = theSubNextLength.Length;
                                // With the +1 here, the +1 on subMaxLength and the -1 below, the
                                // net indent is the width plus 1 minus the size length. Subfolder
                                // sizes therefore sit one space further right than in the base
                                // section.
                                int subResultDentCount = subMaxLength - subNextLengthInt + 1;
                                subNextLength = Indent(subResultDentCount - 1) + theInfo.Length.ToString("#,###");
                                subNextLength = "| " + subNextLength + " B ";

                                string subTheTime = null;

                                DateTime subLastWrite = File.GetLastWriteTime(subFullPath);

                                subTheTime = "| " + subLastWrite.ToString("yyyy/MM/dd - hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture) + " ";

                                subTheTime = subTheTime.Replace("- 0", "  ");
                                subTheTime = subTheTime.Replace("-", "");

                                string subMD5Hash = null;
                                subMD5Hash = "| " + MD5Hash.GetMD5Hash(subFullPath);

                                subFullPath = "  " + subFullPath + subNextLength + subTheTime + subMD5Hash + newLine;

                                fileList += subFullPath;
                            }
                        }

                    }
                }

                if (!string.IsNullOrEmpty(fileList))
                {
                    // Strips the root folder prefix from file paths and section headers, so the
                    // listing shows paths relative to srcPath.
                    fileList = fileList.Replace(srcPath + @"\", null);
                }
            }

            // This runs even when the folder does not exist, in which case null is assigned.
            Program.fileList = fileList;
        }
        public static string Indent(int count)
        {
            // PadLeft throws on a negative count; the catch turns that into no padding instead of
            // an exception.
            try
            {
                return "".PadLeft(count);
            }
            catch
            {
                return "";
            }
        }
        public static string RightDent(int count)
        {
            // As with Indent, a negative count yields an empty string instead of an exception.
            try
            {
                return "".PadRight(count);
            }
            catch
            {
                return "";
            }
        }
    }
}
