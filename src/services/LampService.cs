/*
 * Simulated lamp that polls its own data file once a second until Escape is pressed. A first line
 * with no ';' is a new command from the controller: "BE" and "KI" switch the light, and
 * "KOVET;<id>" makes the lamp follow a motion sensor's latest reading. After running a command the
 * lamp overwrites the file with "timestamp;command", which marks the command as handled and is
 * what the controller's cleanup checks for. While the lamp is following, each poll reads the
 * sensor file again and acts only on a reading with a new timestamp.
 */
using System;
using System.Linq;
using SelvaVex.model;

namespace SelvaVex.services
{
    class LampService : AbstractSmartHomeService
    {
        /// <summary>
        /// Full path of the followed motion sensor's data file, or empty when the lamp is not
        /// following.
        /// </summary>
        public string ShouldFollow { get; set; }
        /// <summary>
        /// Timestamp of the last sensor reading acted on, so that each reading is applied only
        /// once.
        /// </summary>
        public string LastExecutedTimeStamp { get; set; }

        public LampService(string dataDirectory, string name) : base(dataDirectory, name, "lampa")
        {
            ShouldFollow = "";
        }

        public override void Start()
        {
            Console.WriteLine("Lámpa szenzor szimulálás:");
            ConsoleKeyInfo key;
            do
            {
                while (!Console.KeyAvailable)
                {
                    ReadAndExecuteCommand();
                    System.Threading.Thread.Sleep(1000);
                }
                key = Console.ReadKey(true);
            } while (key.Key != ConsoleKey.Escape);
        }

        private void ReadAndExecuteCommand()
        {
            if (!System.IO.File.Exists(DataFileFullPath))
            {
                return;
            }

            var lines = ReadFile(DataFileFullPath);
            // A command runs only while the file holds the controller's form. Once the lamp
            // rewrites it as "timestamp;command", the first field is a timestamp and the poll
            // falls through to following.
            if (lines[0].Split(';').Length == 1 || "KOVET".Equals(lines[0].Split(';')[0]))
            {
                ExecuteCommand(lines[0]);
            }
            else if(!String.IsNullOrEmpty(ShouldFollow))
            {
                if (!System.IO.File.Exists(ShouldFollow))
                {
                    Console.WriteLine("Lámpa követésének leállítása, mert a fájlja már nem létezik");
                    ShouldFollow = "";
                    LastExecutedTimeStamp = "";
                }
                else
                {
                    TrackFollwedLamp();
                }
            }
        }

        private void ExecuteCommand(string command)
        {
            if (command.Contains("KOVET"))
            {
                var followId = command.Split(';')[1];
                var followedTool = ReadToolsFile().Find(tool => tool.id.Equals(Convert.ToInt32(followId)));
                // The type is fixed as "mozgas"; a missing register entry leaves name and id
                // empty, and the resulting path then fails the existence check below.
                ShouldFollow = System.IO.Path.Combine(DataDirectory, $"{followedTool?.name}.mozgas.{followedTool?.id}.txt");
                if (!System.IO.File.Exists(ShouldFollow))
                {
                    ShouldFollow = "";
                    Console.WriteLine("Nem tudom követni a lámpát, mert a fájlja nem létezik");
                }
                else
                {
                    TrackFollwedLamp();
                }
            }
            else
            {
                ShouldFollow = "";
                if ("BE".Equals(command))
                {
                    LightsOn();
                }

                if ("KI".Equals(command))
                {
                    LightsOff();
                }
            }
            // Rewrites the file for every command, including a follow request, so the same command
            // is not run again on the next poll.
            UpdateSensorData(new SensorData(DateTime.Now.ToString(),command), false);
        }

        private void LightsOn()
        {
            Console.WriteLine("ON");
        }

        private void LightsOff()
        {
            Console.WriteLine("OFF");
        }

        private void TrackFollwedLamp()
        {
            var sensorData = ReadSensorFile(ShouldFollow);
            // Only the newest reading matters: "igaz" calls LightsOn, "hamis" calls LightsOff, and
            // a timestamp already seen is ignored.
            if (!sensorData.Last().timeStamp.Equals(LastExecutedTimeStamp))
            {
                LastExecutedTimeStamp = sensorData.Last().timeStamp;
                var command = sensorData.Last().command;
                if ("hamis".Equals(command))
                {
                    LightsOff();
                }
                if ("igaz".Equals(command))
                {
                    LightsOn();
                }
            }
        }
    }
}
