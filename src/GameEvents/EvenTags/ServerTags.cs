/*
 * Byte codes 1 and 2; the same-named ServerSideBalanceMode members are 0 and 1, so the two sets of
 * values do not interchange.
 */
namespace OverShootGeneralPlugin.GameEvents.EvenTags
{
    public sealed class ServerTags
    {
        public ServerTags() { }

        public static readonly byte INDIVIDUAL = 1;
        public static readonly byte BALANCED = 2;

    }
}
