/*
 * One line of a component's data file, holding a timestamp and a command or reading, compared by
 * value on both fields.
 */
using System;

namespace SelvaVex.model
{
    class SensorData : IEquatable<SensorData>
    {
        public string timeStamp { get; set; }
        public string command { get; set; }

        public SensorData(string timeStamp, string command)
        {
            this.timeStamp = timeStamp;
            this.command = command;
        }
        public override string ToString()
        {
            // ReadSensorFile splits this on ';' and keeps two fields, so a command such as
            // "KOVET;3" comes back as just "KOVET".
            return timeStamp+";"+command;
        }

        public override bool Equals(object obj) => Equals(obj as SensorData);
        public bool Equals(SensorData other)
        {
            return other != null &&
                   other.timeStamp == this.timeStamp &&
                   other.command == this.command;
        }

        public override int GetHashCode() => base.GetHashCode();
    }
}
