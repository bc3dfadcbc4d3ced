/*
 * Validates and supplies an inventory assignment method for each VAS order detail that is passed
 * in.
 */
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// VAS-加工-备库存分配方式提供者
    ///
    /// 所有属性都是lazy
    /// </summary>
    public interface IVasOrderDetailAssignInvDataProvide
    {
        void Validate();

        IAssignInv GetAssignInv(vas_order_detail detail);
    }
}
