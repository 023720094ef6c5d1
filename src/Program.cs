/*
 * Console entry point that keeps asking for an existing data directory and a component type,
 * builds the matching service, then hands control to that service's Start loop. Options 1 to 3
 * also ask for a component name, which the service constructors use to register the device in the
 * shared directory. Option 4 builds the controller, which takes no name. An unknown type or a
 * constructor exception sends the user back to the directory prompt, so the loop ends only once a
 * service exists. Info and HibaKiir print a coloured prefix and then switch back to gray for the
 * message.
 */
using System;
using System.IO;
using SelvaVex.exception;
using SelvaVex.services;

namespace SelvaVex
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("");
            Console.WriteLine("==========================================");
            Console.WriteLine("Üdvözöllek az okos otthon szimulációban.");
            Console.WriteLine("");

            ISmarrtHomeComponentService smarrtHomeComponentService = null;
            // firstLoop is cleared at the top of each pass and set again on any failure, so a pass
            // that finishes without setting it leaves the loop.
            var firstLoop = true;
            while(firstLoop)
            {
                firstLoop = false;
                Info("Add meg a mappát ahol az adatfájlok lesznek.");
                var dataDirectory = Console.ReadLine();

                // A missing directory restarts the prompt before the type is asked; the base
                // service constructor checks the directory again.
                if (!Directory.Exists(dataDirectory))
                {
                    firstLoop = true;
                    continue;
                }

                Console.WriteLine("Add meg milyen eszközt szimuláljon ez a példány");
                Console.WriteLine("1 - Hőmérséklet-érzékelő szenzor");
                Console.WriteLine("2 - Mozgásérzékel szenzor");
                Console.WriteLine("3 - Lámpa");
                Console.WriteLine("4 - Vezérlő");
                var type = Console.ReadLine();

                var name = "";
                // Only the sensor and lamp types take a name; for any other input name stays empty
                // and the switch below decides.
                if ("1".Equals(type) || "2".Equals(type) || "3".Equals(type))
                {
                    Console.WriteLine("Kérlek add meg a komponens nevét.");
                    name = Console.ReadLine();
                }

                try
                {
                    switch (type)
                    {
                        case "1":
                            smarrtHomeComponentService = new TemperatureSensorService(dataDirectory, name);
                            break;
                        case "2":
                            smarrtHomeComponentService = new MovementSensorService(dataDirectory, name);
                            break;
                        case "3":
                            smarrtHomeComponentService = new LampService(dataDirectory, name);
                            break;
                        case "4":
                            smarrtHomeComponentService = new ControllerService(dataDirectory);
                            break;
                        default:
                            firstLoop = true;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Constructor failures, such as a directory removed since the check or an
                    // existing data file under the new id, are shown and the whole prompt
                    // restarts.
                    HibaKiir("Hiba a szimuláció létrehozásakor.");
                    HibaKiir(ex.Message);
                    firstLoop = true;
                }
            }

            Info("A szimuláció logikájának indítása...");
            // Start blocks until its own loop returns; the controller's exit command ends the
            // process inside Start, so the lines below run only for the other services.
            smarrtHomeComponentService.Start();

            Info("A szimuláció véget ért.");
            Console.ReadLine();
        }

        private static void Info(string info)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("Info: ");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(info);
        }

        private static void HibaKiir(string hiba)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write("Hiba: ");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(hiba);
        }
    }
}
