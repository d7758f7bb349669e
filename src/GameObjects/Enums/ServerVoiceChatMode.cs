/*
 * Voice chat scopes numbered 0 to 3, from Friends through Muted, with explicit values.
 */
namespace OverShootGeneralPlugin.GameObjects.Enums
{
    public enum ServerVoiceChatMode
    {
        Friends = 0,
        Race = 1,
        Everyone = 2,
        Muted = 3
    }
}
