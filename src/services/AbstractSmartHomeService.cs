using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SelvaVex.exception;
using SelvaVex.model;

namespace SelvaVex.services
{
    abstract class AbstractSmartHomeService : ISmarrtHomeComponentService
    {
        public const string LOCK_FILE_EXTENSION = ".lock";
        public const string REGISTER_FILE_NAME = "eszkozok.txt";

        public string DataDirectory { get; set; }
        public string Name { get; set; }
        public int MyId { get; set; }
        public string DataFileFullPath { get; set; }

        protected AbstractSmartHomeService(string dataDirectory)
        {
            if (!Directory.Exists(dataDirectory))
            {
                throw new SmartHomeComponentException("Nem sikerült létrehozni a komponenes, mert a kijelölt mappa nem létezik.");
            }

            DataDirectory = dataDirectory;
        }

        protected AbstractSmartHomeService(string dataDirectory, string name, string type) : this(dataDirectory)
        {
            // The new id follows the last register line: if that line has id 3, the new id is 4;
            // with no register file it is 1. Name "kitchen" and type "lampa" then give
            // "kitchen.lampa.4.txt", and the check below rejects the id if that file already
            // exists.
            MyId = getLatestId() + 1;
            DataFileFullPath = Path.Combine(dataDirectory, $"{name}.{type}.{MyId}.txt");
            if (File.Exists(DataFileFullPath))
            {
                throw new SmartHomeComponentException("Időközben létrejött már egy ilyen komponens.");
            }

            RegisterTool(new Tool(MyId, DateTime.Now.ToString(), name, type));
        }

        protected string[] ReadFile(string fileName)
        {
            LockFile(fileName);

            // UTF-8 without a byte order mark, so the first field of the first line is read back
            // with no extra leading character.
            var encoding = new UTF8Encoding(false);
            try
            {
                return File.ReadAllLines(fileName, encoding);
            }
            finally
            {
                // finally releases the marker even when the read throws, for example on a missing
                // file.
                ReleaseFile(fileName);
            }
        }

        protected List<SensorData> ReadSensorFile()
        {
            return ReadSensorFile(DataFileFullPath);
        }

        protected List<SensorData> ReadSensorFile(string filename)
        {
            var lines = ReadFile(filename);
            var sensorData = new List<SensorData>();
            // Each line needs at least two ';'-separated fields; a line with fewer throws
            // IndexOutOfRangeException, and any fields after the second are dropped.
            lines.ToList().ForEach((line) => sensorData.Add(new SensorData(line.Split(';')[0], line.Split(';')[1])));

            return sensorData;
        }

        protected List<Tool> ReadToolsFile()
        {
            var lines = ReadFile(Path.Combine(DataDirectory, REGISTER_FILE_NAME));
            var tools = new List<Tool>();
            // Fields are taken by position as id, timestamp, name, type; a non-numeric id makes
            // Convert.ToInt32 throw and the marker is already released.
            lines.ToList().ForEach((line) =>
                tools.Add(new Tool(Convert.ToInt32(line.Split(';')[0]), line.Split(';')[1], line.Split(';')[2],
                    line.Split(';')[3])));

            return tools;
        }

        protected void WriteFile(string fileName, string[] data, bool append)
        {
            LockFile(fileName);

            var encoding = new UTF8Encoding(false);
            // append has an effect only on an existing file; otherwise the file is created or
            // replaced so that it holds exactly these lines.
            if (append && File.Exists(fileName))
            {
                File.AppendAllLines(fileName, data, encoding);
            }
            else
            {
                File.WriteAllLines(fileName, data, encoding);
            }

            ReleaseFile(fileName);
        }

        /// <summary>
        /// Overwrite form: afterwards the file holds only data.
        /// </summary>
        protected void WriteFile(string fileName, string[] data)
        {
            WriteFile(fileName, data, false);
        }

        /// <summary>
        /// append false replaces the file with this single line, as the lamp does after running a
        /// command; true adds one reading, as the sensors do.
        /// </summary>
        protected void UpdateSensorData(SensorData sensorData, bool append)
        {
            WriteFile(DataFileFullPath, new string[]{sensorData.ToString()}, append);
        }

        /// <summary>
        /// Appends one line to the shared register, creating the file on first use.
        /// </summary>
        protected void RegisterTool(Tool tool)
        {
            WriteFile(Path.Combine(DataDirectory, REGISTER_FILE_NAME), new[] {tool.ToString()}, true);
        }

        protected void DeleteFromFile(string fileName, string lineToDelete)
        {
            LockFile(fileName);

            var encoding = new UTF8Encoding(false);

            if (!File.Exists(fileName))
            {
                // The marker is released before throwing because this method has no finally block.
                ReleaseFile(fileName);
                throw new IOException($"Nem tudom a \"{lineToDelete}\" sort törölni mert a file ("+ fileName + ") nem létezik.");
            }

            var lines = File.ReadAllLines(fileName, encoding).ToList();
            // Keeps only lines that neither equal nor contain lineToDelete; the whole file is then
            // rewritten while the same lock is held.
            var newLines = lines
                .FindAll(line => !lineToDelete.Equals(line) && !line.Contains(lineToDelete))
                .ToArray();

            File.WriteAllLines(fileName, newLines, encoding);

            ReleaseFile(fileName);
        }

        protected void DeleteFile(string fileName)
        {
            LockFile(fileName);
            if (!File.Exists(fileName))
            {
                ReleaseFile(fileName);
                throw new IOException($"Nem tudom a \"{fileName}\" fájlt törölni, mert nem létezik.");
            }

            File.Delete(fileName);
            ReleaseFile(fileName);
        }

        protected void RemoveTool(Tool tool)
        {
            DeleteFromFile(Path.Combine(DataDirectory, REGISTER_FILE_NAME), tool.ToString());
        }

        protected int getLatestId()
        {
            if (File.Exists(Path.Combine(DataDirectory, REGISTER_FILE_NAME)))
            {
                var tools = ReadToolsFile();
                // The id is taken from the last line, not the largest id in the file; an empty
                // register gives 0.
                return tools.Any() ? tools.Last().id : 0;
            }

            return 0;
        }

        /// <summary>
        /// Waits in one second steps while another copy holds the lock; when another copy creates
        /// it between the check and the creation, the wait starts again.
        /// </summary>
        private void LockFile(string fileName)
        {
            var lockFileName = fileName + LOCK_FILE_EXTENSION;
            while (File.Exists(lockFileName))
            {
                Console.WriteLine("A file használatban van. Várakozás...");
                Thread.Sleep(1000);
            }
            try
            {
                // CreateNew fails if the marker appeared after the wait loop; the filter retries
                // only in that case, so other IO errors propagate to the caller.
                using (new FileStream(lockFileName, FileMode.CreateNew))
                {
                }
            }
            catch (IOException) when (File.Exists(lockFileName))
            {
                LockFile(fileName);
            }
        }

        private void ReleaseFile(string fileName)
        {
            var lockFileName = fileName + LOCK_FILE_EXTENSION;
            // A marker missing at release time throws LockFileException instead of being ignored.
            if (!File.Exists(lockFileName))
            {
                throw new LockFileException("Munka közben eltűnt a " + fileName + "lockolt jelölése (lock file), pedig nekem kellett volna elengednem");
            }
            File.Delete(lockFileName);
        }

        public abstract void Start();
    }
}
