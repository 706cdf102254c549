/*
 * Runs a series of diagnostic checks and shows their results. A button click starts a
 * BackgroundWorker whose DoWork handler calls GenerateReport off the UI thread. The checks share
 * one Logger that writes into the rich text box, and progress is reported from 0 to 100. On
 * completion the button panels are enabled again, the progress bar is hidden and any exception is
 * logged. The other buttons each work synchronously on the UI thread: they save or write the box
 * contents as RTF, update configuration, restart, compress logs or force an upgrade.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using Microsoft.Win32;

namespace DiagnosticTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// WorkerReportsProgress must be true, otherwise the ReportProgress calls in GenerateReport
        /// throw InvalidOperationException.
        /// </summary>
        readonly BackgroundWorker _backgroundWorker = new BackgroundWorker {WorkerReportsProgress = true};
        /// <summary>
        /// Set on the worker thread by GenerateReport and read on the UI thread when building the
        /// save file name.
        /// </summary>
        DateTime _dateTime;
        bool _reportCreated;

        public MainWindow()
        {
            InitializeComponent();
            InitializeWorker();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void InitializeWorker()
        {
            _backgroundWorker.DoWork += backgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
            _backgroundWorker.ProgressChanged += backgroundWorker_ProgressChanged;
        }

        void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // This runs on the UI thread because the worker was started from a UI click, so the
            // progress bar can be set directly.
            ProgressBar.Value = e.ProgressPercentage;
        }

        void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ButtonsStackPanel.IsEnabled = true;
            ButtonsStackPanel2.IsEnabled = true;
            ProgressBar.Visibility = Visibility.Hidden;
            // An exception thrown anywhere in GenerateReport ends up here instead of crashing the
            // app. ReportCreated then stays unchanged, because the assignment at the end of
            // GenerateReport is never reached.
            if (e.Error != null)
            {
                new Logger(RichTextBox).AddError(e.Error.Message);
            }
        }

        void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            GenerateReport(sender as BackgroundWorker, e);
        }

        /// <summary>
        /// Each stage reports a running total (10, 20, 30, 50, 80, 90, 100) after its checks
        /// finish, so the bar jumps rather than moving smoothly, and the upgrade stage counts for
        /// 30 points. All checks log through the same Logger, so the box shows their output in call
        /// order.
        /// </summary>
        public void GenerateReport(BackgroundWorker worker, DoWorkEventArgs e)
        {
            worker.ReportProgress(0);

            ClearRichTextBox();

            var logger = new Logger(RichTextBox);
            var local = new LocalEnvironment(logger);

            _dateTime = local.Check();
            worker.ReportProgress(10);

            var sys = new SystemInfo(logger);

            sys.CheckDiskInfo();
            sys.CheckAvailableRam();
            sys.CheckScreenResolution();
            sys.CheckJavaVersion();
            sys.CheckNetFrameworkVersion();
            worker.ReportProgress(20);

            var net = new NetworkInfo(logger);

            net.CheckIpConfiguration();
            net.CheckProxySettings();
            worker.ReportProgress(30);

            var conn = new ConnectivityTest(logger);

            conn.CheckAdmin();
            conn.CheckIte();
            conn.CheckUpgrade();
            conn.CheckJavaBridgeConnection();
            worker.ReportProgress(50);

            var upg = new Upgrade(logger);
            upg.Check(Settings.UpgradeFileLocation);
            worker.ReportProgress(80);

            var config = new Configuration();
            config.Load();

            var chk = new Checker(logger);
            chk.CheckInstalledFiles(config.InstalledItems);
            worker.ReportProgress(90);

            // Installer-specific checks run last, and an InstallerType value outside the two cases
            // adds none.
            switch (Settings.InstallerType)
            {
                case InstallerType.Worldspan:
                    sys.CheckWorldspanInstalled();
                    sys.CheckWorldspanVersions();
                    sys.CheckFilterAgentVersion();
                    sys.CheckFilterAgentRunning();
                    break;
                case InstallerType.Sabre:
                    sys.CheckSabreInstalled();
                    sys.CheckSabreVersions();
                    sys.CheckEmuapiDll(Settings.InstallLocation);
                    break;
            }

            worker.ReportProgress(100);
            // Setting the property raises PropertyChanged, which any binding on ReportCreated
            // observes.
            ReportCreated = true;
        }

        void ClearRichTextBox()
        {
            // We need to clear the RTB on the UI thread - we can't access it here
            RichTextBox.Dispatcher.Invoke(new Action(() =>
            {
                // Invoke blocks until this runs, so the box is cleared before the first logger
                // write. It is left holding a single line break rather than nothing.
                new TextRange(RichTextBox.Document.ContentStart, RichTextBox.Document.ContentEnd).Text = "\r\n";
            }));
        }

        /// <summary>
        /// If no check has run yet, _dateTime is still its default value and the suggested file
        /// name is built from that.
        /// </summary>
        void OnButtonSaveReportClick(object sender, RoutedEventArgs eventArgs)
        {
            // The yyyyMMdd_HHmmss pattern gives eight date digits, an underscore and six time
            // digits, so the names sort by time.
            var dialog = new SaveFileDialog
            {
                FileName = "Report_" + _dateTime.ToString("yyyyMMdd_HHmmss") + ".rtf",
                DefaultExt = "*.rtf",
                Filter = "Rich Text Documents (*.rtf)|*.rtf|All Files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so both cancel and a null result stop here.
            if (dialog.ShowDialog() != true) return;
            // Save document
            var textRange = new TextRange(RichTextBox.Document.ContentStart, RichTextBox.Document.ContentEnd);
            using (FileStream fileStream = File.Create(dialog.FileName))
                {
                    textRange.Save(fileStream, DataFormats.Rtf);
                }

                var notification = new Notification { Owner = this, Message = "Please attach and send report to" };
                // The mail client opens only if the notification dialog is confirmed.
                if (notification.ShowDialog() != true) return;
                Utility.ShowMailClient("Instant Travel Expert Diagnostic Report");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool ReportCreated
        {
            get { return _reportCreated; }
            set
            {
                _reportCreated = value; OnPropertyChanged("ReportCreated");
            }
        }

        void OnButtonEmailReportClick(object sender, RoutedEventArgs eventArgs)
        {
            using (new WaitCursor())
            {
                var textRange = new TextRange(RichTextBox.Document.ContentStart, RichTextBox.Document.ContentEnd);

                // The relative path resolves against the process working directory, and any
                // earlier Report.rtf there is overwritten.
                using (FileStream fileStream = File.Create("Report.rtf"))
                {
                    textRange.Save(fileStream, DataFormats.Rtf);
                }
            }
        }

        void buttonSaveConfig_Click(object sender, RoutedEventArgs eventArgs)
        {
            using (new WaitCursor())
            {
                var config = new Configuration();
                config.Load();
                new Updater().UpdateConfiguration(config);
            }
        }

        void ButtonRestartJava_OnClick(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                  Utility.RunLauncher(Settings.InstallerType);   
            }
        }

        public void ButtonSendCompress_OnClick(object sender, RoutedEventArgs eventArgs)
        {
            // Logs directory must exist for compression
            if (!Directory.Exists(Settings.LogsLocation))
            {
                MessageBox.Show("ITE is not installed", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            Utility.StartCompress(Settings.InstallerType);
        }

        void ButtonIteUpgrade_OnClick(object sender, RoutedEventArgs eventArgs)
        {
            using (new WaitCursor())
            {
                // This runs on the UI thread, so the Invoke inside runs directly and the window
                // stays busy until the upgrade returns.
                ClearRichTextBox();
                var upg = new Upgrade(new Logger(RichTextBox));
                upg.ForceIteUpgrade();
            }
        }

        void OnButtonGenerateReportClick(object sender, RoutedEventArgs e)
        {
            ButtonsStackPanel.IsEnabled = false;
            ButtonsStackPanel2.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            // Disabling both panels first keeps another click from calling RunWorkerAsync while
            // the worker is busy, which would throw.
            _backgroundWorker.RunWorkerAsync();
        }
    }
}
