// The host program: plays the game's part for KerbinHighways (see KspHost.cs); reads commands from standard input.
using System;

namespace KspHostProgram
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new KspHost { Echo = Console.WriteLine };
            try { host.Start(args); }
            catch (Exception e) { Console.WriteLine("[EXC] host start failed: " + e); return 1; }
            string line;
            while (!host.Quitting && (line = Console.ReadLine()) != null)
                host.Run(line);
            return 0;
        }
    }
}
