using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 生产报损单Service
    /// </summary>
    public interface IProduceScrapService
    {
        /// <summary>
        /// 按查询条件获取查询结果集
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ProduceScrapQueryDTO> GetQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 根据Id获取详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        ProduceScrapEditDTO GetProduceScrap(string id);

        /// <summary>
        /// 获取损失单明细
        /// </summary>
        /// <param name="parDto"></param>
        /// <returns></returns>
        ProduceScrapLossDetailEditDTO GetProduceScrapLossDetailEditDTO(ProduceScrapLossDetailEditDTO parDto);
        /// <summary>
        /// 获取不良品明细
        /// </summary>
        /// <param name="parDto"></param>
        /// <returns></returns>
        ProduceScrapRejectsEditDTO GetProduceScrapRejectsEditDTO(ProduceScrapRejectsEditDTO parDto);
        /// <summary>
        /// 更根据查询条件获取不良品明细内容
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ProduceScrapRejectsQueryDTO> GetProduceScrapRejectsQueryModeList(SearchParameters searchParameters);
        /// <summary>
        /// 更根据查询条件获取损失明细内容
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ProduceScrapLossDetailQueryDTO> GetProduceScrapLossDetailQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 根据Id获取生产报损单数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        produce_scrap GetOrderById(string id);

        /// <summary>
        /// 保存生产报损单
        /// </summary>
        /// <param name="orderEditDTO"></param>
        /// <returns></returns>
        string SaveProduceScrap(ProduceScrapEditDTO orderEditDTO);

        /// <summary>
        /// 批量删除生产报损单
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> DeleteOrder(List<string> ids);
        /// <summary>
        /// 批量删除不良品明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> DeleteRejectsDetail(string id, List<decimal> lineIds);
        /// <summary>
        /// 批量校验生产损失单
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> Verify(List<string> ids);

        /// <summary>
        /// 批量取消校验损失单
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> CancelVerify(List<string> ids);
        /// <summary>
        /// 批量确认生产报损单
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> Confirm(List<string> ids);
        /// <summary>
        /// 保存生产报损单损失数量信息
        /// </summary>
        /// <param name="lossDetailDto"></param>
        /// <returns></returns>
        string SaveLossDetail(ProduceScrapLossDetailEditDTO lossDetailDto);
        /// <summary>
        /// 保存生产报损单不良品信息
        /// </summary>
        /// <param name="rejectsDetailDto"></param>
        /// <returns></returns>
        string SaveRejectsDetail(ProduceScrapRejectsEditDTO rejectsDetailDto);

      
        /// <summary>
        /// 不良品导入扣账
        /// </summary>
        /// <returns></returns>
        List<object> SaveImportProduceScrapInfo(string id, string operation, List<object>  productScrapList);

    }
}
