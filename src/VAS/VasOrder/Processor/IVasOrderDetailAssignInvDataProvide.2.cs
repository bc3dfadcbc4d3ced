/*
 * Validates its data and returns an inventory assigner for each vas order detail; unlike the
 * disassembly variant, GetAssignInv takes the detail as an argument.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderDetailAssignInvDataProvide
    {
        /// <summary>
        /// 校验数据
        /// </summary>
        void Validate();

        /// <summary>
        /// 获取库存分配器
        /// </summary>
        /// <returns></returns>
        IAssignInv GetAssignInv(vas_order_detail detail);
    }
}
