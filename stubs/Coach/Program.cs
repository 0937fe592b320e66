// Stands in for a coach device (plain stand-in): starts one CoachDevice from its arguments and takes
// typed lines for what a coach does on its own.
// Usage: Coach --type 1|2|3 --name 23-COACH-1 --state configured|new --system 1
//              --ble-port 7001 --lan-port 7101 [--ui stubs/CloudServer/data/ui] [--passcode 123]
using System;
using System.Threading;

namespace Coach
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new CoachOptions();
            CoachDevice coach;
            try
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(args[i] + " needs a value.");
                    switch (args[i])
                    {
                        case "--type": options.Type = int.Parse(value); break;
                        case "--name": options.Name = value; break;
                        case "--state": options.Configured = value == "configured" ? true : value == "new" ? false : throw new ArgumentException("--state is configured or new."); break;
                        case "--system": options.SystemId = int.Parse(value); break;
                        case "--ble-port": options.BlePort = int.Parse(value); break;
                        case "--lan-port": options.LanPort = int.Parse(value); break;
                        case "--ui": options.UiFolder = value; break;
                        case "--passcode": options.Passcode = int.Parse(value); break;
                        default: throw new ArgumentException("Unknown argument " + args[i]);
                    }
                }
                coach = new CoachDevice(options);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException)
            {
                Console.Error.WriteLine(exception.Message);
                Console.Error.WriteLine("Usage: Coach --type 1|2|3 --name NN-NAME-N --state configured|new --system ID --ble-port PORT --lan-port PORT [--ui FOLDER] [--passcode N]");
                return 2;
            }

            coach.Start();
            Console.WriteLine("Coach {0} (type {1}) on 127.0.0.1:{2}, LAN port {3}", options.Name, options.Type, coach.BlePort, coach.LanPort);
            Console.WriteLine("Type: claim owner | remove access | service end | home PAGE | ui SYSTEM | install SOFTWARE-ID TAG | out of range | back in range | quit");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var command = string.Join(" ", words);
                bool sent = true;
                if (command == "quit")
                {
                    break;
                }
                else if (command == "claim owner") sent = coach.PromptClaimOwner();
                else if (command == "remove access") sent = coach.RemovePhoneAccess();
                else if (command == "service end") sent = coach.EndServiceMode();
                else if (words.Length == 2 && words[0] == "home" && int.TryParse(words[1], out var page)) sent = coach.ChangeHomePage(page);
                else if (words.Length == 2 && words[0] == "ui" && int.TryParse(words[1], out var system)) sent = coach.ChangeUi(system);
                else if (words.Length == 3 && words[0] == "install" && int.TryParse(words[1], out var software)) sent = coach.PushInstall(software, words[2]);
                else if (command == "out of range") coach.GoOutOfRange();
                else if (command == "back in range") coach.ComeBackInRange();
                else if (command.Length > 0) Console.WriteLine("Unknown command.");
                if (!sent)
                {
                    Console.WriteLine("No phone is connected.");
                }
            }

            // Without a console (started in the background) the coach serves until it is stopped.
            if (line == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            coach.Stop();
            return 0;
        }
    }
}
