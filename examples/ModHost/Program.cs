// Starts the host example: ModHost.exe <game folder>, then one command a line on standard input.
using System;
using System.Text;

namespace ModHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: ModHost.exe <game folder>"); return 2; }
            Console.OutputEncoding = new UTF8Encoding(false);
            Host.Start(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                if (!Host.Run(line, Console.Out)) break;
            }
            return 0;
        }
    }
}
