/*
 * Declares the shipping-wave service contract: searching waves, wave details and wave templates,
 * closing waves, stock-up and pick-task steps, recalling orders and executing a template.
 * Alongside these methods it exposes properties (DistributeCustomers, FailResults, Template,
 * Order, AllOrderIds, AllDetails) whose values are read, and in some cases set, on the service
 * instance itself. Options are passed in through the two SetOptions overloads.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Service.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.EquipmentManage;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.LpnManage;
using SCM.WMS7.Service.Msg;
using SCM.WMS7.Service.RulesManage;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Stock;
using System.Collections.Generic;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Only the Template and AllOrderIds properties have setters. Every other property is read-only
    /// through this interface.
    /// </summary>
    public interface IShippingWaveService
    {
        /// <summary>
        /// Has only a getter, so callers cannot replace the list through the interface.
        /// </summary>
        List<distribute_customer> DistributeCustomers { get; }

        List<WaveQueryDTO> Search(SearchParameters search);

        List<WaveDetailQueryDTO> SearchDetail(SearchParameters search);

        /// <summary>
        /// 获取波次的具体
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> GetDetails(string waveId);

        /// <summary>
        /// Multi-wave form of GetDetails. The overload further down adds a list of shipping order
        /// ids as a second filter.
        /// </summary>
        List<WaveDetailQueryDTO> GetAllDetails(List<string> waveIds);

        /// <summary>
        /// 获取波次的具体
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> GetDetails(string waveId, List<string> shippingOrderIds);


        List<WaveDetailQueryDTO> GetAllDetails(List<string> waveIds, List<string> shippingOrderIds);

        /// <summary>
        /// 获取波次的配货客户
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<DistributeCustomerQueryDTO> GetDistributeCustomers(string waveId);

        /// <summary>
        /// 获取波次模板
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<WaveTemplateQueryDTO> GetWaveTemplateList(SearchParameters search);

        /// <summary>
        /// 关闭波次
        /// </summary>
        /// <param name="waveids"></param>
        List<SyncResult> CloseWave(string waveids);

        /// <summary>
        /// Same signature as CloseWave(string): the wave ids are passed as one string.
        /// </summary>
        List<SyncResult> NewCloseWave(string waveids);

        /// <summary>
        /// Overload that takes wave ids as a list instead of a single string.
        /// </summary>
        List<SyncResult> CloseWave(List<string> waveIds);

        /// <summary>
        /// Takes a list of status values and a user id, and returns one WaveQueryDTO.
        /// </summary>
        WaveQueryDTO AssignPickBy(List<string> status, string userId);

        /// <summary>
        /// 波次备货
        /// </summary>
        /// <param name="waveId"></param>
        void Stockup(string waveId);

        List<SyncResult> WaveAssignLocConverge(List<string> waveIDs);

        /// <summary>
        /// 创建拣货任务
        /// </summary>
        /// <param name="waveId"></param>
        void CreatePickTask(string waveId);

        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="waveId"></param>
        void CancelPickTask(string waveId, List<wave_pick_task> tasks = null);

        List<SyncResult> WaveRecallOrder(List<string> orderids);

        /// <summary>
        /// SetOptions is overloaded for WaveStockupOptions and WaveOptions.
        /// </summary>
        void SetOptions(WaveStockupOptions options);

        void SetOptions(WaveOptions options);

        List<wave> SearchOpenWaves();

        /// <summary>
        /// Takes a raw sqlWhere string in addition to SearchParameters.
        /// </summary>
        List<wave> SearchWaves(SearchParameters search, string sqlWhere);

        /// <summary>
        /// QueryModel-based search, further filtered by a list of integer flow statuses.
        /// </summary>
        List<wave> Search(QueryModel search, List<int> partFlowStatus);

        /// <summary>
        /// 执行波次模板
        /// </summary>
        /// <param name="waveTemplateId"></param>
        /// <param name="isNew">false执行就预配，true执行就开单</param>
        List<string> ExecWave(string waveTemplateId, bool isNew = false);

        /// <summary>
        /// Has only a getter.
        /// </summary>
        List<SyncResult> FailResults { get; }

        /// <summary>
        /// 补货完成
        /// </summary>
        /// <param name="replenishment"></param>
        void ReplenishmentComplted(replenishment replenishment);

        /// <summary>
        /// The explicit public modifier is allowed on interface members since C# 8. This method
        /// takes the wave ids and the order ids as two separate lists.
        /// </summary>
        public List<SyncResult> ShippingWaveAccordingWithOrder(List<string> waveIdList, List<string>
            orderIdList);

        /// <summary>
        /// 波次模板
        /// </summary>
        wave_template Template { get; set; }

        /// <summary>
        /// 波次开单
        /// </summary>
        wave Order { get; }

        /// <summary>
        /// 获取所有的出库单
        /// </summary>
        List<string> AllOrderIds { get; set; }

        /// <summary>
        /// 所有的波次明细
        /// </summary>
        List<wave_detail> AllDetails { get; }
    }
}
