/*
 * Helper actions for the tool's UI: zip the log folder into a file the user picks and then offer
 * to open a mail draft, start the launcher with elevation, and end javaw processes running from
 * the install's bundled runtime folder. Paths come from Settings, so each action follows the
 * installer type detected there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;
using Microsoft.Win32;
using System.Windows;

namespace DiagnosticTool
{
    public class Utility
    {
        public static void StartCompress(InstallerType installerType)
        {
            var saveFileDialog = new SaveFileDialog
                                     {
                                         FileName = "ITE_Compressed_Logs_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip",
                                         DefaultExt = "*.zip",
                                         Filter = "Zip archives (*.zip)|*.zip|All Files (*.*)|*.*"
                                     };
            var result = saveFileDialog.ShowDialog();
            // Cancelling the dialog returns false and stops here.
            if (result == false) return;

            // A missing logs folder shows a message and returns false, so the notification is not
            // shown.
            if (!CompressIteLogs(Settings.LogsLocation, saveFileDialog.FileName)) return;

            var dialog = new Notification { Message = "Please send compressed logs to " };
            // The notification returns true only from its link, which opens the mail draft; its
            // button returns false.
            if (dialog.ShowDialog() == true)
            {
                ShowMailClient("Instant Travel Expert Compressed Logs Report");
            }
        }

        private static bool CompressIteLogs(string directory, string outputFile)
        {
            if (!Directory.Exists(directory))
            {
                MessageBox.Show("Directory not found");
                return false;
            }

            using (var zip = new ZipFile())
            {
                // Adds the folder's contents to the archive, then writes the archive to the chosen
                // path.
                zip.AddDirectory(directory);
                zip.Save(outputFile);
            }
            return true;
        }
        
        public static void RunLauncher(InstallerType installerType)
        {
            var pathToLauncher = Settings.LauncherFile;

            // The "runas" verb asks the shell to start the launcher elevated.
            var info = new ProcessStartInfo(pathToLauncher)
            {
                CreateNoWindow = true,
                Verb = "runas"
            };

            // Does nothing when the launcher file is absent.
            if (File.Exists(pathToLauncher))
            {
                Process.Start(info);
            }
        }

        public static void ShowMailClient(string subject)
        {
            // The subject is URI-escaped, so spaces become %20; a null subject gives an empty one.
            string uri = string.Format("mailto:diagnostic_report@support.example?subject={0}", Uri.EscapeDataString(subject ?? string.Empty));
            // Starting a mailto URI hands it to the system's default mail handler.
            Process.Start(uri);
        }

        /// <summary>
        /// Ends processes whose name starts with "javaw" and whose executable folder matches the
        /// bundled runtime folder, ignoring case, and waits for each one to exit.
        /// </summary>
        public static void KillJava()
        {
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.StartsWith("javaw"))
                {
                    try
                    {
                        // Reading MainModule can throw, for example when access is denied or the
                        // process has already exited; the empty catch skips such processes.
                        var directory = process.MainModule.FileName;
                        if (string.IsNullOrEmpty(directory)) continue;
                        directory = Path.GetDirectoryName(directory);
                        var javaDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                                   @"ZenviTra Inc\ITE Gateway Service\Worldspan\jre\bin");
                        if (!string.IsNullOrEmpty(directory) && directory.Equals(javaDir, StringComparison.CurrentCultureIgnoreCase))
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
