using System;

namespace SampleGame
{
    internal static class Program
    {
        /// <summary>
        /// Writes the sample game folder into DIR: <c>SampleGame DIR</c> for the installed folder,
        /// <c>SampleGame DIR --disc</c> for the folder laid out as the disc. Exit code 1 on a
        /// wrong command line.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && args[1] != "--disc"))
            {
                Console.Error.WriteLine("usage: SampleGame DIR [--disc]");
                return 1;
            }
            if (args.Length == 2) SampleFolder.WriteDisc(args[0]);
            else SampleFolder.Write(args[0]);
            Console.WriteLine("sample game folder written to " + args[0]);
            return 0;
        }
    }
}
