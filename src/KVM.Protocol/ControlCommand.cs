/*
 * Serialises and parses control protocol packets by reflection. Every concrete ControlCommand
 * subclass in the assembly is registered once under its Command and SubCommand bytes, so Parse can
 * choose the class from the first two bytes of a packet. ToBytes writes the header and then walks
 * the settable public properties with Write. Parse reads the header and fills a new instance with
 * Read, which must visit the properties in the same order and with the same encodings. Properties
 * of other class types are written and read recursively as their own property lists, in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace KVM.Protocol
{
    /// <summary>
    /// What CommandFactory makes and KvmProtocol sends.
    /// </summary>
    public interface ITransceiveable
    {
        byte[] ToBytes();
    }

    /// <summary>
    /// A packet of the control protocol: command byte, sub-command byte, the extender id (8 bytes, little endian),
    /// then the public settable properties of the concrete class in declaration order.
    /// </summary>
    public abstract class ControlCommand : ITransceiveable
    {
        /// <summary>
        /// This is the first byte of every packet; each subclass returns one of these values from
        /// Command.
        /// </summary>
        public const byte GetRequest = 1;
        public const byte SetRequest = 2;
        public const byte Response = 3;
        public const byte InformRequest = 4;

        /// <summary>
        /// Built once when the class is first used. Each non-abstract subclass is created with its
        /// parameterless constructor only to read its two bytes. Two subclasses with the same
        /// (Command, SubCommand) pair make ToDictionary throw, so every pair must be unique across
        /// the assembly.
        /// </summary>
        private static readonly Dictionary<(byte, byte), Type> Kinds = typeof(ControlCommand).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(ControlCommand)) && !t.IsAbstract)
            .Select(t => (ControlCommand)Activator.CreateInstance(t))
            .ToDictionary(c => (c.Command, c.SubCommand), c => c.GetType());

        public abstract byte Command { get; }
        public abstract byte SubCommand { get; }
        /// <summary>
        /// Written as the 8 bytes after the two header bytes. Fields leaves it out, so it is not
        /// written a second time.
        /// </summary>
        public ulong DeviceID { get; set; }

        public byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(Command);
                    writer.Write(SubCommand);
                    writer.Write(DeviceID);
                    // The header takes 10 bytes (command, sub-command, DeviceID), and the
                    // properties follow it.
                    Write(writer, this);
                    // Flush before ToArray so that everything given to the writer is in the
                    // stream.
                    writer.Flush();
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads a packet; null when it is not one of the known commands.
        /// </summary>
        public static ControlCommand Parse(byte[] data)
        {
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    // The tuple's elements are evaluated left to right, so command is read before
                    // sub-command. An unknown pair returns null without reading any further.
                    if (!Kinds.TryGetValue((reader.ReadByte(), reader.ReadByte()), out var type))
                    {
                        return null;
                    }
                    var command = (ControlCommand)Activator.CreateInstance(type);
                    // DeviceID is read here and not by Read, because Fields excludes it.
                    command.DeviceID = reader.ReadUInt64();
                    Read(reader, command);
                    return command;
                }
            }
            catch (EndOfStreamException)
            {
                // Data that ends before the class's properties are all read throws
                // EndOfStreamException, and the result is null, as for an unknown command. Bytes
                // left over at the end are ignored.
                return null;
            }
        }

        /// <summary>
        /// Only public properties with a public setter take part, and DeviceID and interface-typed
        /// properties are excluded. That is why Command and SubCommand, which have no setter, are
        /// never written. Write and Read both order by metadata token, so they walk the properties
        /// in the same sequence.
        /// </summary>
        private static IEnumerable<PropertyInfo> Fields(object o) => o.GetType().GetProperties()
            .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null && p.Name != nameof(DeviceID) && !p.PropertyType.IsInterface)
            .OrderBy(p => p.MetadataToken);

        private static void Write(BinaryWriter writer, object o)
        {
            foreach (var p in Fields(o))
            {
                object v = p.GetValue(o);
                // The switch is on the runtime value. A null reference matches no type pattern and
                // falls to default, where the declared type decides what is written.
                switch (v)
                {
                    case bool b:
                        writer.Write(b);
                        break;
                    case byte b:
                        writer.Write(b);
                        break;
                    case ushort u:
                        writer.Write(u);
                        break;
                    case int i:
                        writer.Write(i);
                        break;
                    case uint u:
                        writer.Write(u);
                        break;
                    case ulong u:
                        writer.Write(u);
                        break;
                    case Enum e:
                        // Enums are written as 4 bytes, whatever their underlying type, to match
                        // ReadUInt32 in Read.
                        writer.Write(Convert.ToUInt32(e));
                        break;
                    case byte[] bytes:
                        // Arrays are preceded by their element count as a 4-byte int, which Read
                        // takes back with ReadInt32.
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                        break;
                    case string[] strings:
                        writer.Write(strings.Length);
                        foreach (var s in strings)
                        {
                            // A null element is written as an empty string, so it reads back as ""
                            // and not as null.
                            writer.Write(s ?? "");
                        }
                        break;
                    default:
                        if (p.PropertyType == typeof(string))
                        {
                            // A null string is written as empty. BinaryWriter puts the string's
                            // byte length before it, which ReadString expects.
                            writer.Write((string)v ?? "");
                        }
                        else if (p.PropertyType == typeof(byte[]) || p.PropertyType == typeof(string[]))
                        {
                            // A null array is written as count 0, so it reads back as an empty
                            // array.
                            writer.Write(0);
                        }
                        else
                        {
                            // Any other type is treated as a nested object whose properties are
                            // written in place. A null value is replaced by a new default
                            // instance, so the layout still has that object's fields. Example:
                            // ResponseGetRequestVsfSetup writes all of ScalableMonitor's fields
                            // one after another.
                            Write(writer, v ?? Activator.CreateInstance(p.PropertyType));
                        }
                        break;
                }
            }
        }

        private static void Read(BinaryReader reader, object o)
        {
            foreach (var p in Fields(o))
            {
                Type t = p.PropertyType;
                object v;
                if (t == typeof(bool))
                {
                    v = reader.ReadBoolean();
                }
                else if (t == typeof(byte))
                {
                    v = reader.ReadByte();
                }
                else if (t == typeof(ushort))
                {
                    v = reader.ReadUInt16();
                }
                else if (t == typeof(int))
                {
                    v = reader.ReadInt32();
                }
                else if (t == typeof(uint))
                {
                    v = reader.ReadUInt32();
                }
                else if (t == typeof(ulong))
                {
                    v = reader.ReadUInt64();
                }
                else if (t.IsEnum)
                {
                    // This mirrors Write's 4-byte encoding of enums.
                    v = Enum.ToObject(t, reader.ReadUInt32());
                }
                else if (t == typeof(string))
                {
                    v = reader.ReadString();
                }
                else if (t == typeof(byte[]))
                {
                    // Reads the 4-byte count, then that many bytes. ReadBytes returns a shorter
                    // array, without throwing, if the data ends early.
                    v = reader.ReadBytes(reader.ReadInt32());
                }
                else if (t == typeof(string[]))
                {
                    v = Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToArray();
                }
                else
                {
                    // A nested type needs a public parameterless constructor. It is filled
                    // recursively in the same order that Write used.
                    v = Activator.CreateInstance(t);
                    Read(reader, v);
                }
                p.SetValue(o, v);
            }
        }
    }
}
