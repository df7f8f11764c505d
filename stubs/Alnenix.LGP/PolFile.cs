// Stand-in for PolFile of the maker's Alnenix.LGP.dll, which can't be had here (see README.md).
// It does the real work: it reads and writes Registry.pol files in Windows' "PReg" format, with
// only the members that ChromeFuncs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Alnenix.LGP
{
    /// <summary>
    /// One [key;value;type;size;data] entry of a Registry.pol file
    /// </summary>
    public class PolEntry
    {
        public string KeyName { get; set; }
        public string ValueName { get; set; }
        /// <summary>
        /// Registry value type: 1 is REG_SZ, 4 is REG_DWORD. Other types are kept as they were read.
        /// </summary>
        public uint Type { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// The text of a REG_SZ entry, without its closing NUL
        /// </summary>
        public string StringValue
        {
            get { return Encoding.Unicode.GetString(Data).TrimEnd('\0'); }
        }
    }

    /// <summary>
    /// A Registry.pol file held in memory. Key and value names compare without regard to case.
    /// </summary>
    public class PolFile
    {
        private const uint REG_SZ = 1;
        private const uint REG_DWORD = 4;
        private const uint PolVersion = 1;
        private static readonly byte[] _signature = Encoding.ASCII.GetBytes("PReg");

        public List<PolEntry> Entries { get; private set; }

        public PolFile()
        {
            Entries = new List<PolEntry>();
        }

        /// <summary>
        /// Replaces the entry with that key and value name, or adds one
        /// </summary>
        public void SetStringValue(string keyName, string valueName, string value)
        {
            setValue(keyName, valueName, REG_SZ, Encoding.Unicode.GetBytes(value + "\0"));
        }

        /// <summary>
        /// Replaces the entry with that key and value name, or adds one
        /// </summary>
        public void SetDWORDValue(string keyName, string valueName, uint value)
        {
            setValue(keyName, valueName, REG_DWORD, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Returns the text of a value. Throws ArgumentOutOfRangeException when there is no such entry.
        /// </summary>
        public string GetStringValue(string keyName, string valueName)
        {
            int i = indexOf(keyName, valueName);
            if (i < 0) throw new ArgumentOutOfRangeException();

            return Entries[i].StringValue;
        }

        /// <summary>
        /// Removes the entry, if there is one
        /// </summary>
        public void DeleteValue(string keyName, string valueName)
        {
            int i = indexOf(keyName, valueName);
            if (i >= 0) Entries.RemoveAt(i);
        }

        /// <summary>
        /// Adds the file's entries, in the file's order, ahead of those already in memory. An entry
        /// already set in memory takes the place of the file's entry of the same key and value name.
        /// </summary>
        public void LoadFile(string path)
        {
            List<PolEntry> merged = new List<PolEntry>();

            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (!reader.ReadBytes(_signature.Length).SequenceEqual(_signature) || reader.ReadUInt32() != PolVersion)
                    throw new InvalidDataException("Not a Registry.pol file: " + path);

                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    PolEntry entry = new PolEntry();
                    expect(reader, '[');
                    entry.KeyName = readString(reader);
                    entry.ValueName = readString(reader);
                    entry.Type = reader.ReadUInt32();
                    expect(reader, ';');
                    int size = reader.ReadInt32();
                    expect(reader, ';');
                    entry.Data = reader.ReadBytes(size);
                    expect(reader, ']');

                    int i = indexOf(entry.KeyName, entry.ValueName);
                    if (i < 0)
                    {
                        merged.Add(entry);
                    }
                    else
                    {
                        merged.Add(Entries[i]);
                        Entries.RemoveAt(i);
                    }
                }
            }

            Entries.InsertRange(0, merged);
        }

        /// <summary>
        /// Writes the header and every entry to the file
        /// </summary>
        public void SaveFile(string path)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(_signature);
                writer.Write(PolVersion);

                foreach (PolEntry entry in Entries)
                {
                    writer.Write(Encoding.Unicode.GetBytes("[" + entry.KeyName + "\0;" + entry.ValueName + "\0;"));
                    writer.Write(entry.Type);
                    writer.Write(Encoding.Unicode.GetBytes(";"));
                    writer.Write(entry.Data.Length);
                    writer.Write(Encoding.Unicode.GetBytes(";"));
                    writer.Write(entry.Data);
                    writer.Write(Encoding.Unicode.GetBytes("]"));
                }
            }
        }

        private void setValue(string keyName, string valueName, uint type, byte[] data)
        {
            PolEntry entry = new PolEntry { KeyName = keyName, ValueName = valueName, Type = type, Data = data };
            int i = indexOf(keyName, valueName);

            if (i < 0)
                Entries.Add(entry);
            else
                Entries[i] = entry;
        }

        private int indexOf(string keyName, string valueName)
        {
            return Entries.FindIndex(n => string.Equals(n.KeyName, keyName, StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(n.ValueName, valueName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a UTF-16LE string up to its NUL and the ';' that follows it
        /// </summary>
        private static string readString(BinaryReader reader)
        {
            StringBuilder text = new StringBuilder();
            for (char c = (char)reader.ReadUInt16(); c != '\0'; c = (char)reader.ReadUInt16())
                text.Append(c);

            expect(reader, ';');
            return text.ToString();
        }

        private static void expect(BinaryReader reader, char delimiter)
        {
            if ((char)reader.ReadUInt16() != delimiter)
                throw new InvalidDataException("Registry.pol entry is missing '" + delimiter + "'");
        }
    }
}
