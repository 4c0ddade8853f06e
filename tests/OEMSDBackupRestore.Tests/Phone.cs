using System;
using System.IO;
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

        public string this[string relativePath] => Path.Combine(Folder, relativePath);

        /// <summary>Runs the commands, one a line, and gives what the shell printed.</summary>
        public string Start(params string[] commands)
        {
            var context = new StartContext();
            MethodInfo run = context.LoadFromAssemblyName(new AssemblyName("PhoneHost")).GetType("PhoneHost.Shell").GetMethod("Run");
            var output = new StringWriter();
            ExitCode = (int)run.Invoke(null, new object[] { Folder, new StringReader(string.Join("\n", commands)), output });
            return output.ToString();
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
