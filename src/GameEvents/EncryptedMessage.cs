/*
 * Wraps an inner message buffer so that its bytes travel encrypted through the stored client's
 * EncryptData and DencryptData. On the wire the message holds the base fields, then a key tag,
 * then the plain size, then the encrypted bytes. The size lets Deserialize trim the decrypted body
 * back to the inner message's length. Serialize and Deserialize both call the stored client, so it
 * has to be set before either of them runs.
 */
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.Utils;
using System;
using System.IO;
using System.Linq;
using DarkRift;
using DarkRift.Server;

namespace OverShootGeneralPlugin.GameEvents
{
    public class EncryptedMessage : NetworkObject
    {
        public ushort KeyTag { get; set; }
        public ushort MessageSize { get; set; }
        public IMessageBuffer Message { get; set; }
        private byte[] MessageBody { get; set; }
        private IClient client;

        public EncryptedMessage() : base() { }
        public EncryptedMessage(IClient client, ushort keytag, IMessageBuffer message) : base(0)
        {
            this.client = client;
            this.KeyTag = keytag;
            this.Message = message;
        }
        public EncryptedMessage(IClient client, ushort keytag, string type, byte[] message) : base(0)
        {
            this.client = client;
            this.KeyTag = keytag;
            this.MessageBody = message;
            // Convert.ToUInt16 throws OverflowException for a body longer than 65535 bytes, which
            // keeps the size inside the 16-bit field.
            this.MessageSize = Convert.ToUInt16(message.Length);
            this.Message = this.BytesToMessage();
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.KeyTag = e.Reader.ReadUInt16();
            this.MessageSize = e.Reader.ReadUInt16();
            byte[] body = this.client.DencryptData(e.Reader.ReadBytes());
            // A decrypted body shorter than the declared size is rejected. A longer body is kept
            // and trimmed later: 320 decrypted bytes with a declared size of 300 give a 300-byte
            // message.
            if (body == null || body.Length < this.MessageSize)
                throw new EndOfStreamException("The message body is shorter than the declared message size.");
            this.MessageBody = body;
            this.Message = this.BytesToMessage();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.KeyTag);
            // The size written here is the buffer's Count, which Deserialize later uses to trim
            // the decrypted body.
            e.Writer.Write(Convert.ToUInt16(this.Message.Count));
            e.Writer.Write(this.client.EncryptData(this.MessageToBytes()));
        }

        public IMessageBuffer GetEmbeddedMessage()
        {
            return this.BytesToMessage();
        }

        /// <summary>
        /// Copies the first MessageSize bytes of MessageBody into a new buffer whose Count equals
        /// that size. Each call returns a separate buffer, so GetEmbeddedMessage never hands back
        /// the Message instance itself.
        /// </summary>
        private IMessageBuffer BytesToMessage()
        {
            IMessageBuffer buffer = MessageBuffer.Create(this.MessageSize);
            buffer.Count = this.MessageSize;
            Buffer.BlockCopy(this.MessageBody, 0 , buffer.Buffer, 0, this.MessageSize);
            return buffer;
        }

        private byte[] MessageToBytes()
        {
            return this.Message.Buffer;
        }

        /// <summary>
        /// Static form of the same copy for any byte array. The array must hold at least size
        /// bytes, or Buffer.BlockCopy throws ArgumentException.
        /// </summary>
        public static IMessageBuffer BytesToMessage(byte[] buffer, ushort size)
        {
            IMessageBuffer b = MessageBuffer.Create(size);
            b.Count = size;
            Buffer.BlockCopy(buffer, 0, b.Buffer, 0, size);
            return b;
        }
    }
}
