/*
 * Tick returns true on every 25th call, counting from the first.
 */
namespace LateJoin
{
    internal sealed class Pace
    {
        private int count;

        internal bool Tick()
        {
            return (++count % 25) == 0;
        }
    }
}
