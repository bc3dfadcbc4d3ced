/*
 * Declares a post-processing strategy with one parameterless Process call that returns nothing.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public interface IPostStrategy
    {
        void Process();
    }
}
