/*
 * Checks what the main page and the live tile show as the device folder changes between starts,
 * and how a picked backup folder is shown and forgotten. Each Start is a fresh app run, so files
 * made or deleted between starts show up on the next one.
 */
using System.IO;
using Xunit;

namespace OEMSDBackupRestore.Tests
{
    public class MainPageTests
    {
        [Fact]
        public void MainPageShowsWhatTheCardAndThePhoneHold()
        {
            var phone = new Phone().Agreed();

            string screen = phone.Start();
            Assert.Contains("txtblkNoSdCardFound: no SD card found", screen);
            Assert.DoesNotContain("btnBackup", screen);
            Assert.EndsWith("tile: no SD card found\n", screen);

            // A folder named D makes the card present, and that start also creates
            // D/backup+restore.
            Directory.CreateDirectory(phone["D"]);
            screen = phone.Start();
            Assert.DoesNotContain("txtblkNoSdCardFound", screen);
            // Backup stays disabled while the phone holds no contacts or messages, and restore
            // stays disabled while the card holds no backup.
            Assert.Contains("btnBackup: [backup] (disabled)", screen);
            Assert.Contains("btnRestore: [restore] (disabled)\ntxtblkRestoreInfo: no restoration point found", screen);
            Assert.True(Directory.Exists(phone["D/backup+restore"]));
            Assert.EndsWith("tile: backup contacts and messages to SD card\n", screen);

            Assert.Contains("btnBackup: [backup]\n", phone.WithContacts().Start());
            File.Delete(phone["contacts.vcf"]);
            Assert.Contains("btnBackup: [backup]\n", phone.WithMessages().Start());

            Directory.CreateDirectory(phone["D/backup+restore/contactsBackup"]);
            // Even an empty file in contactsBackup counts as a restoration point.
            File.WriteAllText(phone["D/backup+restore/contactsBackup/old.vcf"], "");
            Assert.Contains("btnRestore: [restore]\ntxtblkRestoreInfo: restoration points are available", phone.Start());
        }

        [Fact]
        public void PickedBackupFolderIsKeptUntilItIsGone()
        {
            var phone = new Phone().Agreed();
            Directory.CreateDirectory(phone["D/Backups"]);
            Directory.CreateDirectory(phone["C/Data/Users/Public/Docs"]);

            string screen = phone.Start("menu pick backup folder", "pick D:\\Backups");
            Assert.Contains("folder picker: pick PATH, or pick to cancel", screen);
            Assert.Contains("txtblkBackupLocation: Current Backup Location: SD Card\\Backups", screen);
            // A pick with no path cancels and keeps SD Card\Backups.
            Assert.Contains("Current Backup Location: SD Card\\Backups", phone.Start("menu pick backup folder", "pick"));
            Assert.Contains("Current Backup Location: Phone\\Docs", phone.Start("menu pick backup folder", "pick C:\\Data\\Users\\Public\\Docs"));

            Directory.Delete(phone["C/Data/Users/Public/Docs"], true);
            // Once the picked folder is deleted, the next start shows None.
            Assert.Contains("Current Backup Location: None", phone.Start());
        }
    }
}
