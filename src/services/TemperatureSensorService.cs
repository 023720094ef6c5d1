/*
 * Simulated temperature sensor that picks a base value from 19 to 24 and then appends one reading
 * per second, each within 2 degrees of that base. Pressing Enter appends two readings outside that
 * band, one second apart, which the controller's cleanup counts as off because it compares
 * readings with the first one, the base. Like the motion sensor, the process exits two seconds
 * after its data file disappears.
 */
using System;
using SelvaVex.model;

namespace SelvaVex.services
{
    class TemperatureSensorService : AbstractSmartHomeService
    {
        public int DefaultTemperature { get; set; }

        public TemperatureSensorService(string dataDirectory, string name) : base(dataDirectory,name, "homerseklet")
        {
            var rnd = new Random();
            DefaultTemperature = rnd.Next(19,25);
            SaveTemperature(DefaultTemperature, DateTime.Now);
        }

        public override void Start()
        {
            Console.WriteLine("Hőmérséklet szenzor szimulálás:");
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
                    // The upper bound is exclusive, so a base of 21 gives readings from 19 to 23.
                    int value = rnd.Next(DefaultTemperature - 2, DefaultTemperature + 3);
                    SaveTemperature(value, DateTime.Now);
                    System.Threading.Thread.Sleep(1000);
                }
                key = Console.ReadKey(true);
                // One press adds two off readings, which alone stay within the cleanup's limit of
                // two; a second press brings the count to four and gets the sensor removed.
                if (key.Key == ConsoleKey.Enter)
                {
                    SaveTemperature(GenerateFalseData(), DateTime.Now);
                    System.Threading.Thread.Sleep(1000);
                    SaveTemperature(GenerateFalseData(), DateTime.Now);
                }
            } while (key.Key != ConsoleKey.Escape);
        }

        private int GenerateFalseData()
        {
            var temperature = DefaultTemperature;
            // Draws from -100 to 99 until the value falls outside base plus or minus 2; because
            // temperature starts at the base, at least one draw always happens.
            while (temperature >= DefaultTemperature-2 && temperature <= DefaultTemperature+2)
            {
                var rnd = new Random();
                temperature = rnd.Next(-100,100);
            }

            return temperature;
        }

        private void SaveTemperature(int temperature, DateTime date)
        {
            Console.WriteLine($"Hőmérséklet: {temperature}°C");
            UpdateSensorData(new SensorData(date.ToString(), temperature.ToString()),true);
        }
    }
}
