using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace OEMSDBackupRestore.Tests
{
    /// <summary>
    /// Starts the app through the shell's class, each start in a load context of its own, so that
    /// a start sees the device folder and nothing of the starts before it, as on the phone.
    /// </summary>
    sealed class Phone
    {
        public Phone()
        {
            Folder = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public int ExitCode { get; private set; }

        /// <summary>A file of the device folder, by its path there.</summary>
        public string this[string relativePath] => Path.Combine(Folder, relativePath);

        /// <summary>Accepts the licence agreement, so that the next starts show the main page.</summary>
        public Phone Agreed()
        {
            Start("tap btnAgree");
            return this;
        }

        /// <summary>Three contacts with names, several phone kinds, emails and an address.</summary>
        public Phone WithContacts()
        {
            File.WriteAllText(this["contacts.vcf"], string.Join("\n",
                "BEGIN:VCARD", "VERSION:3.0", "N:Smith;John;;;", "TEL;TYPE=CELL:+15550101", "TEL;TYPE=HOME:+15550100",
                "EMAIL;TYPE=HOME:john@example.com", "ADR;TYPE=HOME:;;1 Main St;Springfield;IL;62701;USA", "END:VCARD",
                "BEGIN:VCARD", "VERSION:3.0", "N:Doe;Jane;;;", "TEL;TYPE=WORK:+15550201", "EMAIL;TYPE=WORK:jane@example.com", "END:VCARD",
                "BEGIN:VCARD", "VERSION:3.0", "N:Brown;Bob;;;", "TEL;TYPE=HOME:+15550301", "END:VCARD", ""));
            return this;
        }

        /// <summary>Three SMS, incoming and outgoing, and one MMS with a small PNG.</summary>
        public Phone WithMessages()
        {
            File.WriteAllBytes(this["cat.png"], new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 });
            File.WriteAllText(this["messages.xml"], @"<messages>
  <message incoming=""true"" read=""true"" from=""+15550100"" time=""2026-12-01T09:30:00+01:00""><to>+15550111</to><body>Hello</body></message>
  <message incoming=""false"" read=""true"" time=""2026-12-01T09:31:00+01:00""><to>+15550100</to><body>Hi back</body></message>
  <message incoming=""true"" read=""false"" from=""+15550200"" time=""2026-12-02T10:00:00+01:00""><body>Lunch?</body></message>
  <message incoming=""true"" read=""true"" from=""+15550100"" time=""2026-12-03T09:30:00+01:00"">
    <body>Look</body><subject>Our cat</subject><attachment type=""image/png"" file=""cat.png""/></message>
</messages>");
            return this;
        }

        /// <summary>The files of a folder of the device folder, by name.</summary>
        public string[] Files(string folder) =>
            Directory.Exists(this[folder]) ? Directory.GetFiles(this[folder]).Select(Path.GetFileName).OrderBy(name => name).ToArray() : new string[0];

        /// <summary>
        /// Runs the commands, one a line, and gives what the shell printed. An Action among them
        /// runs when the shell asks for the line after it, so the test can change the phone then.
        /// </summary>
        public string Start(params object[] commands)
        {
            var context = new StartContext();
            MethodInfo run = context.LoadFromAssemblyName(new AssemblyName("PhoneHost")).GetType("PhoneHost.Shell").GetMethod("Run");
            var output = new StringWriter();
            ExitCode = (int)run.Invoke(null, new object[] { Folder, new Commands(commands), output });
            return output.ToString();
        }

        sealed class Commands : TextReader
        {
            readonly Queue<object> commands;

            public Commands(object[] commands)
            {
                this.commands = new Queue<object>(commands);
            }

            public override string ReadLine()
            {
                while (commands.Count > 0 && commands.Peek() is Action)
                    ((Action)commands.Dequeue())();
                return commands.Count > 0 ? (string)commands.Dequeue() : null;
            }
        }

        sealed class StartContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return name.Name.StartsWith("System") || name.Name.StartsWith("Microsoft.") || !File.Exists(path) ? null : LoadFromAssemblyPath(path);
            }
        }
    }
}
