using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for production scrap orders. Each order has loss detail rows and rejects detail
    /// rows. Its lifecycle is save, then Verify or CancelVerify, then Confirm. The batch actions
    /// return a result for each ID, so a failure on one order does not hide the outcome for the
    /// others. The child getters take a partly filled DTO as the lookup key. Save returns a string.
    /// Import takes an order ID, an operation string and untyped rows, and returns a list of
    /// objects.
    /// </summary>
    public interface IProduceScrapService
    {

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ProduceScrapQueryDTO> GetQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 获得编辑信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        ProduceScrapEditDTO GetProduceScrap(string id);

        /// <summary>
        /// 获取子单信息
        /// </summary>
        /// <param name="parDto"></param>
        /// <returns></returns>
        ProduceScrapLossDetailEditDTO GetProduceScrapLossDetailEditDTO(ProduceScrapLossDetailEditDTO parDto);

        /// <summary>
        /// 获取子单信息
        /// </summary>
        /// <param name="parDto"></param>
        /// <returns></returns>
        ProduceScrapRejectsEditDTO GetProduceScrapRejectsEditDTO(ProduceScrapRejectsEditDTO parDto);

         /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ProduceScrapRejectsQueryDTO> GetProduceScrapRejectsQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ProduceScrapLossDetailQueryDTO> GetProduceScrapLossDetailQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 获取主单据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        produce_scrap GetOrderById(string id);

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="orderEditDTO"></param>
        /// <returns></returns>
        string SaveProduceScrap(ProduceScrapEditDTO orderEditDTO);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> DeleteOrder(List<string> ids);


        /// <summary>
        /// 删除报损子单
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteRejectsDetail(string id, List<decimal> lineIds);


        /// <summary>
        /// 核查
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> Verify(List<string> ids);

        /// <summary>
        /// 取消核查
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> CancelVerify(List<string> ids);

        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> Confirm(List<string> ids);


        /// <summary>
        /// 保存加工损耗子单
        /// </summary>
        /// <param name="lossDetailDto"></param>
        /// <returns></returns>
        string SaveLossDetail(ProduceScrapLossDetailEditDTO lossDetailDto);

        /// <summary>
        /// 保存报损子单
        /// </summary>
        /// <param name="rejectsDetailDto"></param>
        /// <returns></returns>
        string SaveRejectsDetail(ProduceScrapRejectsEditDTO rejectsDetailDto);

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="productScrapList"></param>
        /// <returns></returns>
        List<object> SaveImportProduceScrapInfo(string id, string operation, List<object> productScrapList);
    }
}
