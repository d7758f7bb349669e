/*
 * Base for networked objects that carry a ushort ID. The subclasses here override Serialize and
 * Deserialize and call the base first, so the ID leads their payload.
 */
using DarkRift;
using System;

namespace OverShootGeneralPlugin.Base
{
    public class NetworkObject : IDarkRiftSerializable
    {
        public UInt16 ID
        {
            get;
            set;
        }

        public NetworkObject()
        {

        }
        public NetworkObject(UInt16 ID)
        {
            this.ID = ID;
        }
        public virtual void Deserialize(DeserializeEvent e)
        {
            ID = e.Reader.ReadUInt16();
        }

        public virtual void Serialize(SerializeEvent e)
        {
            e.Writer.Write(ID);
        }
    }
}
