/*
 * A notification message that adds nothing to MessageNetworkBase: both overrides only call the
 * base, so it travels with the same field layout and differs only by its type.
 */
using DarkRift;

namespace OverShootGeneralPlugin.Notification
{
    public class CalloutMessage : MessageNetworkBase
    {
        public CalloutMessage()
        {
        }

        public CalloutMessage(ushort ID, string title, string message, bool useCode, string parameters, ushort style = MessageStyles.Default) : base(ID, title, message, useCode, parameters, style)
        {
        }
        #region

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
        }
        #endregion
    }
}
