/*
 * Simulated motion sensor that appends one "igaz" or "hamis" reading per second to its data file,
 * starting with "hamis" at construction. Each pass draws a number from 0 to 99 and reports motion
 * for values up to 10, so about 11 readings in 100 are "igaz". When the data file disappears, for
 * example after the controller's cleanup, the process exits after two seconds.
 */
using System;
using SelvaVex.model;

namespace SelvaVex.services
{
    class MovementSensorService : AbstractSmartHomeService
    {
        public MovementSensorService(string dataDirectory, string name) : base(dataDirectory, name, "mozgas")
        {
            SaveMovement(false, DateTime.Now);
        }

        public override void Start()
        {
            Console.WriteLine("Mozgásérzékelő szenzor szimulálás:");
            ConsoleKeyInfo key;
            do
            {
                while (!Console.KeyAvailable)
                {
                    if (!System.IO.File.Exists(DataFileFullPath))
                    {
                        Console.WriteLine("Az szenzor adatfájlja már nem létezik. 2 Másodperc múlva leáll.");
                        System.Threading.Thread.Sleep(2000);
                        Environment.Exit(0);
                    }

                    var rnd = new Random();
                    int value = rnd.Next(0, 100);
                    var isMoving = value <= 10;
                    SaveMovement(isMoving, DateTime.Now);
                    System.Threading.Thread.Sleep(1000);
                }
                // Any key other than Escape is consumed and sampling resumes.
                key = Console.ReadKey(true);
            } while (key.Key != ConsoleKey.Escape);
        }

        private void SaveMovement(bool movementSensed, DateTime dateTime)
        {
            var movementText = movementSensed ? "igaz" : "hamis";
            Console.WriteLine("Mozgás: " + movementText);
            UpdateSensorData(new SensorData(dateTime.ToString(), movementText), true);
        }
    }
}
