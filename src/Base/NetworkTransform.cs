/*
 * Extends NetworkObject with a position and a rotation, each a three-float Vector3Network. The
 * wire order is ID, then Position, then Rotation, and Deserialize must read in exactly the order
 * that Serialize writes.
 */
using DarkRift;
using System;

namespace OverShootGeneralPlugin.Base
{
    public class NetworkTransform : NetworkObject
    {
        public Vector3Network Position
        {
            get;
            set;
        }
        public Vector3Network Rotation
        {
            get;
            set;
        }

        public NetworkTransform()
        {

        }
        public NetworkTransform(UInt16 ID, Vector3Network position, Vector3Network rotation) : base(ID)
        {
            Position = position;
            Rotation = rotation;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            // The base call consumes the ID first, so that the two vectors are read from the right
            // place in the stream.
            base.Deserialize(e);
            Position = e.Reader.ReadSerializable<Vector3Network>();
            Rotation = e.Reader.ReadSerializable<Vector3Network>();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(Position);
            e.Writer.Write(Rotation);
        }
    }
}
