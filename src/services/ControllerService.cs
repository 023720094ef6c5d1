/*
 * Interactive controller that never registers itself. It reads the shared register and the
 * devices' data files to list devices, print a device's data, send lamp commands, remove stale
 * devices and watch one data file live. Each menu choice runs inside a try block, so an exception
 * from a bad id or a malformed file is printed and the menu appears again. A lamp command
 * overwrites the lamp's data file with one line, which LampService picks up on its next poll and
 * replaces with a "timestamp;command" line. Ids typed for options 2, 3 and 5 are checked against
 * the register before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SelvaVex.exception;
using SelvaVex.model;

namespace SelvaVex.services
{
    class ControllerService : AbstractSmartHomeService
    {
        public string ToolFileFullPath { get; set; }

        /// <summary>
        /// Uses the directory-only base constructor, so MyId, Name and DataFileFullPath stay unset
        /// and nothing is added to the register.
        /// </summary>
        public ControllerService(string dataDirectory) : base(dataDirectory)
        {
            ToolFileFullPath = Path.Combine(dataDirectory, REGISTER_FILE_NAME);
        }

        public override void Start()
        {
            while (true)
            {
                Console.WriteLine("Add meg mit szeretnél csinálni");
                Console.WriteLine("1 - Futó példányok");
                Console.WriteLine("2 - Céleszköz adatai");
                Console.WriteLine("3 - Lámpa vezérlés");
                Console.WriteLine("4 - Frissítés, takarítás");
                Console.WriteLine("5 - Valós idejű megfigyelés");
                Console.WriteLine("exit - Kilépés");

                var input = Console.ReadLine();
                try
                {
                    switch (input)
                    {
                        case "1":
                            PrintRunningInstances();
                            break;
                        case "2":
                            // AskAndValidateId returns the typed text only after it matches a
                            // register entry, so Convert.ToInt32 receives a known id here.
                            PrintToolData(Convert.ToInt32(AskAndValidateId()));
                            break;
                        case "3":
                            ControlLamp(Convert.ToInt32(AskAndValidateId()));
                            break;
                        case "4":
                            CleanAndRefresh();
                            break;
                        case "5":
                            TrackRealTime(Convert.ToInt32(AskAndValidateId()));
                            break;
                        case "exit":
                            // Ends the whole process, so the closing lines of Main do not run.
                            Environment.Exit(0);
                            break;
                        default:
                            Console.WriteLine("Ilyen parancs nincs.");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Hiba a végrehajtás során. Próbáld meg mégegyszer.");
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private string AskAndValidateId()
        {
            Console.WriteLine("Add meg az azonosítóját a példánynak.");
            var id = Console.ReadLine();
            var tools = ReadToolsFile();
            // The typed text is compared with each id's decimal form, so "07" does not find id 7.
            var toolOfId = tools.Find(t => id.Equals(t.id.ToString()));

            if (toolOfId == null)
            {
                throw new SmartHomeComponentException("Nincs ilyen azonosítójú komponens.");
            }

            return id;
        }

        /// <summary>
        /// Prints the file once, then polls about every 1.1 seconds while no key is pressed,
        /// printing entries missing from the previous snapshot. Escape ends the watch; any other
        /// key is consumed and polling continues.
        /// </summary>
        private void TrackRealTime(int id)
        {
            var filePath = getFilePathById(id);
            var firstState = ReadSensorFile(filePath);
            firstState.ForEach((sensor)=>Console.WriteLine(sensor));
            ConsoleKeyInfo key;
            do
            {
                while (!Console.KeyAvailable)
                {
                    var currentState = ReadSensorFile(filePath);
                    if (firstState.Last() != currentState.Last())
                    {
                        foreach (var sensor in currentState)
                        {
                            // Contains uses SensorData.Equals, so an entry counts as new unless
                            // the earlier snapshot held the same timestamp and value.
                            if (!firstState.Contains(sensor))
                            {
                                Console.WriteLine(sensor);
                            }
                        }
                        firstState = currentState;
                    }
                    Thread.Sleep(1100);
                }

                key = Console.ReadKey(true);
            } while (key.Key != ConsoleKey.Escape);
        }

        private void CleanAndRefresh()
        {
            var tools = ReadToolsFile();
            // Separate copy of the list, needed because the three passes below remove items from
            // tools in place.
            var registeredTools = tools.ToList();
            // The passes run in sequence, so each one sees only the tools the earlier passes kept.
            tools = ClearNonExistingNotRunningInstances(tools);
            tools = ClearLamps(tools);
            tools = ClearTemperatureSensors(tools);

            // Removes only the cleared lines, so devices registered meanwhile stay.
            registeredTools.Except(tools).ToList().ForEach(RemoveTool);
        }

        private List<Tool> ClearNonExistingNotRunningInstances(List<Tool> tools)
        {
            tools.RemoveAll((tool) =>
            {
                var filePathById = getFilePathById(tool.id);
                // Lamps are skipped by both checks in this pass and are handled by ClearLamps.
                if (!File.Exists(filePathById) && !"lampa".Equals(tool.type))
                {
                    Console.WriteLine($"A {tool.name}.{tool.type} szenzor törlése kerül, mert az adatfájlja nem létezik.");
                    return true;
                }

                // A non-lamp counts as stale when the timestamp of its last line is more than 2
                // seconds old. Sensors write every second, so a last reading at 12:00:00 checked
                // at 12:00:03 removes the tool.
                if (!"lampa".Equals(tool.type) && (DateTime.Now - DateTime.Parse(ReadSensorFile(filePathById).Last().timeStamp)).TotalSeconds > 2)
                {
                    Console.WriteLine($"A {tool.name}.{tool.type} szenzor törlése kerül, mert nem frissülnek az adatai.");
                    // Deleting the data file also makes the sensor's own loop exit on its next
                    // pass.
                    DeleteFile(filePathById);
                    return true;
                }

                // This message is printed once for each tool kept, not once per run.
                Console.WriteLine("Nincs törölni való eszköz.");
                return false;
            });
            return tools;
        }

        private List<Tool> ClearLamps(List<Tool> tools)
        {
            tools.RemoveAll((tool) =>
            {
                var filePathById = getFilePathById(tool.id);
                if ("lampa".Equals(tool.type))
                {
                    // Overwrites the lamp file with a bare "BE", waits 1.5 seconds, and then
                    // expects the running lamp to have rewritten it as "timestamp;BE". A first
                    // line still without ';' marks the lamp as not running. As a side effect,
                    // every running lamp is switched on and stops following any motion sensor.
                    SendLampCommand("BE", tool);
                    Thread.Sleep(1500);
                    if (!ReadFile(filePathById).First().Contains(";"))
                    {
                        Console.WriteLine($"A {tool.name}.{tool.type} lámpa törlése kerül, mert nem dolgozta fel időben a parancsát.");
                        DeleteFile(filePathById);
                        return true;
                    }
                }
                return false;
            });

            return tools;
        }

        private List<Tool> ClearTemperatureSensors(List<Tool> tools)
        {
            tools.RemoveAll((tool) =>
            {
                var filePathById = getFilePathById(tool.id);
                // Any type whose data file is missing is dropped here without deleting anything,
                // including lamps whose files ClearLamps just deleted.
                if (!File.Exists(filePathById))
                {
                    Console.WriteLine($"A {tool.name}.{tool.type} szenzor törlése kerül, mert az adatfájlja nem létezik.");
                    return true;
                }
                if ("homerseklet".Equals(tool.type))
                {
                    var data = ReadSensorFile(filePathById);
                    int numberOfFalseTemperatures = 0;
                    data.ForEach((d) =>
                    {
                        // Each reading is compared with the first one in the file: with a first
                        // value of 21, readings of 24 or 18 count as off, while 23 and 19 do not.
                        if (Math.Abs(Convert.ToInt32(d.command) - Convert.ToInt32(data.First().command)) > 2)
                        {
                            numberOfFalseTemperatures++;
                        }
                    });
                    // Removed when the last reading is over 2 seconds old or more than two readings
                    // are off.
                    if ((DateTime.Now - DateTime.Parse(data.Last().timeStamp)).TotalSeconds > 2 || numberOfFalseTemperatures > 2)
                    {
                        Console.WriteLine($"A {tool.name}.{tool.type} hőmérséklet szenzor törlése kerül, mert nem frissülnek az adatai, vagy hibás adatai vannak.");
                        // Deleting the file makes the running temperature sensor exit on its next
                        // pass.
                        DeleteFile(filePathById);
                        return true;
                    }
                }

                return false;
            });

            return tools;
        }
    

        private void ControlLamp(int id)
        {
            var tools = ReadToolsFile();
            var toolOfId = tools.Find((t) => t.id.Equals(id));

            // Only a found non-lamp is rejected here; AskAndValidateId has already confirmed that
            // the id exists.
            if (toolOfId != null && !"lampa".Equals(toolOfId.type))
            {
                Console.WriteLine("A kijelölt komponens nem egy lámpa");
                return;
            }

            Console.WriteLine("Add meg a parancsot:");
            Console.WriteLine("1 - Lámpa BE");
            Console.WriteLine("2 - Lámpa KI");
            Console.WriteLine("3 - Mozgásérzékelő követése");
            var command = Console.ReadLine();

            switch (command)
            {
                case "1":
                    SendLampCommand("BE", toolOfId);
                    break;
                case "2":
                    SendLampCommand("KI", toolOfId);
                    break;
                case "3":
                    Console.WriteLine("Add meg a mozgásérzékelő azonosítóját akit követni szeretnél. Ezek lehetnek: ");
                    var movements = tools.FindAll((t) => "mozgas".Equals(t.type));
                    movements.ForEach((movement) => Console.WriteLine(movement));
                    var followId = Console.ReadLine();
                    var followedTool = movements.Find(movement => followId.Equals(movement.id.ToString()));
                    // The lamp receives "KOVET;<id>" and looks up the motion sensor's file in the
                    // register itself.
                    SendLampCommand($"KOVET;{followedTool.id}", toolOfId);
                    break;
                default:
                    Console.WriteLine("Ilyen parancs nincs");
                    break;
            }
        }

        private void SendLampCommand(string command, Tool tool)
        {
            // Rebuilds the lamp's data file name from its register entry with the name.type.id.txt
            // pattern the base constructor uses, then overwrites that file.
            var lampFileFullPath = Path.Combine(DataDirectory, $"{tool.name}.{tool.type}.{tool.id}.txt");
            WriteFile(lampFileFullPath, new[] { command });
        }

        private void PrintRunningInstances()
        {
            var tools = ReadToolsFile();
            tools.ForEach((tool) => Console.WriteLine(tool));
        }

        private void PrintToolData(int id)
        {
            var filePathById = getFilePathById(id);
            // A register entry whose data file is gone is reported, with a suggestion to run the
            // cleanup, instead of throwing.
            if (!File.Exists(filePathById))
            {
                Console.WriteLine($"A \"{filePathById}\" fájl nem létezik, pedig benne van az eszközök között. Javasolt a takarítás futtatása");
                return;
            }
            var lines = ReadSensorFile(filePathById);
            lines.ForEach((line) => Console.WriteLine(line));
        }

        private string getFilePathById(int id)
        {
            var tools = ReadToolsFile();
            var toolOfId = tools.Find((t) => id.Equals(t.id));

            if (toolOfId == null)
            {
                throw new SmartHomeComponentException("A megadott id nem létezik.");
            }

            // Builds the same file name each component created for itself: id 4 named kitchen of
            // type lampa gives kitchen.lampa.4.txt.
            return Path.Combine(DataDirectory, $"{toolOfId.name}.{toolOfId.type}.{id}.txt");
        }
    }
}
