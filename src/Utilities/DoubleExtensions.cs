/*
 * Rounds half away from zero: 2.5 gives 3, -2.5 gives -3.
 */
namespace EvteTo.ViewClient.Utilities
{
    public static class DoubleExtensions
    {
        public static int ToInt32(this double value)
        {
            return (value > 0) ? (int)(value + 0.5) : (int)(value - 0.5);
        }
    }
}
