// The start: runs the host with commands from a file or standard input.
using System;
using System.IO;

namespace LeviathanAxe.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "config"));
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
            string line;
            while (!host.Quit && (line = input.ReadLine()) != null)
            {
                System.Console.WriteLine($"> {line}");
                host.Run(line);
            }
            return 0;
        }
    }
}
