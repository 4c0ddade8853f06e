/*
 * Shows the chosen backup folder and enables backup and restore according to what the shared
 * backup manager finds. On each arrival it first finishes any pending folder-picker result held by
 * App. It then resolves the stored future-access token into a folder and shows its path with drive
 * prefixes shortened. After clearing one back entry it awaits the manager's initialization with
 * that folder, which is null when none resolves, while a busy indicator shows. Choosing a folder
 * takes two steps: pickFolder_Click launches the picker with an operation tag, and
 * ContinueFolderPicker, called when the app is reactivated, replaces the stored token with the new
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using OEMSDBackupRestore.Resources;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace OEMSDBackupRestore
{
    public partial class MainPage : PhoneApplicationPage
    {
        // Constructor
        IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
        public MainPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            App app = (Application.Current as App);
            if (app.folderPickerContinuationArgs != null)
            {
                // ContinueFolderPicker contains no await, so it finishes before the setting is
                // read below and the newly picked folder is used at once.
                ContinueFolderPicker(app.folderPickerContinuationArgs);
            }
            string backupFolderToken = string.Empty;
            if (appSettings.Contains("BackupFolder"))
            {
                backupFolderToken = appSettings["BackupFolder"] as string;
            }

            StorageFolder backupFolder = null;
            // The location label is updated only when a token is stored; with none, the label
            // keeps its current text and backupFolder stays null.
            if (backupFolderToken != string.Empty)
            {
                try
                {
                    backupFolder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(backupFolderToken);
                }
                catch (System.IO.FileNotFoundException)
                {
                    // A token whose folder can no longer be found falls back to null, which is
                    // shown as "None" and passed to the manager as no folder.
                    backupFolder = null;
                }
                
                string toBePrinted = string.Empty;
                if (backupFolder != null)
                {
                    toBePrinted = backupFolder.Path;
                }
                else
                {
                    toBePrinted = "None";
                }

                // Example: "D:\Backups" becomes "SD Card\Backups", and
                // "C:\Data\Users\Public\Documents" becomes "Phone\Documents"; other C: paths stay
                // unchanged because Replace finds nothing to swap.
                if (toBePrinted.StartsWith("D:"))
                {
                    toBePrinted = toBePrinted.Replace("D:\\", "SD Card\\");
                }

                if (toBePrinted.StartsWith("C:"))
                {
                    toBePrinted = toBePrinted.Replace("C:\\Data\\Users\\Public\\", "Phone\\");
                }

                txtblkBackupLocation.Text = "Current Backup Location: " + toBePrinted;
            }
            base.OnNavigatedTo(e);

            if (this.NavigationService.CanGoBack)
            {
                // Only the most recent back entry is removed, so pressing Back here does not
                // return to the page that navigated in, such as the license page.
                this.NavigationService.RemoveBackEntry();
            }
            SystemTray.SetProgressIndicator(this, new ProgressIndicator
            {
                IsIndeterminate = true,
                IsVisible = true
            });

            // Every button state below depends on this initialization, so it must finish before
            // the flags are read.
            await app.BackupManager.InitializeManagerAsync(backupFolder);
            // Backup is enabled when any one of the three categories has data on the device.
            btnBackup.IsEnabled = app.BackupManager.AreContactsAvailableForBackup || app.BackupManager.AreSmsAvailableForBackup || app.BackupManager.AreMmsAvailableForBackup;
            if (app.BackupManager.HasSDCard)
            {
                txtblkNoSdCardFound.Visibility = System.Windows.Visibility.Collapsed;
                grdBackupRestore.Visibility = System.Windows.Visibility.Visible;
                txtblkBackupInfo.Text = "making backup is a good thing. backup now!";
                // Restore is disabled only when none of the three kinds of backup is found; one is
                // enough to enable it.
                if (!app.BackupManager.IsContactsBackupAvailable && !app.BackupManager.IsMMSBackupAvailable && !app.BackupManager.IsSMSBackupAvailable)
                {
                    btnRestore.IsEnabled = false;
                    txtblkRestoreInfo.Text = "no restoration point found";
                }
                else
                {
                    btnRestore.IsEnabled = true;
                    txtblkRestoreInfo.Text = "restoration points are available";
                }
            }
            else
            {
                txtblkNoSdCardFound.Visibility = System.Windows.Visibility.Visible;
                grdBackupRestore.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Passing null removes the busy indicator set above.
            SystemTray.SetProgressIndicator(this, null);
        }

        private void btnBackup_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Backup.xaml", UriKind.Relative));
        }

        private void btnRestore_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Restore.xaml", UriKind.Relative));
        }

        private void pickFolder_Click(object sender, EventArgs e)
        {
            // Create the folder picker
            var folderPicker = new FolderPicker();
            folderPicker.ViewMode = PickerViewMode.Thumbnail;
            folderPicker.SuggestedStartLocation = PickerLocationId.Desktop;

            // Store the type of operation we're going to do after the folder picker returns
            folderPicker.ContinuationData["Operation"] = "PickBackupFolder";

            // Open the folder picker
            folderPicker.PickFolderAndContinue();
        }

        public async void ContinueFolderPicker(FolderPickerContinuationEventArgs args)
        {
            // Check if we're continuing folder picker
            var operation = args.ContinuationData["Operation"] as String;
            // The tag check skips continuations for other operations, and a cancelled picker
            // returns no folder.
            if (operation == "PickBackupFolder" && args.Folder != null)
            {
                StorageFolder backupFolder = args.Folder;
                if (backupFolder != null)
                {
                    // Add returns a fresh token that is stored in place of the folder path, since
                    // only the token can reopen the folder later.
                    String token = StorageApplicationPermissions.FutureAccessList.Add(backupFolder);
                    // The old token is removed from the access list and the setting, so the key
                    // always holds the latest token. Save() persists the change immediately.
                    if (appSettings.Contains("BackupFolder"))
                    {
                        StorageApplicationPermissions.FutureAccessList.Remove(appSettings["BackupFolder"] as string);
                        appSettings.Remove("BackupFolder");
                        appSettings.Add("BackupFolder", token);
                    }
                    else
                    {
                        appSettings.Add("BackupFolder", token);
                    }
                    appSettings.Save();
                }
            }
        }
    }
}
