using System;
using System.Linq;

namespace Examples
{
    // Runs one example, named by the first argument, with the rest of the arguments.
    static class Program
    {
        static void Main(string[] args)
        {
            string[] rest = args.Skip(1).ToArray();
            switch (args.FirstOrDefault())
            {
                case "installer": InstallerExample.Run(rest); break;
                case "pcinfo": PCInfoExample.Run(rest); break;
                case "xml": XMLParsingExample.Run(rest); break;
                default: Console.WriteLine("usage: Examples.exe installer|pcinfo|xml ..."); break;
            }
        }
    }
}
