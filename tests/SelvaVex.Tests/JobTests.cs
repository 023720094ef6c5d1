/*
 * Runs end-to-end scenarios in a private temporary folder. Device copies answer the folder, a type
 * number and a name, and controller copies answer the folder and "4". The tests then check the
 * data files the devices write, the register file eszkozok.txt and what each copy prints. Devices
 * and controller run independently, so every check goes through Copy's polling helpers instead of
 * reading once. Each started copy is tracked so that Dispose can kill all of them before the
 * folder is removed.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace SelvaVex.Tests
{
    /// <summary>
    /// Each job as its users run it: several copies of the program on one fresh folder.
    /// </summary>
    public class JobTests : IDisposable
    {
        private const string Menu = "exit - Kilépés";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own fresh folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("selvavex").FullName;
        private readonly List<Copy> copies = new List<Copy>();

        private Copy Start(bool terminal, params string[] answers)
        {
            var copy = new Copy(terminal, answers);
            copies.Add(copy);
            return copy;
        }

        private Copy Device(string type, string name)
        {
            // Devices run in a terminal because they react to single keys such as Enter and Esc;
            // once this prompt has appeared, the tests expect the device's register line to be
            // present.
            var device = Start(true, folder, type, name);
            device.WaitFor("szimulálás:");
            return device;
        }

        private Copy Controller()
        {
            // The menu line marks the controller as ready for commands.
            var controller = Start(false, folder, "4");
            controller.WaitFor(Menu);
            return controller;
        }

        private string PathOf(string file) => Path.Combine(folder, file);

        /// <summary>
        /// Data files are named name.type.id.txt; for example, the first device registered as
        /// "1;…;kint;homerseklet" writes kint.homerseklet.1.txt.
        /// </summary>
        private string[] Lines(string file) => File.ReadAllLines(PathOf(file));

        private string[] Register() => Lines("eszkozok.txt");

        /// <summary>
        /// Writes a command the way the controller leaves it: the whole file at once.
        /// </summary>
        private void WriteCommand(string file, string command)
        {
            // The rename replaces the target in one step, so a device reading its file sees either
            // the old command or the new one, never a partly written one.
            File.WriteAllText(PathOf("parancs.tmp"), command + "\n");
            File.Move(PathOf("parancs.tmp"), PathOf(file), true);
        }

        /// <summary>
        /// The \r? is needed because output through the terminal ends its lines with CRLF.
        /// </summary>
        private static int LampSwitches(Copy lamp) => Regex.Matches(lamp.Output, @"^(ON|OFF)\r?$", RegexOptions.Multiline).Count;

        private static int BadReadings(string[] data)
        {
            // The reading is the second semicolon-separated field, and a reading is bad when it
            // differs from the first by more than 2; for example, with a first reading of 21, a
            // reading of 24 counts but 23 does not.
            var first = int.Parse(data[0].Split(';')[1]);
            return data.Count(line => Math.Abs(int.Parse(line.Split(';')[1]) - first) > 2);
        }

        public void Dispose()
        {
            // Copies are killed first, so none of them is still writing while the folder is
            // deleted.
            copies.ForEach(copy => copy.Dispose());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Start_AsksAgainForAMissingFolderOrUnknownType_AndExitEndsTheController()
        {
            // The folder prompt appears three times: once at start, again after the missing
            // folder, and again after the unknown type 9.
            var controller = Start(false, PathOf("nincs"), folder, "9", folder, "4");

            controller.WaitFor(Menu);
            Assert.Equal(3, controller.Count("Add meg a mappát"));
            controller.Send("exit\n");
            Assert.True(controller.Exits());
        }

        [Fact]
        public void TemperatureSensor_WritesReadingsNearItsFirst_EnterAddsTwoBad_EscEnds()
        {
            var sensor = Device("1", "kint");

            Assert.Matches("^1;[^;]+;kint;homerseklet$", Assert.Single(Register()));
            Copy.Eventually(() => Lines("kint.homerseklet.1.txt").Length >= 4, "four readings");
            Assert.Equal(0, BadReadings(Lines("kint.homerseklet.1.txt")));
            // One Enter is expected to add exactly two bad readings, not more.
            sensor.Send("\n");
            Copy.Eventually(() => BadReadings(Lines("kint.homerseklet.1.txt")) == 2, "two bad readings");
            // \x1b is the Esc key.
            sensor.Send("\x1b");
            sensor.WaitFor("A szimuláció véget ért.");
        }

        [Fact]
        public void MotionSensor_WritesMovement_AndStopsWhenItsFileIsDeleted()
        {
            var sensor = Device("2", "ajto");

            Assert.Matches("^1;[^;]+;ajto;mozgas$", Assert.Single(Register()));
            Copy.Eventually(() => Lines("ajto.mozgas.1.txt").Length >= 3, "three readings");
            Assert.All(Lines("ajto.mozgas.1.txt"), line => Assert.Matches("^[^;]+;(igaz|hamis)$", line));
            File.Delete(PathOf("ajto.mozgas.1.txt"));
            Assert.True(sensor.Exits());
        }

        [Fact]
        public void Lamp_RunsTheCommandInItsFile_AndFollowsAMotionSensor()
        {
            Device("2", "ajto");
            var lamp = Device("3", "nappali");
            Assert.Matches("^2;[^;]+;nappali;lampa$", Register()[1]);

            // The lamp is the second registered device, so its id is 2, and its command goes into
            // its own data file, which afterwards should hold "timestamp;BE".
            WriteCommand("nappali.lampa.2.txt", "BE");
            lamp.WaitFor("ON");
            Copy.Eventually(() => Regex.IsMatch(Lines("nappali.lampa.2.txt")[0], "^[^;]+;BE$"), "timestamp;BE");
            WriteCommand("nappali.lampa.2.txt", "KI");
            lamp.WaitFor("OFF");
            // The count is taken here so that only switches made while following sensor 1 are
            // counted.
            var switches = LampSwitches(lamp);
            WriteCommand("nappali.lampa.2.txt", "KOVET;1");
            Copy.Eventually(() => LampSwitches(lamp) >= switches + 3, "the lamp following the readings");
        }

        [Fact]
        public void Controller_ListsTheRegister_AfterAFailedReadLeftNoLock()
        {
            var controller = Controller();

            // Option 1 is chosen twice while no register exists yet; each attempt must print the
            // error and show the menu again, so the menu appears three times, and the folder must
            // stay empty, with no lock file left behind.
            controller.Send("1\n1\n");
            controller.WaitFor("Hiba a végrehajtás során. Próbáld meg mégegyszer.", 2);
            controller.WaitFor(Menu, 3);
            Assert.Empty(Directory.GetFiles(folder));
            Device("1", "kint");
            controller.Send("1\n");
            controller.WaitFor(Assert.Single(Register()));
        }

        [Fact]
        public void Controller_PrintsADevicesData_AndRefusesAnUnknownId()
        {
            Device("2", "ajto");
            var controller = Controller();

            controller.Send("2\n1\n");
            controller.WaitFor(Lines("ajto.mozgas.1.txt")[0]);
            controller.Send("2\n7\n");
            controller.WaitFor("Nincs ilyen azonosítójú komponens.");
            controller.Send("exit\n");
            Assert.True(controller.Exits());
        }

        [Fact]
        public void Controller_SwitchesALamp_AndMakesItFollowAMotionSensor()
        {
            Device("2", "ajto");
            var lamp = Device("3", "nappali");
            var controller = Controller();

            // Device 1 is a motion sensor and must be refused; for lamp 2, choices 1, 2 and 3 with
            // sensor id 1 mirror the BE, KI and KOVET;1 commands.
            controller.Send("3\n1\n");
            controller.WaitFor("A kijelölt komponens nem egy lámpa");
            controller.Send("3\n2\n1\n");
            lamp.WaitFor("ON");
            controller.Send("3\n2\n2\n");
            lamp.WaitFor("OFF");
            var switches = LampSwitches(lamp);
            controller.Send("3\n2\n3\n1\n");
            Copy.Eventually(() => LampSwitches(lamp) >= switches + 3, "the lamp following the readings");
        }

        [Fact]
        public void Cleanup_KeepsRunningAndNewDevices_AndRemovesDeadOnesAndABadTemperatureSensor()
        {
            var sensor = Device("1", "kint");
            Device("3", "nappali");
            // The pince lamp (id 3) and the ajto sensor (id 4) are stopped, and the sensor's data
            // file is deleted, so cleanup must remove both while keeping kint and nappali.
            Device("3", "pince").Dispose();
            Device("2", "ajto").Dispose();
            File.Delete(PathOf("ajto.mozgas.4.txt"));
            var controller = Controller();

            for (var run = 1; run <= 3; run++)
            {
                controller.Send("4\n");
                if (run == 1)
                {
                    // Registers while the controller probes the lamps.
                    controller.WaitFor("A ajto.mozgas szenzor törlése kerül, mert az adatfájlja nem létezik.");
                    // The new uj device registers during the first cleanup run and must still be
                    // kept.
                    Device("2", "uj");
                }
                // The menu count is run + 1: once at start plus once after each cleanup run.
                controller.WaitFor(Menu, run + 1);
            }
            Assert.Contains("A pince.lampa lámpa törlése kerül", controller.Output);
            // A healthy temperature sensor must not be mentioned by cleanup.
            Assert.DoesNotContain("kint.homerseklet", controller.Output);
            Assert.Equal(new[] { "kint", "nappali", "uj" }, Register().Select(line => line.Split(';')[2]));
            Assert.False(File.Exists(PathOf("pince.lampa.3.txt")));

            // Two presses give four bad readings, after which cleanup must remove the sensor and
            // the sensor must exit.
            sensor.Send("\n");
            Copy.Eventually(() => BadReadings(Lines("kint.homerseklet.1.txt")) == 2, "two bad readings");
            sensor.Send("\n");
            Copy.Eventually(() => BadReadings(Lines("kint.homerseklet.1.txt")) == 4, "four bad readings");
            controller.Send("4\n");
            controller.WaitFor("A kint.homerseklet hőmérséklet szenzor törlése kerül");
            controller.WaitFor(Menu, 5);
            Assert.Equal(new[] { "nappali", "uj" }, Register().Select(line => line.Split(';')[2]));
            Assert.True(sensor.Exits());
        }

        [Fact]
        public void LiveWatch_PrintsNewReadingsUntilEsc()
        {
            Device("1", "kint");
            // The controller runs in a terminal here because the live watch ends on Esc; its
            // answers choose option 5 for device 1.
            var controller = Start(true, folder, "4", "5", "1");

            controller.WaitFor(Lines("kint.homerseklet.1.txt")[0]);
            // The pause lets new readings be written, and the latest one must then also be
            // printed.
            Thread.Sleep(2500);
            controller.WaitFor(Lines("kint.homerseklet.1.txt").Last());
            controller.Send("\x1b");
            controller.WaitFor(Menu, 2);
        }
    }
}
