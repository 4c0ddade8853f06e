/*
 * Loads every contact and chat message from the device when the page opens, then lets the user
 * back up contacts, SMS and MMS through the app's shared BackupManager. OnNavigatedTo fills
 * contactList, smsList and mmsList and enables a checkbox only for each category that has items;
 * these lists are what btnBackup_Tap later hands to the manager. The backup handler runs contacts,
 * then SMS, then MMS, checking the manager's interruption flag before each, and builds progress
 * callbacks for each category. btnStop_Tap only signals the manager, and the backup handler
 * restores the controls and reports the outcome itself.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using Windows.Storage;
using Windows.ApplicationModel.Contacts;
using Windows.ApplicationModel.Chat;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using OEMSDBackupRestore.Resources;

namespace OEMSDBackupRestore
{
    public partial class Backup : PhoneApplicationPage
    {
        /// <summary>
        /// Every contact returned by the store; left unassigned when the store returns null or an
        /// empty result.
        /// </summary>
        private List<Contact> contactList;
        /// <summary>
        /// smsList and mmsList are set together, and only when at least one message was read;
        /// either may then be an empty list.
        /// </summary>
        private List<ChatMessage> smsList;
        private List<ChatMessage> mmsList;

        private bool progressToken;

        public Backup()
        {
            InitializeComponent();
        }

        protected async override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // show progress indicator

            spBackupProgress.Visibility = Visibility.Collapsed;

            ProgressIndicator progressIndicator = new ProgressIndicator()
            {
                IsIndeterminate = true,
                IsVisible = true
            };

            SystemTray.SetProgressIndicator(this, progressIndicator);

            // check for items to backup

            txtblkNoBackupItemsFound.Text = "looking for items to backup . . .";
            txtblkNoBackupItemsFound.Visibility = Visibility.Visible;

            grdBackup.Visibility = Visibility.Collapsed;

            bool isContactsAvailable = true;
            bool isMmsAvailable = true;
            bool isSmsAvailable = true;

            // Contacts are queried first, then messages, each awaited in turn while the
            // indeterminate tray indicator is showing.
            var contactStore = await Windows.ApplicationModel.Contacts.ContactManager.RequestStoreAsync();
            var contacts = await contactStore.FindContactsAsync();

            // A null or empty result disables the contacts category instead of storing an empty
            // list.
            if (contacts != null && contacts.Count != 0)
            {
                contactList = contacts.ToList();
            }
            else
            {
                isContactsAvailable = false;
            }

            var chatMessageStore = await Windows.ApplicationModel.Chat.ChatMessageManager.RequestStoreAsync();
            var messageList = new List<ChatMessage>();
            IReadOnlyList<ChatMessage> chatMessageBatch = null;
            var messageReader = chatMessageStore.GetMessageReader();

            // The do-while always reads at least once and stops on the first empty batch, which
            // adds nothing, so messageList ends up holding every message the reader returned.
            do
            {
                chatMessageBatch = await messageReader.ReadBatchAsync();
                messageList.AddRange(chatMessageBatch);
            } while (chatMessageBatch.Count > 0);

            // With no messages at all, both message categories are disabled and smsList and
            // mmsList keep whatever they held before.
            if (messageList == null || messageList.Count == 0)
            {
                isMmsAvailable = false;
                isSmsAvailable = false;
            }
            else
            {
                var tempMms = new List<ChatMessage>();
                var tempSms = new List<ChatMessage>();

                foreach (ChatMessage chatMessage in messageList)
                {
                    // A message with one or more attachments counts as MMS, anything else as SMS;
                    // for example, 10 messages of which 3 carry pictures give mmsList 3 and
                    // smsList 7.
                    if (chatMessage.Attachments != null && chatMessage.Attachments.Count != 0)
                    {
                        tempMms.Add(chatMessage);
                    }
                    else
                    {
                        tempSms.Add(chatMessage);
                    }
                }

                isMmsAvailable = tempMms.Count != 0;
                isSmsAvailable = tempSms.Count != 0;

                smsList = tempSms;
                mmsList = tempMms;
            }

            // check which items can be backed up and prepare UI

            if (isContactsAvailable || isMmsAvailable || isSmsAvailable)
            {
                // Each checkbox is enabled and pre-checked exactly when its category has items, so
                // an empty category can never be selected for backup.
                txtblkNoBackupItemsFound.Visibility = Visibility.Collapsed;
                grdBackup.Visibility = Visibility.Visible;

                chkbxContacts.IsEnabled = isContactsAvailable;
                chkbxContacts.IsChecked = isContactsAvailable;

                chkbxMms.IsEnabled = isMmsAvailable;
                chkbxMms.IsChecked = isMmsAvailable;

                chkbxSms.IsEnabled = isSmsAvailable;
                chkbxSms.IsChecked = isSmsAvailable;
            }
            else
            {
                // Reached only when contacts, SMS and MMS are all empty; the checkbox grid stays
                // hidden.
                txtblkNoBackupItemsFound.Text = "no items to back up found . . .";
                txtblkNoBackupItemsFound.Visibility = Visibility.Visible;
                grdBackup.Visibility = Visibility.Collapsed;
            }

            // disable progress indicator

            SystemTray.SetProgressIndicator(this, null);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        private async void btnBackup_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The checkbox states are captured before the controls are disabled so they can be put
            // back once the backup finishes.
            bool isSmsChecked = chkbxSms.IsChecked.Value;
            bool isMmsChecked = chkbxMms.IsChecked.Value;
            bool isContactsChecked = chkbxContacts.IsChecked.Value;

            bool isSmsEnabled = chkbxSms.IsEnabled;
            bool isMmsEnabled = chkbxMms.IsEnabled;
            bool isContactsEnabled = chkbxContacts.IsEnabled;

            // Keeps the display request active for the whole backup; it is released at the end of
            // this handler.
            DisplayHelper.activateDisplayRequest();

            (App.Current as App).BackupManager.StartProcess();

            // The bar stays indeterminate until a category's setProgressBar callback supplies a
            // total.
            prgbrBackupProgress.IsIndeterminate = true;

            btnBackup.IsEnabled = false;
            btnStop.IsEnabled = true;

            chkbxContacts.IsEnabled = false;
            chkbxMms.IsEnabled = false;
            chkbxSms.IsEnabled = false;

            spBackupProgress.Visibility = Visibility.Visible;

            // A category runs only if it is checked and the manager has not flagged an
            // interruption, so a stop made during contacts also skips SMS and MMS.
            if (chkbxContacts.IsChecked.Value && !(App.Current as App).BackupManager.HasBeenInterrupted())
            {
                // setProgressBar switches the bar to a determinate range from 0 to the given
                // total, and updateProgress moves it; for example, (25, 100) shows "(25 of 100)"
                // with the bar a quarter full.
                Action<int> setProgressBar = new Action<int>((int total) =>
                {
                    prgbrBackupProgress.IsIndeterminate = false;

                    txtblkBackupContent.Text = "backing up contacts . . .";
                    prgbrBackupProgress.Minimum = 0;
                    prgbrBackupProgress.Value = 0;
                    prgbrBackupProgress.Maximum = total;
                });

                Action<int, int> updateProgress = new Action<int, int>((int progress, int total) =>
                {
                    txtblkBackupContent.Text = string.Format("backing up contacts . . . ({0} of {1})", progress, total);
                    prgbrBackupProgress.Value = progress;
                });

                // Returns the bar to indeterminate for the step that follows the per-item
                // progress.
                Action finalizationUiUpdate = new Action(() =>
                {
                    txtblkBackupContent.Text = "finalizing contacts backup";
                    prgbrBackupProgress.IsIndeterminate = true;
                });

                // The list passed is the one loaded on navigation; the category is selectable only
                // when that load found items.
                await (App.Current as App).BackupManager.BackupContactsAsync(contactList, setProgressBar, updateProgress, finalizationUiUpdate);
            }

            if (chkbxSms.IsChecked.Value && !(App.Current as App).BackupManager.HasBeenInterrupted())
            {
                Action<int> setProgressBar = new Action<int>((int total) =>
                {
                    prgbrBackupProgress.IsIndeterminate = false;

                    txtblkBackupContent.Text = "backing up sms . . .";
                    prgbrBackupProgress.Minimum = 0;
                    prgbrBackupProgress.Value = 0;
                    prgbrBackupProgress.Maximum = total;
                });

                Action<int, int> updateProgress = new Action<int, int>((int progress, int total) =>
                {
                    txtblkBackupContent.Text = string.Format("backing up sms . . . ({0} of {1})", progress, total);
                    prgbrBackupProgress.Value = progress;
                });

                Action finalizationUiUpdate = new Action(() =>
                {
                    txtblkBackupContent.Text = "finalizing sms backup";
                    prgbrBackupProgress.IsIndeterminate = true;
                });

                // Same callback pattern as contacts, applied to the SMS list.
                await (App.Current as App).BackupManager.BackupAllSmsAsync(smsList, setProgressBar, updateProgress, finalizationUiUpdate);
            }

            if (chkbxMms.IsChecked.Value && !(App.Current as App).BackupManager.HasBeenInterrupted())
            {
                Action<int> setProgressBar = new Action<int>((int total) =>
                {
                    prgbrBackupProgress.IsIndeterminate = false;

                    txtblkBackupContent.Text = "backing up mms . . .";
                    prgbrBackupProgress.Minimum = 0;
                    prgbrBackupProgress.Value = 0;
                    prgbrBackupProgress.Maximum = total;
                });

                Action<int, int> updateProgress = new Action<int, int>((int progress, int total) =>
                {
                    // The text shows mmsList.Count as the total, while the bar's maximum comes
                    // from the value passed to setProgressBar.
                    txtblkBackupContent.Text = string.Format("backing up mms . . . ({0} of {1})", progress, mmsList.Count);
                    prgbrBackupProgress.Value = progress;
                });

                Action finalizationUiUpdate = new Action(() =>
                {
                    txtblkBackupContent.Text = "finalizing mms backup";
                    prgbrBackupProgress.IsIndeterminate = true;
                });

                // MMS runs last, after contacts and SMS.
                await (App.Current as App).BackupManager.BackupAllMmsAsync(mmsList, setProgressBar, updateProgress, finalizationUiUpdate);
            }

            // Restores the enabled and checked states captured at the start, so each checkbox
            // returns to its pre-backup state.
            chkbxContacts.IsEnabled = isContactsEnabled;
            chkbxContacts.IsChecked = isContactsChecked;

            chkbxMms.IsEnabled = isMmsEnabled;
            chkbxMms.IsChecked = isMmsChecked;

            chkbxSms.IsEnabled = isSmsEnabled;
            chkbxSms.IsChecked = isSmsChecked;

            // The button is re-enabled here without calling SetButtonTappableState.
            btnBackup.IsEnabled = true;
            btnStop.IsEnabled = false;

            prgbrBackupProgress.IsIndeterminate = false;

            // Whether the run completed or was stopped is read from the manager's flag, not
            // tracked on this page.
            if (!(App.Current as App).BackupManager.HasBeenInterrupted())
            {
                txtblkBackupContent.Text = "backup complete . . .";
            }
            else
            {
                txtblkBackupContent.Text = "backup interrupted . . .";
            }

            // Pairs with activateDisplayRequest at the start of the handler.
            DisplayHelper.releaseDisplayRequest();
        }

        /// <summary>
        /// All six Checked/Unchecked handlers funnel into the same recalculation of the backup
        /// button's state.
        /// </summary>
        private void chkbxContacts_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxContacts_Unchecked(object sender, RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxSms_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxSms_Unchecked(object sender, RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxMms_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        private void chkbxMms_Unchecked(object sender, RoutedEventArgs e)
        {
            SetButtonTappableState();
        }

        /// <summary>
        /// The button is enabled when at least one checkbox is both enabled and checked; a null
        /// IsChecked counts as unchecked.
        /// </summary>
        private void SetButtonTappableState()
        {
            btnBackup.IsEnabled = (chkbxContacts.IsEnabled && chkbxContacts.IsChecked.GetValueOrDefault(false)) ||
                (chkbxMms.IsEnabled && chkbxMms.IsChecked.GetValueOrDefault(false)) ||
                (chkbxSms.IsEnabled && chkbxSms.IsChecked.GetValueOrDefault(false));
        }

        /// <summary>
        /// Only signals the manager; the running backup handler sees HasBeenInterrupted before each
        /// remaining category and resets the controls itself.
        /// </summary>
        private void btnStop_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            (App.Current as App).BackupManager.StopProcess();
        }
    }
}
