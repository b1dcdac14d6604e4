/*
 * Main window that runs a SharePoint-to-WordPress migration or a WordPress content wipe on a
 * background thread, keeping the UI responsive. Connection settings for both sides are loaded into
 * the two credential controls when the window loads and written back when it closes. Each
 * operation builds a BackgroundWorker whose DoWork reads the credential data passed to
 * RunWorkerAsync. Progress from those workers is routed to one shared handler that updates the
 * progress bar, status label and output box.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MigrateSharePointToWordPress.Controls;
using MigrateSharePointToWordPress.Destination;
using MigrateSharePointToWordPress.Properties;
using MigrateSharePointToWordPress.Source;

namespace MigrateSharePointToWordPress
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Subscribing to Loaded rather than assigning here means the credential controls are
            // fully built before their properties are set.
            Loaded += LoadSettings;  //Load settings at beginning
            Closing += SaveSettings; //Ensure Settings are saved when app is exited
        }

        // Load and save settings:

        private void LoadSettings(object sender, RoutedEventArgs e) // Load settings at start of app
        {
            //Source
            SourceCredentials.Url = Settings.Default.Source_Url;
            // Only the URL, user name and default-credentials flag are restored; no password value
            // is read from settings.
            SourceCredentials.Username = Settings.Default.Source_Username;
            SourceCredentials.UseDefaultCredentials = Settings.Default.Source_UseDefaultCredentials;
            //Destination
            DestinationCredentials.Url = Settings.Default.Destination_Url;
            DestinationCredentials.Username = Settings.Default.Destination_Username;
            DestinationCredentials.UseDefaultCredentials = Settings.Default.Destination_UseDefaultCredentials;
        }

        /// <summary>
        /// Closing fires while the window's controls are still available, so their current values
        /// can be read. All six values are assigned before the single Save call persists them.
        /// </summary>
        private void SaveSettings(object sender, CancelEventArgs e) // Save settings when closing app
        {
            //Source
            Settings.Default.Source_Url = SourceCredentials.Url;
            Settings.Default.Source_Username = SourceCredentials.Username;
            Settings.Default.Source_UseDefaultCredentials = SourceCredentials.UseDefaultCredentials;
            //Destination
            Settings.Default.Destination_Url = DestinationCredentials.Url;
            Settings.Default.Destination_Username = DestinationCredentials.Username;
            Settings.Default.Destination_UseDefaultCredentials = DestinationCredentials.UseDefaultCredentials;
            //Save
            Settings.Default.Save();
        }

        /// <summary>
        /// Credential data is read on the UI thread and handed to the worker as an argument, so the
        /// worker thread never touches the controls.
        /// </summary>
        private void StartMigration(object sender, RoutedEventArgs eventArgs)
        {
            //Execute in worker thread
            var worker = new BackgroundWorker {WorkerReportsProgress = true};
            worker.ProgressChanged += OnWorkerProgressReporting; //Register for progress reporting
            worker.DoWork += (s, e) =>
                {
                    try
                    {
                        // Index 0 is the source and index 1 the destination, matching the array
                        // order built in RunWorkerAsync below.
                        var argument = e.Argument as CredentialData[];

                        //Execute in source provider
                        var source = new SharePointConnection(argument[0], worker);
                        // Connect runs before GetData, so the data is read over an established
                        // connection.
                        source.Connect();
                        var data = source.GetData();

                        //Execute in destination provider
                        var destination = new WordPressConnection(argument[1], source, worker);
                        destination.MigrateData(data);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in connecting, reading or migrating ends here. It is logged
                        // through the worker, and the progress bar is reset with status "Error",
                        // so the UI is not left spinning.
                        new Log(worker).Error(ex.Message, ex);
                        worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Deactivate) { Status = "Error" });
                    }
                };

            //Start worker
            worker.RunWorkerAsync(new[] { SourceCredentials.GetCredentialData() , DestinationCredentials.GetCredentialData() });
        }

        /// <summary>
        /// Nothing is started unless the user answers Yes to the confirmation box.
        /// </summary>
        private void DeleteWordPressContent(object sender, RoutedEventArgs eventArgs)
        {
            //Ask for confirmation
            var result = MessageBox.Show("Are you sure? All content (posts, categories, tags, comment) is going to be deleted!", "Delete Confirmation", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                //Execute in worker thread
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.ProgressChanged += OnWorkerProgressReporting; //Register for progress reporting
                worker.DoWork += (s, e) =>
                {
                    try
                    {
                        var argument = e.Argument as CredentialData;

                        //Execute in worker thread
                        var destination = new WordPressConnection(argument, null, worker);
                        destination.Cleanup(1000);
                    }
                    catch (Exception ex)
                    {
                        new Log(worker).Error(ex.Message, ex);
                        worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Deactivate) { Status = "Error" });
                    }
                };

                //Start worker
                worker.RunWorkerAsync(DestinationCredentials.GetCredentialData());
            }
        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the thread that created it, here the UI
        /// thread, so controls can be updated directly.
        /// </summary>
        private void OnWorkerProgressReporting(object sender, ProgressChangedEventArgs progressChangedEventArgs)
        {
            var progress = progressChangedEventArgs.UserState as ProgressReport;

            //Handle Indeterminate Progress
            switch (progress.IndeterminateStatus)
            {
                // Activate and Deactivate both clear the status label. Any other value leaves the
                // bar's mode unchanged.
                case ProgressReport.Indeterminate.Activate:
                    MainProgressBar.IsIndeterminate = true;
                    StatusLabel.Content = null;
                    break;
                case ProgressReport.Indeterminate.Deactivate:
                    MainProgressBar.IsIndeterminate = false;
                    MainProgressBar.Value = 0;
                    StatusLabel.Content = null;
                    break;
            }
            
            //Normal progress
            if (progress.IsPercentage)
            {
                MainProgressBar.Value = progress.Percentage;
                StatusLabel.Content = progress.Status;
            }
            else if (!string.IsNullOrEmpty(progress.Output))
            {
                Output.Text += progress.Output + Environment.NewLine;
                Output.ScrollToEnd();
            }
            // This runs last, so a status overrides the null set above; for example, Deactivate
            // with Status "Error" leaves the bar at 0 and shows "Error".
            if (!string.IsNullOrEmpty(progress.Status)) StatusLabel.Content = progress.Status;
        }
    }
}
