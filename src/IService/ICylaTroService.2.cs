using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.CylaTro;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// CylaTro业务接口
    /// </summary>
    public interface ICylaTroService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 装配单创建
        /// </summary>
        /// <param name="AssemblyOrders"></param>
        /// <returns></returns>
        List<SyncResult> CreateAssemblyOrders(List<AssemblyOrderEditDTO> AssemblyOrders);
#endif

        /// <summary>
        /// 查询用
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        List<AssemblyOrderQueryDTO> GetAssemblyOrder(SearchParameters parameters);

        /// <summary>
        /// 打印使用
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        CylaTroAssemblySerialQtyQuery GetAssemblySerialQty(string id);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 组装完成
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="receiveds"></param>
        /// <param name="lotAttr"></param>
        /// <returns></returns>
        void ExeAssemblyOrder(string assemblyId, List<AssemblyOrderReceivedReqeustDTO> receiveds, LotAttributeEditDTO lotAttr);
#endif

        /// <summary>
        /// 查询制令单序列号及子ID是否绑定完成
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        bool SerialIsBingdingComplete(AssemblySerialDetailEditDTO data);
    }
}
