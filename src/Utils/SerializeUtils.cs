/*
 * Writes and reads one boxed value of seven primitive types through DarkRift. No type marker is
 * written, so ReadArgument must be given the type that was written. For example, an int read back
 * as a ushort consumes the wrong number of bytes and shifts every later read.
 */
using DarkRift;
using System;

namespace OverShootGeneralPlugin.Utils
{
    public sealed class SerializeUtils
    {
        private SerializeUtils()
        {
        }

        public static void WriteArgument(DarkRiftWriter writer, object value)
        {
            // Only these exact types are accepted. A long or double is not converted but reaches
            // the final throw, and a null value matches nothing and fails there when GetType is
            // called.
            if (value is int i) writer.Write(i);
            else if (value is short s) writer.Write(s);
            else if (value is ushort us) writer.Write(us);
            else if (value is float f) writer.Write(f);
            else if (value is string s2) writer.Write(s2);
            else if (value is bool b) writer.Write(b);          
            else if (value is byte b2) writer.Write(b2);

            else throw new Exception($"Argument type \"{value.GetType()}\" not supported");
        }
        public static object ReadArgument(DarkRiftReader reader, System.Type dataType)
        {
            object data;

            if (dataType == typeof(int)) data = reader.ReadInt32();
            else if (dataType == typeof(short)) data = reader.ReadInt16();
            else if (dataType == typeof(ushort)) data = reader.ReadUInt16();
            else if (dataType == typeof(float)) data = reader.ReadSingle();
            else if (dataType == typeof(string)) data = reader.ReadString();
            else if (dataType == typeof(bool)) data = reader.ReadBoolean();
            else if (dataType == typeof(byte)) data = reader.ReadByte();
            else throw new Exception($"Argument type \"{dataType.Name}\" not supported");

            return data;
        }
    }
}
