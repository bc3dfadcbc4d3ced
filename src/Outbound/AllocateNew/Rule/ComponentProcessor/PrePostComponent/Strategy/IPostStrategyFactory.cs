/*
 * Creates the IPostStrategy for a pre_post_component; the strategy itself receives no record.
 */
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public interface IPostStrategyFactory
    {
        IPostStrategy CreateStrategy(pre_post_component component);
    }
}
