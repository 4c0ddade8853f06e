/*
 * Backs up phone contacts, SMS and MMS to a "backup+restore" folder on removable storage and
 * restores them from it. One shared instance is taken from GetDefault, and InitializeManagerAsync
 * must finish first: it finds the storage, opens or creates the backup folder, records the
 * existing subfolders and checks whether the phone has content to back up. Each backup method
 * turns items into vCard text or serialized Message lists, writes a timestamp-named file and
 * reports progress through caller-supplied callbacks. Message backups also get a ".hsh" file
 * holding an AES-encrypted SHA-256 digest, and restore checks it before importing anything. A
 * single stop flag, shared by every loop, lets a caller cancel any running backup or restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Windows.ApplicationModel.Chat;
using Windows.ApplicationModel.Contacts;
using Windows.Phone.PersonalInformation;
using Windows.Phone.PersonalInformation.Provisioning;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace OEMSDBackupRestore
{
    /// <summary>
    /// Works on the folder fields set by InitializeManagerAsync and by the Prepare methods. The
    /// backup, restore and listing members only use those fields, so they depend on that
    /// initialization having run.
    /// </summary>
    public sealed class BackupRestoreManager
    {
        /// <summary>
        /// Holds the shared instance that GetDefault creates lazily.
        /// </summary>
        static BackupRestoreManager brManager;
        #region Backup & Restore Files and folder and path locations & names
        /// <summary>
        /// Cancellation flag read by every backup and restore loop between items. It is set by
        /// StopProcess, and also by a failed integrity write. It stays set until StartProcess
        /// clears it, so a caller must call StartProcess before starting a new run.
        /// </summary>
        bool stopProcess = false;
        /// <summary>
        /// Name of the root folder on the storage card. Initialization looks for it by exact,
        /// case-sensitive name comparison.
        /// </summary>
        const string BACKUP_FOLDER_NAME = "backup+restore";
        const string CONTACT_BACKUP_FOLDER_NAME = "contactsBackup";
        const string SMS_BACKUP_FOLDER_NAME = "smsBackup";
        const string MMS_BACKUP_FOLDER_NAME = "mmsBackup";
        /// <summary>
        /// These stay null until the matching folder is found at initialization or created by a
        /// Prepare method. The listing properties return empty results while they are null.
        /// </summary>
        IStorageFolder backupFolder;
        IStorageFolder contactBackupFolder;
        IStorageFolder smsBackupFolder;
        IStorageFolder mmsBackupFolder;
        #endregion

        /// <summary>
        /// Creates the instance on the first call and returns the same object on every later call,
        /// so the folder state and stop flag are shared by all callers.
        /// </summary>
        public static BackupRestoreManager GetDefault()
        {
            if (brManager == null)
            {
                brManager = new BackupRestoreManager();
            }
            return brManager;
        }

        /// <summary>
        /// Runs the whole discovery on a thread-pool task and must complete before any other member
        /// is used. If no folder is passed, the first removable device is used. If none exists,
        /// HasSDCard becomes false and every folder field is null.
        /// </summary>
        public System.Threading.Tasks.Task InitializeManagerAsync(StorageFolder backupFolderFromSettings = null)
        {
            return System.Threading.Tasks.Task.Run(async () =>
                {
                    IStorageFolder dataCardFolder = null;
                    if (backupFolderFromSettings != null)
                        dataCardFolder = backupFolderFromSettings;
                    else
                    {
                        // Only index 0 is taken, so with several removable devices the others are
                        // ignored.
                        IReadOnlyList<StorageFolder> folders = await (KnownFolders.RemovableDevices).GetFoldersAsync();
                        if (folders.Count > 0)
                            dataCardFolder = folders[0];
                    }

                    // Without a card every folder reference is cleared, so the listing properties
                    // report no backups rather than reading stale folders.
                    if (dataCardFolder == null)
                    {
                        HasSDCard = false;
                        backupFolder = null;
                        contactBackupFolder = null;
                        smsBackupFolder = null;
                        mmsBackupFolder = null;
                    }
                    else
                    {
                        HasSDCard = true;

                        // The backup root is searched for among the card's top-level folders by
                        // exact name. This search finds it without creating anything.
                        IReadOnlyList<IStorageFolder> folders = await dataCardFolder.GetFoldersAsync();
                        IStorageFolder storageFolder = null;
                        if (folders != null && !folders.Count.Equals(0))
                            storageFolder = folders.FirstOrDefault(folderInRoot => folderInRoot.Name.Equals(BackupRestoreManager.BACKUP_FOLDER_NAME));

                        backupFolder = storageFolder;
                        // When the root exists, each known subfolder name is matched in turn. A
                        // subfolder that is absent keeps whatever value its field already had.
                        if (backupFolder != null)
                        {
                            IReadOnlyList<IStorageFolder> backupFolders = await backupFolder.GetFoldersAsync();
                            if (backupFolders != null && !backupFolders.Count.Equals(0))
                            {
                                foreach (var item in backupFolders)
                                {
                                    if (item.Name.Equals(CONTACT_BACKUP_FOLDER_NAME))
                                        contactBackupFolder = item;
                                    if (item.Name.Equals(SMS_BACKUP_FOLDER_NAME))
                                        smsBackupFolder = item;
                                    if (item.Name.Equals(MMS_BACKUP_FOLDER_NAME))
                                        mmsBackupFolder = item;
                                }

                                // The root folder's modification time is used as the last backup
                                // time. It is only set when subfolders exist, so otherwise it
                                // keeps its previous value, or DateTime.MinValue on a fresh
                                // instance.
                                this.LastBackupTimestamp = (await backupFolder.GetBasicPropertiesAsync()).DateModified.DateTime;
                            }
                            else
                            {
                                this.contactBackupFolder = null;
                                this.smsBackupFolder = null;
                                this.mmsBackupFolder = null;
                            }
                        }
                        else
                        {
                            // Create backup folder if it's not present.
                            storageFolder = await dataCardFolder.CreateFolderAsync(BackupRestoreManager.BACKUP_FOLDER_NAME, CreationCollisionOption.OpenIfExists);
                            backupFolder = storageFolder;

                            this.contactBackupFolder = null;
                            this.smsBackupFolder = null;
                            this.mmsBackupFolder = null;

                            this.AreContactsAvailableForBackup = false;
                            this.AreMmsAvailableForBackup = false;
                            this.AreSmsAvailableForBackup = false;
                        }

                        // Sets properties to detect if phone content is available for backup
                        var contactStore = await ContactManager.RequestStoreAsync();
                        // A store with any contact at all makes contacts available for backup. A
                        // null or empty result means there is nothing to back up.
                        var contacts = await contactStore.FindContactsAsync();
                        this.AreContactsAvailableForBackup = contacts != null && !contacts.Count.Equals(0);

                        var messageStore = await ChatMessageManager.RequestStoreAsync();
                        // ReadBatchAsync returns one batch of messages, so both flags below
                        // reflect only that first batch.
                        var messages = await messageStore.GetMessageReader().ReadBatchAsync();
                        // A message counts as SMS when it has no attachments, and the MMS check
                        // below counts one with at least one attachment. So a batch with one plain
                        // message and one picture message sets both flags.
                        this.AreSmsAvailableForBackup = messages.Count(chatMessage => chatMessage.Attachments == null || chatMessage.Attachments.Count.Equals(0)) > 0; // Count SMS messages
                        this.AreMmsAvailableForBackup = messages.Count(chatMessage => chatMessage.Attachments != null && chatMessage.Attachments.Count > 0) > 0; // Count MMS messages
                    }
                });

        }

        /// <summary>
        /// Set only by InitializeManagerAsync. It reports whether a target folder was found.
        /// </summary>
        public bool HasSDCard { get; private set; }

        /// <summary>
        /// Each access lists the folder again and blocks the calling thread on .Result until the
        /// listing finishes.
        /// </summary>
        public List<string> ContactBackupFiles
        {
            get
            {
                if (contactBackupFolder == null)
                    return new List<string>();

                // Only names ending in ".vcf" are kept, without their extension. So the strings
                // returned here are the same ones RestoreContactsAsync expects as
                // selectedBackupFile.
                return (from contactFile in contactBackupFolder.GetFilesAsync().AsTask().Result
                        where contactFile.Path.EndsWith(".vcf")
                        select Path.GetFileNameWithoutExtension(contactFile.Name)).ToList();
            }
        }

        /// <summary>
        /// Returns only backups that have both a ".msg" data file and a ".hsh" integrity file. For
        /// example, a.msg, b.msg and a.hsh give just "a".
        /// </summary>
        public List<string> SmsBackupFiles
        {
            get
            {
                if (smsBackupFolder == null)
                    return new List<string>();

                var consolidatedMessages = new List<string>();

                var smsFiles = (from smsFile in smsBackupFolder.GetFilesAsync().AsTask().Result
                                where smsFile.Path.EndsWith(".msg")
                                select Path.GetFileNameWithoutExtension(smsFile.Name)).ToList();

                // The folder is listed a second time to collect the integrity file names, and each
                // listing blocks on .Result.
                var hashFiles = (from smsFile in smsBackupFolder.GetFilesAsync().AsTask().Result
                                 where smsFile.Path.EndsWith(".hsh")
                                 select Path.GetFileNameWithoutExtension(smsFile.Name)).ToList();

                // A matched hash name is removed so it cannot pair with another data file of the
                // same base name.
                foreach (var item in smsFiles)
                {
                    if (hashFiles.Contains(item))
                    {
                        consolidatedMessages.Add(item);
                        hashFiles.Remove(item);
                    }
                }

                return consolidatedMessages;
            }
        }

        /// <summary>
        /// Same pairing as SmsBackupFiles, applied to the MMS folder. Only names that have both a
        /// ".msg" and a ".hsh" file are returned.
        /// </summary>
        public List<string> MmsBackupFiles
        {
            get
            {
                if (mmsBackupFolder == null)
                    return new List<string>();

                var consolidatedMessages = new List<string>();

                var mmsFiles = (from mmsFile in mmsBackupFolder.GetFilesAsync().AsTask().Result
                                where mmsFile.Path.EndsWith(".msg")
                                select Path.GetFileNameWithoutExtension(mmsFile.Name)).ToList();

                var hashFiles = (from mmsFile in mmsBackupFolder.GetFilesAsync().AsTask().Result
                                 where mmsFile.Path.EndsWith(".hsh")
                                 select Path.GetFileNameWithoutExtension(mmsFile.Name)).ToList();

                foreach (var item in mmsFiles)
                {
                    if (hashFiles.Contains(item))
                    {
                        consolidatedMessages.Add(item);
                        hashFiles.Remove(item);
                    }
                }


                return consolidatedMessages;
            }
        }

        /// <summary>
        /// True when at least one ".vcf" file is present. It lists the folder synchronously on each
        /// read.
        /// </summary>
        public bool IsContactsBackupAvailable
        {
            get
            {
                if (contactBackupFolder == null)
                    return false;

                return (from contactFile in contactBackupFolder.GetFilesAsync().AsTask().Result
                        where contactFile.Path.EndsWith(".vcf")
                        select contactFile).Count() > 0;
            }
        }

        /// <summary>
        /// Counts ".msg" files only, so this can be true even when SmsBackupFiles is empty because
        /// the matching ".hsh" files are missing.
        /// </summary>
        public bool IsSMSBackupAvailable
        {
            get
            {
                if (smsBackupFolder == null)
                    return false;

                return (from smsFile in smsBackupFolder.GetFilesAsync().AsTask().Result
                        where smsFile.Path.EndsWith(".msg")
                        select smsFile).Count() > 0;
            }
        }

        public bool IsMMSBackupAvailable
        {
            get
            {
                if (mmsBackupFolder == null)
                    return false;

                return (from mmsFile in mmsBackupFolder.GetFilesAsync().AsTask().Result
                        where mmsFile.Path.EndsWith(".msg")
                        select mmsFile).Count() > 0;
            }
        }

        /// <summary>
        /// Comes from the backup root's modification time during initialization, not from the name
        /// of any backup file.
        /// </summary>
        public DateTime LastBackupTimestamp { get; private set; }

        #region Methods used to quick check for phone content that can be backed up

        /// <summary>
        /// These three flags are filled in by InitializeManagerAsync from a one-time query of the
        /// phone stores. They do not update as content changes.
        /// </summary>
        public bool AreContactsAvailableForBackup { get; private set; }

        public bool AreSmsAvailableForBackup { get; private set; }

        public bool AreMmsAvailableForBackup { get; private set; }
        #endregion

        /// <summary>
        /// Clears the shared stop flag. A new run needs this after any earlier stop or failed
        /// integrity write, otherwise its loops exit after the first item.
        /// </summary>
        public void StartProcess()
        {
            stopProcess = false;
        }

        /// <summary>
        /// Asks the running loop to stop. The flag is checked between items, so the item currently
        /// being processed still finishes.
        /// </summary>
        public void StopProcess()
        {
            stopProcess = true;
        }

        /// <summary>
        /// Lets the caller tell a cancelled or failed message backup from a completed one, since
        /// the backup methods themselves return no result.
        /// </summary>
        public bool HasBeenInterrupted()
        {
            return this.stopProcess;
        }

        /// <summary>
        /// Carry out all tasks to perform a backup of contacts, and write the output to the phone's SD card
        /// in a subfolder called backup+restore/contactsBackup
        /// </summary>
        public async System.Threading.Tasks.Task BackupContactsAsync(List<Contact> allContacts, Action<int> prepareContactBackup, Action<int, int> contactBackupProgressed, Action finalizeContactBackup)
        {
            // Collect contact items
            prepareContactBackup(allContacts.Count);
            // The preparation step returns false for a null or empty list, and then nothing is
            // written and finalizeContactBackup is never called. A non-empty list also creates or
            // opens the contactsBackup folder that CreateFileAsync below relies on.
            if (await this.PrepareContactsBackupAsync(allContacts))
            {
                // save to this file
                var file = await contactBackupFolder.CreateFileAsync(string.Format("{0}.vcf", DateTime.Now.ToString("ddd, MMM dd yyyy, HH-mm-ss tt")), CreationCollisionOption.ReplaceExisting);

                // Each contact's vCard is appended to the file as soon as it is built. Progress is
                // reported as the one-based count, for example 3 of 10 after the third contact.
                for (int index = 0; index < allContacts.Count; index++)
                {
                    string backupData = await this.BackupSingleContactAsync(allContacts[index]);
                    await FileIO.AppendTextAsync(file, backupData);

                    contactBackupProgressed(index + 1, allContacts.Count);

                    // The stop flag is checked after the current contact has been appended and
                    // reported.
                    if (stopProcess)
                        break;
                }

                // A cancelled backup deletes the partly written file, so a truncated vCard file
                // never shows up in ContactBackupFiles.
                if (stopProcess)
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }

                // Called whether the backup completed or was cancelled.
                finalizeContactBackup();
            }
        }

        /// <summary>
        /// Storage folder for contact backup is created, if it doesn't exist
        /// </summary>
        async System.Threading.Tasks.Task<bool> PrepareContactsBackupAsync(List<Contact> contactList)
        {
            // A null or empty list returns false and causes no storage access.
            if (contactList == null || contactList.Count.Equals(0))
                return false;

            // OpenIfExists reuses an existing folder and keeps older backups in it. This also sets
            // the field used by the listing and restore members.
            this.contactBackupFolder = await this.backupFolder.CreateFolderAsync(CONTACT_BACKUP_FOLDER_NAME, CreationCollisionOption.OpenIfExists);

            return true;
        }

        /// <summary>
        /// Build the vCard text for a single contact
        /// </summary>
        Task<string> BackupSingleContactAsync(Contact contact)
        {
            // Builds a vCard 3.0 text block on a worker thread. Fields are written in a fixed
            // order: names, dates, addresses, phones, emails, job info, websites, then related
            // names.
            return Task.Run<string>(() =>
                {
                    StringBuilder vCardBuilder = new StringBuilder();
                    vCardBuilder.AppendLine("BEGIN:VCARD");
                    vCardBuilder.AppendLine("VERSION:3.0");
                    // The N property takes last, first, middle, prefix and suffix, separated by
                    // semicolons. Empty parts stay as empty positions, so the field count is
                    // always five.
                    vCardBuilder.AppendFormat("N:{0};{1};{2};{3};{4}", contact.LastName, contact.FirstName, contact.MiddleName, contact.HonorificNamePrefix, contact.HonorificNameSuffix);
                    vCardBuilder.AppendLine();
                    // FN joins the four parts with single spaces and does not trim, so a contact
                    // without prefix or suffix gives "FN: First Last " with a leading and a
                    // trailing space.
                    vCardBuilder.AppendFormat("FN:{0} {1} {2} {3}", contact.HonorificNamePrefix, contact.FirstName, contact.LastName, contact.HonorificNameSuffix);
                    vCardBuilder.AppendLine();

                    #region write important dates
                    foreach (var item in contact.ImportantDates)
                    {
                        switch (item.Kind)
                        {
                            case ContactDateKind.Anniversary:
                                // Anniversaries use a grouped WP2 item with an X-ABLabel line and
                                // a hyphenated date. For example, month 7 and day 4 become -07-04
                                // after the year.
                                vCardBuilder.AppendFormat("WP2.X-ABDATE:{0}-{1:D2}-{2:D2}", item.Year, item.Month, item.Day);
                                vCardBuilder.AppendLine();
                                vCardBuilder.AppendLine("WP2.X-ABLabel:_$!<Anniversary>!$_"); break;
                            case ContactDateKind.Birthday:
                                // Birthdays use the compact form with no separators: the year
                                // followed by the two-digit month and day. Dates of kind Other are
                                // not written.
                                vCardBuilder.AppendFormat("BDAY;VALUE=DATE:{0}{1:D2}{2:D2}", item.Year, item.Month, item.Day);
                                vCardBuilder.AppendLine();
                                break;
                            case ContactDateKind.Other:
                                break;
                        }
                    }
                    #endregion

                    #region  write contact address data
                    // Only Home, Other and Work addresses are written, each with two leading empty
                    // address fields before the street. Other kinds are skipped.
                    foreach (var item in contact.Addresses)
                    {
                        switch (item.Kind)
                        {
                            case ContactAddressKind.Home:
                                vCardBuilder.AppendFormat("ADR;TYPE=HOME:;;{0};{1};{2};{3};{4}", item.StreetAddress, item.Locality, item.Region, item.PostalCode, item.Country);
                                vCardBuilder.AppendLine();
                                break;
                            case ContactAddressKind.Other:
                                vCardBuilder.AppendFormat("ADR:;;{0};{1};{2};{3};{4}", item.StreetAddress, item.Locality, item.Region, item.PostalCode, item.Country);
                                vCardBuilder.AppendLine();
                                break;
                            case ContactAddressKind.Work:
                                vCardBuilder.AppendFormat("ADR;TYPE=WORK:;;{0};{1};{2};{3};{4}", item.StreetAddress, item.Locality, item.Region, item.PostalCode, item.Country);
                                vCardBuilder.AppendLine();
                                break;
                        }
                    }
                    #endregion

                    #region write phone number
                    // This loop writes only Home and Mobile numbers. Work and Other numbers are
                    // handled below, based on their position.
                    foreach (var item in contact.Phones)
                    {
                        switch (item.Kind)
                        {
                            case ContactPhoneKind.Home:
                                vCardBuilder.AppendFormat("TEL;TYPE=HOME,VOICE:{0}", item.Number);
                                vCardBuilder.AppendLine();
                                break;
                            case ContactPhoneKind.Mobile:
                                vCardBuilder.AppendFormat("TEL;TYPE=CELL,VOICE:{0}", item.Number);
                                vCardBuilder.AppendLine();
                                break;
                        }
                    }

                    // Work numbers are walked from the last index down to 0. Indexes 0 and 1
                    // become TYPE=WORK lines, index 2 becomes a WP1 item labelled Company, and any
                    // beyond that are dropped. With four work numbers, index 3 is skipped and the
                    // output order is 2, 1, 0.
                    var workNumbers = contact.Phones.Where(contactPhone => contactPhone.Kind.Equals(ContactPhoneKind.Work));
                    if (workNumbers.Count() > 0)
                    {
                        for (int i = workNumbers.Count() - 1; i >= 0; i--)
                        {
                            switch (i)
                            {
                                case 0:
                                case 1:
                                    vCardBuilder.AppendFormat("TEL;TYPE=WORK,VOICE:{0}", workNumbers.ElementAt(i).Number);
                                    vCardBuilder.AppendLine();
                                    break;
                                case 2:
                                    vCardBuilder.AppendFormat("WP1.TEL:{0}", workNumbers.ElementAt(i).Number);
                                    vCardBuilder.AppendLine();
                                    vCardBuilder.AppendLine("WP1.X-ABLabel:Company");
                                    break;
                                default:
                                    break;
                            }
                        }
                    }

                    // Other-kind numbers are typed by their position. Index 0 is written as a
                    // pager, 1 as a home fax and 2 as a work fax, the walk again runs from the
                    // highest index down, and a fourth or later number is not written.
                    var otherNumbers = contact.Phones.Where(contactPhone => contactPhone.Kind.Equals(ContactPhoneKind.Other));
                    if (otherNumbers.Count() > 0)
                    {
                        for (int i = otherNumbers.Count() - 1; i >= 0; i--)
                        {
                            switch (i)
                            {
                                case 0:
                                    vCardBuilder.AppendFormat("TEL;TYPE=PAGER,VOICE:{0}", otherNumbers.ElementAt(i).Number);
                                    vCardBuilder.AppendLine();
                                    break;
                                case 1:
                                    vCardBuilder.AppendFormat("TEL;TYPE=HOME,FAX:{0}", otherNumbers.ElementAt(i).Number);
                                    vCardBuilder.AppendLine();
                                    break;
                                case 2:
                                    vCardBuilder.AppendFormat("TEL;TYPE=WORK,FAX:{0}", otherNumbers.ElementAt(i).Number);
                                    vCardBuilder.AppendLine();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    #endregion

                    #region write email details
                    // Email kinds map to HOME with PREF, plain INTERNET and WORK. Any other kind
                    // is left out.
                    foreach (var item in contact.Emails)
                    {
                        switch (item.Kind)
                        {
                            case ContactEmailKind.Personal:
                                vCardBuilder.AppendFormat("EMAIL;TYPE=HOME,PREF,INTERNET:{0}", item.Address);
                                vCardBuilder.AppendLine();
                                break;
                            case ContactEmailKind.Other:
                                vCardBuilder.AppendFormat("EMAIL;TYPE=INTERNET:{0}", item.Address);
                                vCardBuilder.AppendLine();
                                break;
                            case ContactEmailKind.Work:
                                vCardBuilder.AppendFormat("EMAIL;TYPE=WORK,INTERNET:{0}", item.Address);
                                vCardBuilder.AppendLine();
                                break;
                        }
                    }
                    #endregion

                    #region write company details
                    // Each job entry writes its own TITLE, ORG and office lines, so a contact with
                    // two jobs gets two of each.
                    foreach (var item in contact.JobInfo)
                    {
                        vCardBuilder.AppendFormat("TITLE:{0}", item.Title);
                        vCardBuilder.AppendLine();
                        vCardBuilder.AppendFormat("ORG:{0}", item.CompanyName);
                        vCardBuilder.AppendLine();
                        vCardBuilder.AppendFormat("X-MICROSOFT-OFFICELOC:{0}", item.Office);
                        vCardBuilder.AppendLine();
                    }
                    #endregion

                    #region write website details
                    foreach (var item in contact.Websites)
                    {
                        vCardBuilder.AppendFormat("URL:{0}", item.Uri.ToString());
                        vCardBuilder.AppendLine();
                    }
                    #endregion

                    #region write significant others details
                    // Every related name is written under a WP3 item with the same Spouse label,
                    // whatever its relationship kind.
                    foreach (var item in contact.SignificantOthers)
                    {
                        vCardBuilder.AppendFormat("WP3.X-ABRELATEDNAMES:{0}", item.Name);
                        vCardBuilder.AppendLine();
                        vCardBuilder.AppendLine("WP3.X-ABLabel:_$!<Spouse>!$_");
                    }
                    #endregion

                    // Each block ends with a line break, so appended vCards start on separate
                    // lines that RestoreContactsAsync can split on BEGIN and END.
                    vCardBuilder.AppendLine("END:VCARD");

                    return vCardBuilder.ToString();
                });
        }

        /// <summary>
        /// Carry out all tasks to perform a backup of SMS messages, and write the output to the phone's SD card
        /// in a subfolder called backup+restore/smsBackup
        /// </summary>
        public async System.Threading.Tasks.Task BackupAllSmsAsync(List<ChatMessage> allSms, Action<int> prepareSmsBackup, Action<int, int> smsBackupProgressed, Action finalizeSmsBackup)
        {
            // Collect SMS items
            prepareSmsBackup(allSms.Count);
            // Preparation creates or opens smsBackup. It returns false for an empty or null list,
            // and then no file or callback follows.
            if (await this.PrepareSmsBackupAsync(allSms))
            {
                // Messages are collected in memory and serialized at the end, unlike contacts,
                // which are appended one by one.
                List<Message> smsList = new List<Message>();

                for (int index = 0; index < allSms.Count; index++)
                {
                    Message backupData = await this.BackupSmsMessageAsync(allSms[index]);
                    smsList.Add(backupData);

                    smsBackupProgressed(index + 1, allSms.Count);

                    if (stopProcess)
                        break;
                }

                // If stopped, nothing is written and finalizeSmsBackup is not called, so a
                // cancelled SMS backup leaves no file behind.
                if (!stopProcess)
                {
                    // The finalize callback runs before the file is written, so it fires even if
                    // the write or the integrity step later fails.
                    finalizeSmsBackup();

                    // The file name format has no colons, so the time is valid in a file name. It
                    // has one-second resolution, and two backups in the same second replace each
                    // other through ReplaceExisting.
                    var xmlDocSerializer = new XmlSerializer(typeof(List<Message>));

                    // save to this file
                    var xmlFile = await smsBackupFolder.CreateFileAsync(string.Format("{0}.msg", DateTime.Now.ToString("ddd, MMM dd yyyy, HH-mm-ss tt")), CreationCollisionOption.ReplaceExisting);
                    var xmlFileStream = await xmlFile.OpenStreamForWriteAsync();

                    var writer = new StreamWriter(xmlFileStream);

                    // CheckCharacters is off so message text with characters that are not allowed
                    // in XML can still be written. The reader in restore uses the same setting so
                    // it can read such text back.
                    var xmlWriter = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings() { Async = true, CheckCharacters = false });
                    xmlDocSerializer.Serialize(xmlWriter, smsList);

                    // The XML writer is flushed and disposed before the StreamWriter is flushed
                    // and closed. The file must be complete on disk before its hash is computed
                    // below.
                    await xmlWriter.FlushAsync();
                    xmlWriter.Dispose();

                    await writer.FlushAsync();
                    writer.Close();

                    // Writes the matching ".hsh" file from the saved content. If that fails, the
                    // stop flag is set as the only sign of failure, which HasBeenInterrupted then
                    // reports.
                    if (!await this.WriteIntegrityInfoAsync(xmlFile, smsBackupFolder))
                        this.StopProcess();
                }
            }
        }

        /// <summary>
        /// Storage folder for SMS backup is created, if it doesn't exist
        /// </summary>
        async System.Threading.Tasks.Task<bool> PrepareSmsBackupAsync(List<ChatMessage> smsList)
        {
            // A null or empty list returns false before any folder access.
            if (smsList == null || smsList.Count.Equals(0))
                return false;

            this.smsBackupFolder = await this.backupFolder.CreateFolderAsync(SMS_BACKUP_FOLDER_NAME, CreationCollisionOption.OpenIfExists);

            return true;
        }

        /// <summary>
        /// Build the backup data for a single SMS message
        /// </summary>
        Task<Message> BackupSmsMessageAsync(ChatMessage smsMessage)
        {
            // Copies direction, read state, recipients, body and sender. The local time is stored
            // as a Windows file time so FromFileTime can rebuild it on restore.
            return Task.Run<Message>(() =>
                {
                    Message message = new Message()
                    {
                        IsIncoming = smsMessage.IsIncoming,
                        IsRead = smsMessage.IsRead,
                        Recepients = smsMessage.Recipients.ToList(),
                        LocalTimestamp = smsMessage.LocalTimestamp.ToFileTime(),
                        Body = smsMessage.Body,
                        Sender = smsMessage.From
                    };

                    return message;
                });
        }

        /// <summary>
        /// Carry out all tasks to perform a backup of MMS messages, and write the output to the phone's SD card
        /// in a subfolder called backup+restore/mmsBackup
        /// </summary>
        public async System.Threading.Tasks.Task BackupAllMmsAsync(List<ChatMessage> allMms, Action<int> prepareMmsBackup, Action<int, int> mmsBackupProgressed, Action finalizeMmsBackup)
        {
            // Collect MMS items
            prepareMmsBackup(allMms.Count);
            // Same flow as the SMS backup: prepare the mmsBackup folder, collect messages, then
            // serialize and write the hash file unless stopped.
            if (await this.PrepareMmsBackupAsync(allMms))
            {
                List<Message> mmsList = new List<Message>();

                for (int index = 0; index < allMms.Count; index++)
                {
                    Message backupData = await this.BackupMmsMessageAsync(allMms[index]);
                    mmsList.Add(backupData);

                    mmsBackupProgressed(index + 1, allMms.Count);

                    if (stopProcess)
                        break;
                }

                // A stop leaves no MMS file and skips finalizeMmsBackup.
                if (!stopProcess)
                {
                    finalizeMmsBackup();

                    var xmlDocSerializer = new XmlSerializer(typeof(List<Message>));

                    // save to this file
                    var xmlFile = await mmsBackupFolder.CreateFileAsync(string.Format("{0}.msg", DateTime.Now.ToString("ddd, MMM dd yyyy, HH-mm-ss tt")), CreationCollisionOption.ReplaceExisting);
                    var xmlFileStream = await xmlFile.OpenStreamForWriteAsync();

                    var writer = new StreamWriter(xmlFileStream);

                    var xmlWriter = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings() { Async = true, CheckCharacters = false });
                    xmlDocSerializer.Serialize(xmlWriter, mmsList);

                    await xmlWriter.FlushAsync();
                    xmlWriter.Dispose();

                    await writer.FlushAsync();
                    writer.Close();

                    if (!await this.WriteIntegrityInfoAsync(xmlFile, mmsBackupFolder))
                        this.StopProcess();
                }
            }
        }

        /// <summary>
        /// Storage folder for MMS backup is created, if it doesn't exist
        /// </summary>
        async System.Threading.Tasks.Task<bool> PrepareMmsBackupAsync(List<ChatMessage> mmsList)
        {
            if (mmsList == null || mmsList.Count.Equals(0))
                return false;

            this.mmsBackupFolder = await this.backupFolder.CreateFolderAsync(MMS_BACKUP_FOLDER_NAME, CreationCollisionOption.OpenIfExists);

            return true;
        }

        /// <summary>
        /// Build the backup data, including attachments, for a single MMS message
        /// </summary>
        async Task<Message> BackupMmsMessageAsync(ChatMessage mmsMessage)
        {
            // For MMS the message Subject goes into Body, and the attachments added below carry
            // the content.
            Message message = new Message()
            {
                IsIncoming = mmsMessage.IsIncoming,
                IsRead = mmsMessage.IsRead,
                Recepients = mmsMessage.Recipients.ToList(),
                LocalTimestamp = mmsMessage.LocalTimestamp.ToFileTime(),
                Body = mmsMessage.Subject,
                Sender = mmsMessage.From
            };

            // Every attachment stream is read fully into memory and stored as Base64, so large
            // attachments grow the serialized file by about a third.
            foreach (var item in mmsMessage.Attachments)
            {
                // An attachment whose stream comes back null is skipped, and the message keeps its
                // other attachments.
                Windows.Storage.Streams.IRandomAccessStreamWithContentType stream = await item.DataStreamReference.OpenReadAsync();       

                if (stream != null)
                {
                    List<byte> tempBytes = new List<byte>();
                    // The stream's reported Size counts down as chunks arrive. Each read asks for
                    // up to 128 KiB and may return less because of Partial. A 300 KiB attachment,
                    // for example, reads as 128, 128 and 44 KiB.
                    ulong size = stream.Size;
                    while (size > 0)
                    {
                        Windows.Storage.Streams.IBuffer buffer = await stream.ReadAsync(new Windows.Storage.Streams.Buffer(128 * 1024), 128 * 1024, InputStreamOptions.Partial);
                        size -= buffer.Length;
                        tempBytes.AddRange(buffer.ToArray());
                    }

                    stream.Dispose();

                    // The MIME type is saved with the data, and restore uses it to pick the
                    // temporary file name.
                    message.Attachments.Add(new MessageAttachment(item.MimeType, Convert.ToBase64String(tempBytes.ToArray())));
                }
            }

            return message;
        }      

        /// <summary>
        /// Kickoff restore process for selected contacts. Check for the backup file otherwise can't proceed.
        /// </summary>
        public async System.Threading.Tasks.Task RestoreContactsAsync(string selectedBackupFile, Action prepareContactRestore, Action<int> contactRestoreStarted, Action<int, int> contactRestoreProgressed)
        {
            // Called before the backup file is looked up, so it runs even when the file is missing
            // and the method returns early.
            prepareContactRestore();

            // The selected name is matched with ".vcf" added, the same form ContactBackupFiles
            // returns. If nothing matches, the method returns without calling any other callback.
            var requiredVCardFile = (from vCardFile in (await contactBackupFolder.GetFilesAsync()) where vCardFile.Name.Equals(string.Format("{0}.vcf", selectedBackupFile)) select vCardFile);
            if (requiredVCardFile.Count().Equals(0))
                return;

            // The whole file is read as lines. They are consumed from the front, one line each
            // pass.
            List<string> fileContent = new List<string>(await FileIO.ReadLinesAsync(requiredVCardFile.ElementAt(0)));

            List<IStorageFile> listOfTempContactFiles = new List<IStorageFile>();
            List<string> lines = new List<string>();

            IStorageFile contactFile = null;
            int count = 0;
            // The markers must fill a whole line exactly to split cards, matching what
            // BackupSingleContactAsync writes.
            string startStr = "BEGIN:VCARD";

            string endStr = "END:VCARD";

            //Break data into individual vCards
            while (fileContent.Count != 0)
            {
                // Cancelling during splitting stops the split. The import loop below then also
                // exits at once, because the flag is still set.
                if (this.stopProcess)
                {
                    break;
                }
                else if (fileContent[0].Equals(startStr))
                {
                    // Each card goes to its own temp file in local app storage, named by a running
                    // number such as contact1.vcf and contact2.vcf. ReplaceExisting overwrites
                    // leftovers from earlier restores.
                    count++;
                    contactFile = await ApplicationData.Current.LocalFolder.CreateFileAsync(string.Format("contact{0}.vcf", count), CreationCollisionOption.ReplaceExisting);
                    lines = new List<string>();
                    lines.Add(fileContent[0]);
                }
                else if (fileContent[0].Equals(endStr))
                {
                    // Only a card that reaches its END line is saved and queued for import. A card
                    // cut off at the end of the file is never written.
                    lines.Add(fileContent[0]);
                    await FileIO.WriteLinesAsync(contactFile, lines);
                    listOfTempContactFiles.Add(contactFile);

                    lines.Clear();
                    lines = null;
                    contactFile = null;
                }
                else
                {
                    lines.Add(fileContent[0]);
                }
                // Removing index 0 each pass means the loop ends once every line has been
                // consumed.
                fileContent.RemoveAt(0);
            }

            // Reports how many complete cards were split out, which is the total used in the
            // progress reports.
            contactRestoreStarted(listOfTempContactFiles.Count);

            for (int index = 0; index < listOfTempContactFiles.Count; index++)
            {
                if (this.stopProcess)
                {
                    break;
                }
                // Each card is imported through the system provisioning API from its own stream.
                // The stream is disposed before the temp file is deleted.
                using (IRandomAccessStreamWithContentType vCardStream = await listOfTempContactFiles[index].OpenReadAsync())
                    await Windows.Phone.PersonalInformation.Provisioning.ContactPartnerProvisioningManager.ImportVcardToSystemAsync(vCardStream);
                // A temp file is deleted right after its import, so stopping partway leaves only
                // the files not yet imported.
                await listOfTempContactFiles[index].DeleteAsync(StorageDeleteOption.PermanentDelete);

                contactRestoreProgressed(index + 1, listOfTempContactFiles.Count);
            }
        }

        /// <summary>
        /// Kickoff restore process for selected SMS. Check for the backup file otherwise can't proceed.
        /// </summary>
        public async System.Threading.Tasks.Task RestoreSmsMessagesAsync(string selectedBackupFile, Action prepareSmsRestore, Action<int> smsRestoreStarted, Action<int, int> smsRestoreProgressed, Action<bool> smsRestoreIntegrityCheck)
        {
            prepareSmsRestore();

            // Looks up "<name>.msg" in the SMS folder. If it is missing the method returns
            // quietly, having called only prepareSmsRestore.
            var requiredSmsFile = (from smsFile in (await smsBackupFolder.GetFilesAsync()) where smsFile.Name.Equals(string.Format("{0}.msg", selectedBackupFile)) select smsFile);
            if (requiredSmsFile.Count().Equals(0))
                return;

            var xmlDocSerializer = new XmlSerializer(typeof(List<Message>));

            var currentFile = requiredSmsFile.ElementAt(0);
            // CloseInput on the reader settings closes this stream when the reader is closed
            // below.
            var currentXmlStream = await currentFile.OpenStreamForReadAsync();

            var readerSettings = new System.Xml.XmlReaderSettings()
            {
                Async = true,
                CheckCharacters = false,
                CloseInput = true
            };

            // With no resolver, external resources such as DTDs are not fetched while the file is
            // read.
            readerSettings.XmlResolver = null;

            var reader = System.Xml.XmlReader.Create(currentXmlStream, readerSettings);

            // A result that is not a List<Message> becomes an empty list. Invalid XML throws out
            // of Deserialize instead.
            List<Message> smsList = xmlDocSerializer.Deserialize(reader) as List<Message> ?? new List<Message>();

            reader.Close();
            reader.Dispose();

            // The hash is computed and checked after deserializing, and no message is imported
            // unless the stored hash matches.
            bool backupIntegrityStatus = await this.VerifyIntegrityInfoAsync(currentFile, smsBackupFolder);

            // A match calls only the started and progress callbacks. A mismatch calls only the
            // integrity callback, always with false.
            if (backupIntegrityStatus)
            {
                smsRestoreStarted(smsList.Count);

                for (int count = 0; count < smsList.Count; count++)
                {
                    if (this.stopProcess)
                    {
                        break;
                    }

                    // Incoming messages are imported with their sender and no recipients. Outgoing
                    // ones are imported with an empty sender and the saved recipient list.
                    if (smsList[count].IsIncoming)
                        await MessagePartnerProvisioningManager.ImportSmsToSystemAsync(smsList[count].IsIncoming, smsList[count].IsRead, smsList[count].Body, smsList[count].Sender, null, DateTimeOffset.FromFileTime(smsList[count].LocalTimestamp));
                    else
                        await MessagePartnerProvisioningManager.ImportSmsToSystemAsync(smsList[count].IsIncoming, smsList[count].IsRead, smsList[count].Body, string.Empty, smsList[count].Recepients, DateTimeOffset.FromFileTime(smsList[count].LocalTimestamp));

                    // Progress is one-based, like the backup loops, so the last report equals the
                    // total.
                    smsRestoreProgressed(count + 1, smsList.Count);
                }
            }
            else
            {
                smsRestoreIntegrityCheck(backupIntegrityStatus);
            }
        }

        /// <summary>
        /// Kickoff restore process for selected MMS. Check for the backup file otherwise can't proceed.
        /// </summary>
        public async System.Threading.Tasks.Task RestoreMmsMessagesAsync(string selectedBackupFile, Action prepareMmsRestore, Action<int> mmsRestoreStarted, Action<int, int> mmsRestoreProgressed, Action<bool> mmsRestoreIntegrityCheck)
        {
            prepareMmsRestore();

            // Same lookup and early return as the SMS restore, using the MMS folder.
            var requiredMmsFile = (from mmsFile in (await mmsBackupFolder.GetFilesAsync()) where mmsFile.Name.Equals(string.Format("{0}.msg", selectedBackupFile)) select mmsFile);
            if (requiredMmsFile.Count().Equals(0))
                return;

            var xmlDocSerializer = new XmlSerializer(typeof(List<Message>));

            var currentFile = requiredMmsFile.ElementAt(0);
            var currentXmlStream = await currentFile.OpenStreamForReadAsync();

            var readerSettings = new System.Xml.XmlReaderSettings()
            {
                Async = true,
                CheckCharacters = false,
                CloseInput = true
            };

            readerSettings.XmlResolver = null;

            var reader = System.Xml.XmlReader.Create(currentXmlStream, readerSettings);

            // Deserialized the same way as SMS, with the same settings and the same empty-list
            // fallback.
            List<Message> mmsList = xmlDocSerializer.Deserialize(reader) as List<Message> ?? new List<Message>();

            reader.Close();
            reader.Dispose();

            // The integrity check gates the whole import: on a mismatch no MMS is imported.
            bool backupIntegrityStatus = await this.VerifyIntegrityInfoAsync(currentFile, mmsBackupFolder);

            if (backupIntegrityStatus)
            {
                mmsRestoreStarted(mmsList.Count);

                // The count is taken once, and the progress total below reads the same list size.
                int count = mmsList.Count;
                for (int j = 0; j < count; j++)
                {
                    if (this.stopProcess)
                    {
                        break;
                    }

                    // Builds one dictionary per attachment in the form the MMS import call
                    // receives, with FileName, MimeType, Content, ContentId and ContentLocation
                    // keys.
                    List<Dictionary<string, Object>> mmsItems = new List<Dictionary<string, Object>>();

                    var mms = mmsList[j];
                    for (int attachmentIndex = 0; attachmentIndex < mmsList[j].Attachments.Count; attachmentIndex++)
                    {
                        MessageAttachment attachment = mms.Attachments[attachmentIndex];
                        byte[] attachmentContentBytes = Convert.FromBase64String(attachment.AttachmentDataBase64String);

                        // Only attachments whose MIME type is a key in the app's MimeTypes map are
                        // written and passed on. Others are dropped from the restored message.
                        if ((App.Current as App).MimeTypes.ContainsKey(attachment.AttachmentContentType))
                        {
                            // The name is "fileName", then the attachment index, then the mapped
                            // value. With a map entry of ".png", the first attachment becomes
                            // fileName0.png. The same names come back for every message and are
                            // overwritten each time.
                            string fileName = string.Format("fileName{1}{0}", (App.Current as App).MimeTypes[attachment.AttachmentContentType], attachmentIndex);
                            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
                            await FileIO.WriteBufferAsync(file, attachmentContentBytes.AsBuffer());

                            Dictionary<string, Object> dictionary = new Dictionary<string, Object>();
                            dictionary.Add("FileName", fileName);

                            dictionary.Add("MimeType", attachment.AttachmentContentType);

                            // Content is an absolute file URI to the temp file in local app
                            // storage. ContentId wraps the name in angle brackets, for example
                            // <fileName0.png>.
                            dictionary.Add("Content", new Uri(file.Path, UriKind.Absolute));
                            dictionary.Add("ContentId", string.Format("<{0}>", fileName));
                            dictionary.Add("ContentLocation", fileName);
                            mmsItems.Add(dictionary);
                        }
                    }

                    // Unlike the SMS restore, the saved sender is passed for both directions, and
                    // recipients are added only for outgoing messages.
                    if (mmsList[j].IsIncoming)
                        await MessagePartnerProvisioningManager.ImportMmsToSystemAsync(mmsList[j].IsIncoming, mmsList[j].IsRead, mmsList[j].Body, mmsList[j].Sender, null, DateTimeOffset.FromFileTime(mmsList[j].LocalTimestamp), mmsItems);
                    else
                        await MessagePartnerProvisioningManager.ImportMmsToSystemAsync(mmsList[j].IsIncoming, mmsList[j].IsRead, mmsList[j].Body, mmsList[j].Sender, mmsList[j].Recepients, DateTimeOffset.FromFileTime(mmsList[j].LocalTimestamp), mmsItems);

                    mmsRestoreProgressed(j + 1, mmsList.Count);
                }
            }
            else
            {
                mmsRestoreIntegrityCheck(backupIntegrityStatus);
            }
        }

        /// <summary>
        /// Recomputes the encrypted hash of the data file and compares it, as exact text, with the
        /// contents of the same-named ".hsh" file in the given folder.
        /// </summary>
        async System.Threading.Tasks.Task<bool> VerifyIntegrityInfoAsync(IStorageFile xmlFile, IStorageFolder backupFolder)
        {
            string strEncHashXmlContent = await GetEncryptedHashAsync(xmlFile);
            try
            {
                // OpenIfExists creates an empty ".hsh" when none exists, so the comparison is then
                // against an empty string.
                IStorageFile integrityInfoFile = await backupFolder.CreateFileAsync(string.Format("{0}.hsh", Path.GetFileNameWithoutExtension(xmlFile.Name)), CreationCollisionOption.OpenIfExists);

                using (Stream stream = await integrityInfoFile.OpenStreamForReadAsync())
                {
                    StreamReader streamReader = new StreamReader(stream);
                    string content = await streamReader.ReadToEndAsync();
                    streamReader.Close();
                    streamReader.Dispose();
                    // The comparison is an exact, case-sensitive string match of the two Base64
                    // texts.
                    if (content == strEncHashXmlContent)
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception exc)
            {
                // Any exception while opening or reading the hash file counts as a failed check.
                return false;
            }

        }

        /// <summary>
        /// Computes the encrypted hash of the finished data file and stores it in "&lt;same base
        /// name&gt;.hsh" in the folder. It returns false when any step throws.
        /// </summary>
        async System.Threading.Tasks.Task<bool> WriteIntegrityInfoAsync(IStorageFile xmlFile, IStorageFolder backupFolder)
        {
            string strEncHashXmlContent = await GetEncryptedHashAsync(xmlFile);
            try
            {
                // ReplaceExisting ensures an older hash file of the same name never stays beside a
                // new backup.
                IStorageFile integrityInfoFile = await backupFolder.CreateFileAsync(string.Format("{0}.hsh", Path.GetFileNameWithoutExtension(xmlFile.Name)), CreationCollisionOption.ReplaceExisting);

                using (Stream stream = await integrityInfoFile.OpenStreamForWriteAsync())
                {
                    // The text is written with no trailing newline, so the file's content equals
                    // the hash string exactly, which VerifyIntegrityInfoAsync relies on.
                    StreamWriter streamWriter = new StreamWriter(stream);
                    await streamWriter.WriteAsync(strEncHashXmlContent);
                    await streamWriter.FlushAsync();
                    streamWriter.Close();
                    streamWriter.Dispose();
                    return true;
                }
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file as text, re-encodes it as UTF-8 and hashes it with SHA-256. It
        /// Base64-encodes the 32-byte hash into 44 characters, encrypts that with AES using
        /// App.AppKey and App.AppIV, and returns the result as Base64.
        /// </summary>
        async System.Threading.Tasks.Task<string> GetEncryptedHashAsync(IStorageFile xmlFile)
        {
            string strEncHashXmlContent = string.Empty;
            try
            {
                using (Stream stream = await xmlFile.OpenStreamForReadAsync())
                {
                    StreamReader streamReader = new StreamReader(stream);
                    SHA256Managed sha256 = new SHA256Managed();
                    // Hashing the decoded text rather than the raw bytes means any byte-order mark
                    // or invalid byte sequence is normalized away before the digest.
                    var input = CryptographicBuffer.ConvertStringToBinary(await streamReader.ReadToEndAsync(), BinaryStringEncoding.Utf8).ToArray();
                    streamReader.Close();
                    streamReader.Dispose();
                    streamReader = null;

                    var hash = sha256.ComputeHash(input);

                    // Writing and verifying both use this same key and IV, so one input always
                    // gives the same output, which the exact comparison in verification depends
                    // on.
                    byte[] key = App.AppKey.ToByteArray();
                    byte[] iv = App.AppIV.ToByteArray();

                    var hashText = Convert.ToBase64String(hash);
                    // With AesManaged defaults of CBC and PKCS7 padding, the 44-character hash
                    // text pads to 48 bytes, which encodes to 64 Base64 characters.
                    var bytes = EncryptStringToBytes_Aes(hashText, key, iv);
                    strEncHashXmlContent = CryptographicBuffer.EncodeToBase64String(bytes.AsBuffer());
                }
            }
            catch (Exception exc)
            {
                // Any failure gives an empty string. Callers use that string like any other hash,
                // for writing or for comparison.
                return string.Empty;
            }

            return strEncHashXmlContent;
        }

        /// <summary>
        /// Encrypts a UTF-8 string with the given key and IV and returns the ciphertext bytes. An
        /// empty or null plaintext, key or IV throws ArgumentNullException.
        /// </summary>
        private byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            byte[] encrypted;
            using (AesManaged aesAlg = new AesManaged())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // The key and IV are given again to CreateEncryptor explicitly, with the same
                // values just assigned to the algorithm.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer closes the CryptoStream, which writes the final
                        // padded block. That is why ToArray is read after this block ends.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // MemoryStream.ToArray still returns the bytes after the stream has been
                        // closed by the inner dispose.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            return encrypted;
        }

        /// <summary>
        /// Reverses EncryptStringToBytes_Aes. It decrypts with the same key and IV and reads the
        /// plaintext back as text. Empty or null inputs throw ArgumentNullException.
        /// </summary>
        private string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            string plaintext = null;

            using (AesManaged aesAlg = new AesManaged())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Reading to the end pulls every block through the decryptor and
                            // removes the padding. A wrong key or corrupt data makes this throw
                            // rather than return partial text.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
    }
}
