/*
 * Process takes no arguments and returns nothing, so whatever it needs must be set through Init
 * with a pre_post_component beforehand.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    /// <summary>
    /// 预后处理模式
    /// </summary>
    public interface IPostMode
    {
        void Init(pre_post_component component);
        void Process();
    }
}
