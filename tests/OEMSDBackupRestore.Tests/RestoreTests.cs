/*
 * Backs the phone up, empties its contacts and messages, then drives the Restore page and checks
 * what contacts.vcf and messages.xml hold afterwards. Other tests select an older backup by name,
 * or change a backup so its hash no longer matches.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace OEMSDBackupRestore.Tests
{
    public class RestoreTests
    {
        /// <summary>Backs the phone up, then empties its contacts and messages.</summary>
        static Phone BackedUpAndEmptied()
        {
            var phone = new Phone().Agreed().WithContacts().WithMessages();
            Directory.CreateDirectory(phone["D"]);
            phone.Start("tap btnBackup", "tap btnBackup");
            // Emptying after the backup leaves the backup files as the only place the restored
            // data can come from.
            File.WriteAllText(phone["contacts.vcf"], "");
            File.WriteAllText(phone["messages.xml"], "<messages/>");
            return phone;
        }

        [Fact]
        public void RestoreBringsBackThePeopleAndTheMessages()
        {
            var phone = BackedUpAndEmptied();

            // The Restore page opens with every kind unchecked, so each is checked before the
            // second tap runs the restore.
            string screen = phone.Start("tap btnRestore", "check chkbxContacts", "check chkbxSms", "check chkbxMms", "tap btnRestore");
            Assert.Contains("txtblkRestoreInfo: restoration points are available", screen);
            Assert.Contains("chkbxContacts: [ ] contacts\nlstpkContactBackupFile: ", screen);
            // Before its box is checked, the contacts picker is printed as disabled.
            Assert.Contains(" (1) (disabled)\nchkbxSms: [ ] sms", screen);
            Assert.Contains("display: kept on\ndisplay: released\n== Restore", screen);

            string contacts = File.ReadAllText(phone["contacts.vcf"]);
            foreach (string line in new[] { "N:Smith;John;;;", "N:Doe;Jane;;;", "N:Brown;Bob;;;", "+15550101", "jane@example.com", ";;1 Main St;Springfield;IL;62701;USA" })
                Assert.Contains(line, contacts);
            string messages = File.ReadAllText(phone["messages.xml"]);
            foreach (string part in new[] { "<body>Hello</body>", "<to>+15550100</to>", "<body>Hi back</body>", "<body>Lunch?</body>", "<subject>Our cat</subject>" })
                Assert.Contains(part, messages);
            // The restored attachment is written to the device folder as fileName0.png with the
            // bytes of cat.png, and the restored message points to it.
            Assert.Equal(File.ReadAllBytes(phone["cat.png"]), File.ReadAllBytes(phone["fileName0.png"]));
            Assert.Contains(@"<attachment type=""image/png"" file=""fileName0.png"" />", messages);
        }

        [Fact]
        public void RestoreTakesTheBackupSelectedInThePicker()
        {
            var phone = BackedUpAndEmptied();
            foreach (string file in phone.Files("D/backup+restore/smsBackup"))
                File.Move(phone["D/backup+restore/smsBackup/" + file], phone["D/backup+restore/smsBackup/Older" + Path.GetExtension(file)]);
            File.WriteAllText(phone["messages.xml"], @"<messages><message incoming=""true"" read=""true"" from=""+1"" time=""2026-12-04T10:00:00Z""><body>Newer</body></message></messages>");
            // This second backup holds only the Newer message, so finding Hello afterwards shows
            // that the Older one was restored.
            phone.Start("tap btnBackup", "tap btnBackup");
            File.WriteAllText(phone["messages.xml"], "<messages/>");

            phone.Start("tap btnRestore", "check chkbxSms", "select lstpkSmsBackupFile Older", "tap btnRestore");

            string messages = File.ReadAllText(phone["messages.xml"]);
            Assert.Contains("<body>Hello</body>", messages);
            Assert.DoesNotContain("Newer", messages);
        }

        [Fact]
        public void ChangedBackupFailsItsIntegrityCheckAndRestoresNothing()
        {
            var phone = BackedUpAndEmptied();
            foreach (string kind in new[] { "sms", "mms" })
            {
                string msg = phone[$"D/backup+restore/{kind}Backup/" + phone.Files($"D/backup+restore/{kind}Backup").Single(f => f.EndsWith(".msg"))];
                // Only the .msg files change; their .hsh files still hold the values written at
                // backup time.
                File.WriteAllText(msg, File.ReadAllText(msg).Replace("<Body>H", "<Body>J").Replace("<Body>Our", "<Body>Out"));
            }

            string screen = phone.Start("tap btnRestore", "check chkbxSms", "check chkbxMms", "tap btnRestore");

            Assert.Contains("message: SMS not restored: SMS restoration integerity check failed.", screen);
            Assert.Contains("message: MMS not restored: MMS restoration integerity check failed.", screen);
            // A failed check leaves messages.xml exactly as the emptying wrote it.
            Assert.Equal("<messages/>", File.ReadAllText(phone["messages.xml"]));
        }
    }
}
