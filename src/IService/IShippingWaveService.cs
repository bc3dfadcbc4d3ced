using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// The wave service keeps state between calls: Template, Order, AllOrderIds, AllDetails and
    /// FailResults are set by earlier calls such as SetOptions or ExecWave and read by later ones.
    /// </summary>
    public interface IShippingWaveService
    {
        /// <summary>
        /// 查询配货客户
        /// </summary>
        List<distribute_customer> DistributeCustomers { get; }
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<WaveQueryDTO> Search(SearchParameters search);
        /// <summary>
        /// 查询明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> SearchDetail(SearchParameters search);
        /// <summary>
        /// 查询波次明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> GetDetails(string waveId);
        /// <summary>
        /// 查询波次明细
        /// </summary>
        /// <param name="waveIds"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> GetAllDetails(List<string> waveIds);
        /// <summary>
        /// 查询波次明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> GetDetails(string waveId, List<string> shippingOrderIds);
        /// <summary>
        /// 查询波次明细
        /// </summary>
        /// <param name="waveIds"></param>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> GetAllDetails(List<string> waveIds, List<string> shippingOrderIds);
        /// <summary>
        /// 获取派货客户列表
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<DistributeCustomerQueryDTO> GetDistributeCustomers(string waveId);
        /// <summary>
        /// 获取波次模板列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<WaveTemplateQueryDTO> GetWaveTemplateList(SearchParameters search);
        /// <summary>
        /// 关闭波次单
        /// </summary>
        /// <param name="waveids"></param>
        /// <returns></returns>
        List<SyncResult> CloseWave(string waveids);
        /// <summary>
        /// 关闭波次单2
        /// </summary>
        List<SyncResult> NewCloseWave(string waveids);
        /// <summary>
        /// 关闭波次单
        /// </summary>
        /// <param name="waveIds"></param>
        /// <returns></returns>
        List<SyncResult> CloseWave(List<string> waveIds);
        /// <summary>
        /// 指派拣货人员
        /// </summary>
        /// <param name="status"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        WaveQueryDTO AssignPickBy(List<string> status, string userId);
        /// <summary>
        /// 波次备货
        /// </summary>
        /// <param name="waveId"></param>
        void Stockup(string waveId);
        /// <summary>
        /// 波次备货收敛
        /// </summary>
        /// <param name="waveIDs"></param>
        /// <returns></returns>
        List<SyncResult> WaveAssignLocConverge(List<string> waveIDs);
        /// <summary>
        /// 创建波次拣货任务
        /// </summary>
        /// <param name="waveId"></param>
        void CreatePickTask(string waveId);

        /// <summary>
        /// 撤销创建拣货任务
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="tasks">待撤销的任务列表，参数可空</param>
        void CancelPickTask(string waveId, List<wave_pick_task> tasks = null);
        /// <summary>
        /// 波次订单撤回包装
        /// </summary>
        /// <param name="orderids"></param>
        /// <returns></returns>
        List<SyncResult> WaveRecallOrder(List<string> orderids);
        /// <summary>
        /// 创建波次拣货任务，筛选出来的订单进行
        /// </summary>
        void SetOptions(WaveStockupOptions options);

        /// <summary>
        /// Overload that takes general wave options, as opposed to the stock-up options above.
        /// </summary>
        void SetOptions(WaveOptions options);

        /// <summary>
        /// Returns the waves that are still open.
        /// </summary>
        List<wave> SearchOpenWaves();

        /// <summary>
        /// Searches waves using the parameters together with a raw SQL where fragment that is added
        /// to the query.
        /// </summary>
        List<wave> SearchWaves(SearchParameters search, string sqlWhere);

        /// <summary>
        /// Query-model search that only returns waves whose flow status is in the given list.
        /// </summary>
        List<wave> Search(QueryModel search, List<int> partFlowStatus);

        /// <summary>
        /// 执行波次规则/波次策略，分两次执行，分别执行上层策略和用户设置策略
        /// </summary>
        /// <param name="waveTemplateId">模板ID</param>
        /// <param name="isNew"></param>
        List<string> ExecWave(string waveTemplateId, bool isNew = false);

        /// <summary>
        /// Results that failed during the last run on this instance; read them after ExecWave or a
        /// close call.
        /// </summary>
        List<SyncResult> FailResults { get; }

        /// <summary>
        /// Called when a replenishment finishes so the wave can go on.
        /// </summary>
        void ReplenishmentComplted(replenishment replenishment);

        /// <summary>
        /// Processes the listed waves, limited to the listed orders.
        /// </summary>
        List<SyncResult> ShippingWaveAccordingWithOrder(List<string> waveIdList, List<string> orderIdList);

        /// <summary>
        /// The wave template in use on this service instance.
        /// </summary>
        wave_template Template { get; set; }

        /// <summary>
        /// The wave currently loaded; read only.
        /// </summary>
        wave Order{ get; }

        /// <summary>
        /// All order ids taking part in the current wave run.
        /// </summary>
        List<string> AllOrderIds { get; set; }

        /// <summary>
        /// Detail rows of the current wave; read only.
        /// </summary>
        List<wave_detail> AllDetails { get; }
    }
}
