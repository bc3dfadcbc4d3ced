/*
 * Declares a factory that builds an IPostMode for one pre_post_component.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    public interface IPostModeFactory
    {
        IPostMode CreateMode(pre_post_component component);
    }
}
