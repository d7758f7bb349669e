// Stand-in for the DarkRift 2 networking library (namespace DarkRift), which no registry here
// serves: only the members that src/ calls, written from those callers. Values are written
// big-endian; strings and byte arrays carry a 4-byte length before their bytes.
using System;
using System.Collections.Generic;
using System.Text;

namespace DarkRift
{
    public interface IDarkRiftSerializable
    {
        void Serialize(SerializeEvent e);
        void Deserialize(DeserializeEvent e);
    }

    public class SerializeEvent
    {
        public DarkRiftWriter Writer { get; }

        public SerializeEvent(DarkRiftWriter writer)
        {
            Writer = writer;
        }
    }

    public class DeserializeEvent
    {
        public DarkRiftReader Reader { get; }

        public DeserializeEvent(DarkRiftReader reader)
        {
            Reader = reader;
        }
    }

    /// <summary>
    /// Accepted and ignored: the loopback transport is TCP and delivers everything.
    /// </summary>
    public enum SendMode
    {
        Unreliable,
        Reliable,
        Unsafe
    }

    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public class DarkRiftWriter : IDisposable
    {
        private readonly List<byte> bytes = new List<byte>();

        public static DarkRiftWriter Create()
        {
            return new DarkRiftWriter();
        }

        internal byte[] ToArray()
        {
            return bytes.ToArray();
        }

        private void WriteBigEndian(ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
            {
                bytes.Add((byte)(value >> (8 * i)));
            }
        }

        public void Write(byte value) { bytes.Add(value); }
        public void Write(bool value) { bytes.Add(value ? (byte)1 : (byte)0); }
        public void Write(short value) { WriteBigEndian((ushort)value, 2); }
        public void Write(ushort value) { WriteBigEndian(value, 2); }
        public void Write(int value) { WriteBigEndian((uint)value, 4); }
        public void Write(ulong value) { WriteBigEndian(value, 8); }
        public void Write(float value) { WriteBigEndian((uint)BitConverter.SingleToInt32Bits(value), 4); }

        public void Write(byte[] value)
        {
            Write(value.Length);
            bytes.AddRange(value);
        }

        public void Write(string value)
        {
            Write(Encoding.UTF8.GetBytes(value));
        }

        public void Write<T>(T value) where T : IDarkRiftSerializable
        {
            value.Serialize(new SerializeEvent(this));
        }

        /// <summary>
        /// Does nothing here, whereas DarkRift's writer goes back to its object pool when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DarkRiftReader : IDisposable
    {
        private readonly byte[] data;
        private int position;

        internal DarkRiftReader(byte[] data)
        {
            this.data = data;
        }

        private ulong ReadBigEndian(int size)
        {
            if (position + size > data.Length)
            {
                throw new System.IO.EndOfStreamException("Read past the end of the message.");
            }
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | data[position++];
            }
            return value;
        }

        public byte ReadByte() { return (byte)ReadBigEndian(1); }
        public bool ReadBoolean() { return ReadBigEndian(1) != 0; }
        public short ReadInt16() { return (short)ReadBigEndian(2); }
        public ushort ReadUInt16() { return (ushort)ReadBigEndian(2); }
        public int ReadInt32() { return (int)ReadBigEndian(4); }
        public ulong ReadUInt64() { return ReadBigEndian(8); }
        public float ReadSingle() { return BitConverter.Int32BitsToSingle((int)ReadBigEndian(4)); }

        public byte[] ReadBytes()
        {
            int length = ReadInt32();
            if (length < 0 || position + length > data.Length)
            {
                throw new System.IO.EndOfStreamException("Read past the end of the message.");
            }
            byte[] value = new byte[length];
            Array.Copy(data, position, value, 0, length);
            position += length;
            return value;
        }

        public string ReadString()
        {
            return Encoding.UTF8.GetString(ReadBytes());
        }

        public T ReadSerializable<T>() where T : IDarkRiftSerializable, new()
        {
            T value = new T();
            value.Deserialize(new DeserializeEvent(this));
            return value;
        }

        public void Dispose()
        {
        }
    }

    public interface IMessageBuffer
    {
        byte[] Buffer { get; }
        int Count { get; set; }
    }

    public class MessageBuffer : IMessageBuffer
    {
        public byte[] Buffer { get; private set; }
        public int Count { get; set; }

        public static MessageBuffer Create(int minimumLength)
        {
            // The array here is exactly minimumLength long, and Frames.Read relies on that when it
            // sets Count to Buffer.Length; DarkRift's may hand out a longer pooled array.
            return new MessageBuffer { Buffer = new byte[minimumLength] };
        }
    }

    /// <summary>
    /// A tag and a body. GetReader reads the body from its start each time it is called.
    /// </summary>
    public class Message : IDisposable
    {
        public ushort Tag { get; set; }
        private byte[] body;

        private Message(ushort tag, byte[] body)
        {
            Tag = tag;
            this.body = body;
        }

        public static Message Create<T>(ushort tag, T obj) where T : IDarkRiftSerializable
        {
            using (DarkRiftWriter writer = DarkRiftWriter.Create())
            {
                writer.Write(obj);
                return new Message(tag, writer.ToArray());
            }
        }

        /// <summary>
        /// Reads back what ToBuffer holds: a 2-byte big-endian tag, then the body.
        /// </summary>
        public static Message Create(IMessageBuffer buffer, bool isPingMessage)
        {
            byte[] body = new byte[buffer.Count - 2];
            Array.Copy(buffer.Buffer, 2, body, 0, body.Length);
            return new Message((ushort)((buffer.Buffer[0] << 8) | buffer.Buffer[1]), body);
        }

        public IMessageBuffer ToBuffer()
        {
            MessageBuffer buffer = MessageBuffer.Create(body.Length + 2);
            buffer.Buffer[0] = (byte)(Tag >> 8);
            buffer.Buffer[1] = (byte)Tag;
            Array.Copy(body, 0, buffer.Buffer, 2, body.Length);
            buffer.Count = body.Length + 2;
            return buffer;
        }

        public DarkRiftReader GetReader()
        {
            return new DarkRiftReader(body);
        }

        /// <summary>
        /// Empty here, so a disposed message can still be read and sent; DarkRift's Dispose returns
        /// the message to its pool, and after that the message must not be used.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace DarkRift
{
    /// <summary>
    /// The loopback framing of both ends: a 4-byte big-endian length, then the message's buffer.
    /// </summary>
    internal static class Frames
    {
        /// <summary>
        /// Writes one frame; false when the stream is closed.
        /// </summary>
        internal static bool TryWrite(System.IO.Stream stream, Message message)
        {
            IMessageBuffer buffer = message.ToBuffer();
            byte[] frame = new byte[4 + buffer.Count];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame, buffer.Count);
            Array.Copy(buffer.Buffer, 0, frame, 4, buffer.Count);
            try
            {
                lock (stream)
                {
                    stream.Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Hands on each frame read, in order, until the stream closes or breaks.
        /// </summary>
        internal static void ReadAll(System.IO.Stream stream, Action<Message> received)
        {
            try
            {
                Message message;
                while ((message = Read(stream)) != null)
                {
                    received(message);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null once the other end has closed the stream.
        /// </summary>
        private static Message Read(System.IO.Stream stream)
        {
            byte[] length = new byte[4];
            if (!Fill(stream, length))
            {
                return null;
            }
            MessageBuffer buffer = MessageBuffer.Create(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(length));
            buffer.Count = buffer.Buffer.Length;
            return Fill(stream, buffer.Buffer) ? Message.Create(buffer, false) : null;
        }

        private static bool Fill(System.IO.Stream stream, byte[] target)
        {
            int read = 0;
            while (read < target.Length)
            {
                int n = stream.Read(target, read, target.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }
    }
}
