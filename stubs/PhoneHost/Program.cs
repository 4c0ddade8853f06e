// Stands in for the phone's shell: `PhoneHost DEVICE` starts the app on the device folder DEVICE
// and feeds it the commands of standard input.
using System;

namespace PhoneHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PhoneHost DEVICE");
                return 2;
            }
            return Shell.Run(args[0], Console.In, Console.Out);
        }
    }
}
