/*
 * Lets the user pick which backed-up categories (contacts, SMS, MMS) to restore, and from which
 * file, then runs them one after another through the shared backup manager. On arrival each
 * checkbox is enabled only when its category has files, and the file lists are bound. Tapping
 * restore locks the controls, keeps the display awake and awaits each checked category in the
 * order contacts, SMS, MMS. Once the manager reports an interruption, the categories not yet
 * started are skipped. Each category passes callbacks that move the tray indicator from
 * indeterminate to a fraction once the total is known. Stop asks the manager to stop; afterwards
 * the controls are unlocked and the final status stays in the tray.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using OEMSDBackupRestore.Resources;
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace OEMSDBackupRestore
{
    public partial class Restore : PhoneApplicationPage
    {
        public Restore()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A null or empty list disables the checkbox, and the list is bound as the picker's
            // source either way.
            chkbxContacts.IsEnabled = (Application.Current as App).BackupManager.ContactBackupFiles != null
                && (Application.Current as App).BackupManager.ContactBackupFiles.Count > 0;
            cvsContacts.Source = (Application.Current as App).BackupManager.ContactBackupFiles;

            chkbxMms.IsEnabled = (Application.Current as App).BackupManager.MmsBackupFiles != null
                && (Application.Current as App).BackupManager.MmsBackupFiles.Count > 0;
            cvsMms.Source = (Application.Current as App).BackupManager.MmsBackupFiles;

            chkbxSms.IsEnabled = (Application.Current as App).BackupManager.SmsBackupFiles != null
                && (Application.Current as App).BackupManager.SmsBackupFiles.Count > 0;
            cvsSms.Source = (Application.Current as App).BackupManager.SmsBackupFiles;
        }

        /// <summary>
        /// The tray indicator, which keeps showing the last restore's final status, is cleared when
        /// leaving.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            SystemTray.SetProgressIndicator(this, null);
        }

        private async void btnRestore_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Selections are locked for the whole run so the checked categories and chosen files
            // cannot change midway; Stop stays enabled so the run can still be interrupted.
            this.btnRestore.IsEnabled = false;
            this.btnStop.IsEnabled = true;

            chkbxContacts.IsEnabled = false;
            lstpkContactBackupFile.IsEnabled = false;
            chkbxMms.IsEnabled = false;
            lstpkMmsBackupFile.IsEnabled = false;
            chkbxSms.IsEnabled = false;
            lstpkSmsBackupFile.IsEnabled = false;
            
            // Keeps the screen on during a long restore; the request is released after the last
            // category finishes or is skipped.
            DisplayHelper.activateDisplayRequest();

            (Application.Current as App).BackupManager.StartProcess();

            // One indicator is shared by all three categories; each set of callbacks captures it
            // and rewrites its text and value.
            ProgressIndicator progressIndicator = new ProgressIndicator();
            progressIndicator.IsVisible = true;
            progressIndicator.IsIndeterminate = true;
            SystemTray.SetProgressIndicator(this, progressIndicator);

            // The interruption check before each category means a stop during contacts skips SMS
            // and MMS as well.
            if (chkbxContacts.IsChecked.Value && !(Application.Current as App).BackupManager.HasBeenInterrupted())
            {
                // These three callbacks are handed to the manager to drive the indicator:
                // indeterminate while loading, reset to zero once the total is known, then one
                // update per item.
                Action showProgressAsIndeterminate = () =>
                {
                    progressIndicator.Text = "preparing to restore contacts . . .";
                    progressIndicator.IsIndeterminate = true; // Set the progress bar as indeterminate while the contacts are being loaded
                };

                Action<int> loadWithKnownProcessStepCount = (int total) =>
                {
                    progressIndicator.Text = "restoring contacts . . .";
                    progressIndicator.IsIndeterminate = false; // We know the total number of contacts, so we set the progress
                    progressIndicator.Value = 0;
                };

                Action<int, int> drawProgress = (int progress, int total) =>
                {
                    // Called for each contact; updates the progress text and value.

                    progressIndicator.Text = string.Format("restoring contacts . . . ({0} of {1})", progress, total);
                    // The cast avoids integer division. Example: 25 of 100 gives 0.25, where int
                    // division would give 0 until the last item.
                    progressIndicator.Value = ((double)progress / total);
                };

                // SelectedItem is cast with "as", so an item that is not a string reaches the
                // manager as null.
                await (Application.Current as App).BackupManager.RestoreContactsAsync(lstpkContactBackupFile.SelectedItem as string, showProgressAsIndeterminate, loadWithKnownProcessStepCount, drawProgress);
            }

            if (chkbxSms.IsChecked.Value && !(Application.Current as App).BackupManager.HasBeenInterrupted())
            {
                Action showProgressAsIndeterminate = () =>
                {
                    progressIndicator.Text = "preparing to restore all sms . . .";
                    progressIndicator.IsIndeterminate = true; // Set the progress bar as indeterminate while the messages are being loaded
                };

                Action<int> loadWithKnownProcessStepCount = (int total) =>
                {
                    progressIndicator.Text = "restoring sms . . .";
                    progressIndicator.IsIndeterminate = false; // We know the total number of messages, so we set the progress
                    progressIndicator.Value = 0;
                };

                Action<int, int> drawProgress = (int progress, int total) =>
                {
                    progressIndicator.Text = string.Format("restoring sms . . . ({0} of {1})", progress, total);
                    progressIndicator.Value = ((double)progress / total);
                };

                // Only a failed check is shown to the user; a passed check changes nothing on
                // screen.
                Action<bool> showIntegrityCheckResult = (bool isVerified) =>
                {
                    if (isVerified == false)
                    {
                        MessageBox.Show("SMS restoration integerity check failed.", "SMS not restored", MessageBoxButton.OK);
                    }
                };

                await (Application.Current as App).BackupManager.RestoreSmsMessagesAsync(
                    lstpkSmsBackupFile.SelectedItem as string,
                    showProgressAsIndeterminate,
                    loadWithKnownProcessStepCount,
                    drawProgress,
                    showIntegrityCheckResult);
            }

            // MMS runs last and uses the same callback pattern as SMS, with its own texts.
            if (chkbxMms.IsChecked.Value && !(Application.Current as App).BackupManager.HasBeenInterrupted())
            {
                Action showProgressAsIndeterminate = () =>
                {
                    progressIndicator.Text = "preparing to restore all mms . . .";
                    progressIndicator.IsIndeterminate = true; // Set the progress bar as indeterminate while the messages are being loaded
                };

                Action<int> loadWithKnownProcessStepCount = (int total) =>
                {
                    progressIndicator.Text = "restoring mms . . .";
                    progressIndicator.IsIndeterminate = false; // We know the total number of messages, so we set the progress
                    progressIndicator.Value = 0;
                };

                Action<int, int> drawProgress = (int progress, int total) =>
                {
                    progressIndicator.Text = string.Format("restoring mms . . . ({0} of {1})", progress, total);
                    progressIndicator.Value = ((double)progress / total);
                };

                Action<bool> showIntegrityCheckResult = (bool isVerified) =>
                {
                    if (isVerified == false)
                    {
                        MessageBox.Show("MMS restoration integerity check failed.", "MMS not restored", MessageBoxButton.OK);
                    }
                };

                await (Application.Current as App).BackupManager.RestoreMmsMessagesAsync(
                    lstpkMmsBackupFile.SelectedItem as string,
                    showProgressAsIndeterminate,
                    loadWithKnownProcessStepCount,
                    drawProgress,
                    showIntegrityCheckResult
                );
            }

            // Checkboxes are re-enabled only for categories that have backup files, as on arrival.
            // Pickers are re-enabled only for categories that are still checked, matching their
            // XAML IsEnabled binding.
            chkbxContacts.IsEnabled = (Application.Current as App).BackupManager.ContactBackupFiles.Count > 0;
            // A picker stays enabled only while its checkbox is checked.
            lstpkContactBackupFile.IsEnabled = chkbxContacts.IsChecked.Value;
            chkbxMms.IsEnabled = (Application.Current as App).BackupManager.MmsBackupFiles.Count > 0;
            lstpkMmsBackupFile.IsEnabled = chkbxMms.IsChecked.Value;
            chkbxSms.IsEnabled = (Application.Current as App).BackupManager.SmsBackupFiles.Count > 0;
            lstpkSmsBackupFile.IsEnabled = chkbxSms.IsChecked.Value;
            btnRestore.IsEnabled = true;
            this.btnStop.IsEnabled = false;

            // This text stays visible in the tray until the page is left, where OnNavigatedFrom
            // removes the indicator.
            if (!(Application.Current as App).BackupManager.HasBeenInterrupted())
                progressIndicator.Text = "restore complete . . .";
            else
                progressIndicator.Text = "restore interrupted . . .";
            // Turning off the indeterminate mode leaves the bar at the last value drawn.
            progressIndicator.IsIndeterminate = false;

            DisplayHelper.releaseDisplayRequest();
        }

        private void chkbxContacts_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxContacts_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxSms_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxSms_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxMms_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxMms_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void SetButtonTappableState()
        {
            // Restore is enabled only when at least one category is both enabled and checked, and
            // a null IsChecked counts as unchecked. Example: contacts checked but disabled for
            // lack of files, with SMS and MMS unchecked, leaves the button disabled.
            btnRestore.IsEnabled = (chkbxContacts.IsEnabled && (chkbxContacts.IsChecked ?? false)) || (chkbxMms.IsEnabled && (chkbxMms.IsChecked ?? false)) || (chkbxSms.IsEnabled && (chkbxSms.IsChecked ?? false));
        }

        /// <summary>
        /// Stopping only signals the manager; the restore loop sees it through HasBeenInterrupted
        /// before each remaining category.
        /// </summary>
        private void btnStop_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            (Application.Current as App).BackupManager.StopProcess();
        }
    }
}
