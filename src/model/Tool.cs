/*
 * One line of the shared device register: id, registration time, name and type, in that field
 * order. Equality compares all four fields.
 */
using System;

namespace SelvaVex.model
{
    class Tool : IEquatable<Tool>
    {
        public int id { get; set; }
        public string timeStamp { get; set; }
        public string name { get; set; }
        public string type { get; set; }

        public Tool(int id, string timeStamp, string name, string type)
        {
            this.id = id;
            this.timeStamp = timeStamp;
            this.name = name;
            this.type = type;
        }

        public override string ToString()
        {
            // ReadToolsFile parses this back by position, and RemoveTool deletes every register
            // line that equals or contains this exact text.
            return $"{id};{timeStamp};{name};{type}";
        }

        public override bool Equals(object obj) => Equals(obj as Tool);
        public bool Equals(Tool other)
        {
            return other != null &&
                   other.id == this.id &&
                   other.timeStamp == this.timeStamp &&
                   other.name == this.name &&
                   other.type == this.type;
        }

        public override int GetHashCode() => base.GetHashCode();
    }
}
