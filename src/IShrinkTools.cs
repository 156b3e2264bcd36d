/*
 * Contract with a single parameterless Shrink operation that returns nothing.
 */
namespace PELDEBEX.ServerCluster.Personal.ShrinkTools
{
    public interface IShrinkTools
    {
        void Shrink();
    }
}
