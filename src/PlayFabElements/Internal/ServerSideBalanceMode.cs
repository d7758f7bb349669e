/*
 * Balance modes numbered 0 to 2; ServerTags uses 1 and 2 for similarly named modes.
 */
namespace OverShootGeneralPlugin.PlayFabElements.Internal
{
    public enum ServerSideBalanceMode
    {
        Individual = 0,
        Balanced = 1,
        Mixed = 2
    }
}
