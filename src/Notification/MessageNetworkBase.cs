/*
 * Base notification payload that adds a title, a text, a style code, a UseCode flag and a
 * parameter string to the network object's ID. Serialize writes the inherited data first and then
 * these five fields. Deserialize must read them in the same order and with the same types.
 */
using DarkRift;

namespace OverShootGeneralPlugin.Notification
{
    public class MessageNetworkBase : Base.NetworkObject
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool UseCode { get; set; }
        public string Parameters { get; set; }
        public ushort Style { get; set; }

        public MessageNetworkBase()
        {
        }

        public MessageNetworkBase(ushort ID, string title, string message, bool useCode, string parameters, ushort style = MessageStyles.Default) : base(ID)
        {
            this.ID = ID;
            this.Title = title;
            this.Message = message;
            this.Style = style;
            this.UseCode = useCode;
            this.Parameters = parameters;
        }
        #region

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            Title = e.Reader.ReadString();
            Message = e.Reader.ReadString();
            // Style comes before UseCode on the wire, unlike the constructor's argument order; the
            // wire order is set by these two methods alone.
            Style = e.Reader.ReadUInt16();
            UseCode = e.Reader.ReadBoolean();
            Parameters = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(Title);
            e.Writer.Write(Message);
            e.Writer.Write(Style);
            e.Writer.Write(UseCode);
            e.Writer.Write(Parameters);
        }
        #endregion
    }
}
