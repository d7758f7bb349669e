/*
 * Internal class with only an empty constructor; it holds no state.
 */
namespace OverShootGeneralPlugin.Utils
{
    class ConsoleUtils
    {
        public ConsoleUtils()
        {

        }
    }
}
