/*
 * Describes one expected installed entry from the configuration: its path, kind, action, checksum,
 * zero-size allowance and parent entry.
 */
using System;
using System.IO;

namespace DiagnosticTool
{
    [Serializable]
    public class InstalledItem
    {
        public string Path { get; set; }

        public  EntryType Type { get; set; }

        public EntryAction Action { get; set; }

        public InstalledItem Parent { get; set; }

        public string Checksum { get; set; }

        public bool CanBeZero { get; set; }

        /// <summary>
        /// Parent is cloned recursively, so each clone gets its own copy of the whole ancestor
        /// chain, and two clones that shared a parent no longer share it.
        /// </summary>
        public InstalledItem Clone()
        {
            return new InstalledItem
                {
                    Path = Path,
                    Type = Type,
                    Action = Action,
                    Parent = Parent == null ? null : Parent.Clone(),
                    Checksum = Checksum,
                    CanBeZero = CanBeZero,
                };
        }
    }

}
