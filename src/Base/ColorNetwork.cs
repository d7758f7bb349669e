/*
 * Carries an RGB colour as three floats over the network. Serialize writes R, G and B in that
 * order, and Deserialize reads them back in the same order, so the two methods must change
 * together. No range is checked, so any float value is sent as it is.
 */
using DarkRift;

namespace OverShootGeneralPlugin.Base
{
    public class ColorNetwork : IDarkRiftSerializable
    {
        public float R
        {
            get;
            set;
        }
        public float G
        {
            get;
            set;
        }
        public float B
        {
            get;
            set;
        }

        public ColorNetwork()
        {

        }
        public ColorNetwork(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }
        public void Deserialize(DeserializeEvent e)
        {
            R = e.Reader.ReadSingle();
            G = e.Reader.ReadSingle();
            B = e.Reader.ReadSingle();
        }

        public void Serialize(SerializeEvent e)
        {
            e.Writer.Write(R);
            e.Writer.Write(G);
            e.Writer.Write(B);
        }
    }
}
