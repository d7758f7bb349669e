/*
 * Separates the PlayFab service, 0, from any other service, 1.
 */
namespace OverShootGeneralPlugin.PlayFabElements.Internal
{
    public enum ServerSideServiceType
    {
        PlayfabService = 0,
        OtherService = 1
    }
}
