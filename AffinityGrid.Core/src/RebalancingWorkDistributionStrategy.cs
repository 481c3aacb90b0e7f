/*
 * Declares an internal subclass that inherits all behaviour from BasicAffinityRoundRobin
 * unchanged.
 */
namespace AffinityGrid.Core
{
    internal class RebalancingWorkDistributionStrategy : BasicAffinityRoundRobin
    {
        public RebalancingWorkDistributionStrategy()
        {
        }
    }
}
