/*
 * Drives the backup page through Phone, which runs the app on scripted commands and returns the
 * printed screen, then reads the files the backup left under backup+restore. A folder named D
 * stands for the SD card, so each test creates it first. Each Start is a separate app run that
 * sees only what earlier runs left on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace OEMSDBackupRestore.Tests
{
    public class BackupTests
    {
        [Fact]
        public void BackupWritesContactsSmsAndMmsWithTheirHashes()
        {
            var phone = new Phone().Agreed().WithContacts().WithMessages();
            Directory.CreateDirectory(phone["D"]);

            // The first tap opens the Backup page from the main page, and the second taps that
            // page's own btnBackup to run the backup.
            string screen = phone.Start("tap btnBackup", "tap btnBackup");
            Assert.Contains("chkbxContacts: [x] contacts\nchkbxSms: [x] sms\nchkbxMms: [x] mms", screen);
            Assert.Contains("display: kept on\ndisplay: released\n== Backup", screen);
            Assert.Contains("txtblkBackupContent: backup complete . . .", screen);

            string vcf = File.ReadAllText(phone["D/backup+restore/contactsBackup/" + Assert.Single(phone.Files("D/backup+restore/contactsBackup"))]);
            // Splitting on the marker gives one piece more than it occurs, so three cards give
            // four pieces.
            Assert.Equal(3, vcf.Split("BEGIN:VCARD").Length - 1);
            Assert.Contains("N:Smith;John;;;", vcf);
            // The source has TYPE=CELL and a HOME email, so these lines check the types the backup
            // rewrites to, not copies of the input.
            Assert.Contains("TEL;TYPE=CELL,VOICE:+15550101", vcf);
            Assert.Contains("EMAIL;TYPE=HOME,PREF,INTERNET:john@example.com", vcf);
            Assert.Contains("ADR;TYPE=HOME:;;1 Main St;Springfield;IL;62701;USA", vcf);
            Assert.Contains("TEL;TYPE=WORK,VOICE:+15550201", vcf);

            string[] sms = phone.Files("D/backup+restore/smsBackup");
            // Files sorts by name, so the .hsh file of a pair comes before its .msg, and the next
            // line checks that both share one base name.
            Assert.Equal(new[] { ".hsh", ".msg" }, sms.Select(Path.GetExtension));
            Assert.Equal(Path.GetFileNameWithoutExtension(sms[0]), Path.GetFileNameWithoutExtension(sms[1]));
            string smsXml = File.ReadAllText(phone["D/backup+restore/smsBackup/" + sms[1]]);
            Assert.Contains("<Body>Hi back</Body>", smsXml);
            // Our cat is only the subject of the message with the attachment, so it belongs in the
            // MMS backup, not the SMS one.
            Assert.DoesNotContain("Our cat", smsXml);
            string mmsXml = File.ReadAllText(phone["D/backup+restore/mmsBackup/" + phone.Files("D/backup+restore/mmsBackup")[1]]);
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(phone["cat.png"])), mmsXml);
        }

        [Fact]
        public void UncheckedKindIsLeftOutAndAPickedFolderHoldsTheBackup()
        {
            var phone = new Phone().Agreed().WithContacts().WithMessages();
            Directory.CreateDirectory(phone["D/Backups"]);

            phone.Start("menu pick backup folder", "pick D:\\Backups", "tap btnBackup", "uncheck chkbxSms", "tap btnBackup");

            Assert.Single(phone.Files("D/Backups/backup+restore/contactsBackup"));
            Assert.Equal(2, phone.Files("D/Backups/backup+restore/mmsBackup").Length);
            Assert.Empty(phone.Files("D/Backups/backup+restore/smsBackup"));
            Assert.Empty(phone.Files("D/backup+restore/contactsBackup"));
        }

        [Fact]
        public void BackupPageSaysWhenThePhoneHasNothingToBackUp()
        {
            var phone = new Phone().Agreed().WithContacts();
            Directory.CreateDirectory(phone["D"]);

            // The Action runs when the shell asks for the tap, after the main page was drawn with
            // contacts present, so the Backup page then finds none.
            string screen = phone.Start(() => File.Delete(phone["contacts.vcf"]), "tap btnBackup");

            Assert.Contains("== Backup\ntxtblkNoBackupItemsFound: no items to back up found . . .\n", screen);
        }

        [Fact]
        public void StopInterruptsTheBackupAndLeavesNoContactsFile()
        {
            var phone = new Phone().Agreed();
            Directory.CreateDirectory(phone["D"]);
            var contacts = new StringBuilder();
            // Three thousand contacts give the backup enough work that btnStop still finds it
            // running.
            for (int i = 0; i < 3000; i++)
                contacts.Append($"BEGIN:VCARD\nVERSION:3.0\nN:Last{i};First;;;\nTEL;TYPE=CELL:+1555{i:D4}\nEND:VCARD\n");
            File.WriteAllText(phone["contacts.vcf"], contacts.ToString());

            string screen = phone.Start("tap btnBackup", "tap btnBackup &", "tap btnStop");

            Assert.Contains("txtblkBackupContent: backup interrupted . . .", screen);
            Assert.Empty(phone.Files("D/backup+restore/contactsBackup"));
        }
    }
}
