// Stand-in for the phone (see Host.cs): prints the app's screen and reads the user's typed touches
// from standard input until quit or its end; a screen changed by the app itself is printed when seen.
using System;
using System.Threading;

namespace AndroidHost
{
    public static class Program
    {
        public static void Main()
        {
            var host = new Host();
            Console.WriteLine(host.Start());
            Console.WriteLine("Commands: " + Host.Commands);
            using var watch = new Timer(_ => { lock (host) { var screen = host.Poll(); if (screen != null) Console.WriteLine(screen); } }, null, 200, 200);
            string line;
            while (!host.Ended && (line = Console.ReadLine()) != null)
                lock (host)
                {
                    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                    Console.WriteLine(host.Execute(line));
                }
            lock (host) if (!host.Ended) Console.WriteLine(host.Execute("quit"));
        }
    }
}
