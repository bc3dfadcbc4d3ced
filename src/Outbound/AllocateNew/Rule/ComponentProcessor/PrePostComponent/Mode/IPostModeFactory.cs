/*
 * Maps a pre_post_component record to the IPostMode object that handles it.
 */
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    public interface IPostModeFactory
    {
        IPostMode CreateMode(pre_post_component component);
    }
}
