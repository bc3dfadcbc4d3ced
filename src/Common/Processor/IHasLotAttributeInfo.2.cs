/*
 * Single-method contract: SetLotAttributeInfo takes a LotAttributeInfo object and returns nothing.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 继续实现该接口的流程处理器，可以通过SetLotAttributeInfo设置查寻出来的
    /// lot信息，用于lot转换
    /// 例如入库处理器实现该接口，出库和其他类二运动不实现
    ///  
    /// 查寻lot信息的位置应该写在founction里。但是当时入库外箱处理有一步业务流的处理，
    /// 需要将lot信息返回到上层，所以在接口处写此方式处理lot
    /// </summary>
    public interface IHasLotAttributeInfo
    {
        void SetLotAttributeInfo(LotAttributeInfo lotInfo);
    }
}
