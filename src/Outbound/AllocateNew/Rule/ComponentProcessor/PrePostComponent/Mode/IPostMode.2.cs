/*
 * Declares a post-processing mode that takes a pre_post_component through Init and runs through
 * Process.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    public interface IPostMode
    {
        void Init(pre_post_component component);

        void Process();
    }
}
