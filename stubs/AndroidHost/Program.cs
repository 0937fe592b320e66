// Stand-in for the phone (see Host.cs): prints the app's screen and reads the user's typed touches
// from standard input until quit or its end; a screen changed by the app itself is printed when seen.
// The app's own console output is its log (Android's logcat), so it goes to standard error.
using System;
using System.Threading;

namespace AndroidHost
{
    public static class Program
    {
        public static void Main()
        {
            var screen = Console.Out;
            Console.SetOut(Console.Error);
            var host = new Host();
            screen.WriteLine(host.Start());
            screen.WriteLine("Commands: " + Host.Commands);
            new Thread(() =>
            {
                for (string changed; !host.Ended; Thread.Sleep(200))
                    lock (host) if ((changed = host.Poll()) != null) screen.WriteLine(changed);
            }) { IsBackground = true }.Start();
            string line;
            while (!host.Ended && (line = Console.ReadLine()) != null)
                lock (host)
                {
                    if (Console.IsInputRedirected) screen.WriteLine("> " + line);
                    screen.WriteLine(host.Execute(line));
                }
            lock (host) if (!host.Ended) screen.WriteLine(host.Execute("quit"));
        }
    }
}
