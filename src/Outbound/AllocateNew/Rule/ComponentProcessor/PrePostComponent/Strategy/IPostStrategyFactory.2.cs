/*
 * Declares a factory that builds an IPostStrategy for one pre_post_component.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public interface IPostStrategyFactory
    {
        IPostStrategy CreateStrategy(pre_post_component component);
    }
}
