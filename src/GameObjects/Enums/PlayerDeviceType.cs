/*
 * Lists player device kinds with fixed explicit numbers, starting with Pc at 0.
 */
namespace OverShootGeneralPlugin.GameObjects.Enums
{
    public enum PlayerDeviceType
    {
        Pc = 0,
        Nintendo = 1,
        XBox = 2
    }
}
