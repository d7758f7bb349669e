/*
 * Sends a three-component float vector over DarkRift as X, Y and Z, in that order. Deserialize
 * reads the same order that Serialize writes. Other types embed it through ReadSerializable and
 * Writer.Write.
 */
using DarkRift;

namespace OverShootGeneralPlugin.Base
{
    public class Vector3Network : IDarkRiftSerializable
    {
        public float X
        {
            get;
            set;
        }
        public float Y
        {
            get;
            set;
        }
        public float Z
        {
            get;
            set;
        }

        /// <summary>
        /// The parameterless constructor lets ReadSerializable&lt;Vector3Network&gt; create the
        /// instance that Deserialize then fills.
        /// </summary>
        public Vector3Network()
        {
        }
        public Vector3Network(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public void Deserialize(DeserializeEvent e)
        {
            X = e.Reader.ReadSingle();
            Y = e.Reader.ReadSingle();
            Z = e.Reader.ReadSingle();
        }

        public void Serialize(SerializeEvent e)
        {
            e.Writer.Write(X);
            e.Writer.Write(Y);
            e.Writer.Write(Z);
        }
    }
}
