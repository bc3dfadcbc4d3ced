using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.AssemblyOrder
{
    /// <summary>
    /// Contract for running one assembly order through its steps; Init takes the order id and the
    /// other members work on that order.
    /// </summary>
    public interface IAssemblyOrderProcessService : IHasAssemblyRelatedData
    {
        /// <summary>
        /// Call this before any other member so that Order and Status refer to the order with this
        /// id.
        /// </summary>
        void Init(string AssemblyId);
        /// <summary>
        /// 加工单
        /// </summary>
        assembly_order Order { get; }

        /// <summary>
        /// 加工单状态
        /// </summary>
        List<assembly_status> Status { get; }

        /// <summary>
        /// 加工单创建
        /// </summary>
        void Create(AssemblyOrderEditDTO editDTO);

        /// <summary>
        /// 组装BOM明细
        /// </summary>
        void CreateBomDetail(AssemblyBomDetailEditDTO editDTO);

        /// <summary>
        /// 批量创建组装Bom明细
        /// </summary>
        void CreateBomDetails(List<AssemblyBomDetailEditDTO> editDTO);

        /// <summary>
        /// 组装单分配
        /// </summary>
        List<assembly_pick_detail> Allocate();

        /// <summary>
        /// 组装单拣货
        /// </summary>
        void Pick();

        /// <summary>
        /// 组装单加工完成
        /// </summary>
        void Assembly();

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 删除组装单明细
        /// </summary>
        /// <param name="lineId"></param>
        void DeleteDetail(decimal lineId);
#endif

        /// <summary>
        /// 加工单取消拣货
        /// </summary>
        void CancelPick();

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 加工单取消分配
        /// </summary>
        void CancelAllocation();
#endif

        /// <summary>
        /// 加工单取消加工
        /// </summary>
        void CancelAssembly();

        /// <summary>
        /// 加工单INVTEMP逻辑处理
        /// </summary>
        void Stockup();

        /// <summary>
        /// 加工单取消INVTEMP逻辑处理
        /// </summary>
        void CancelStockup();

        /// <summary>
        /// 加工单从INVTEMP转入库存
        /// </summary>
        void StockupConfirm();

        /// <summary>
        /// 加工单检查是否存在
        /// </summary>
        void CheckExist();

        /// <summary>
        /// 加工单取消从INVTEMP转入库存
        /// </summary>
        void CancelStockupConfirm();

        /// <summary>
        /// 设置要计算的子表数据，减少查询量
        /// </summary>
        void SetProcessData(List<string> guids);
        /// <summary>
        /// 设置要计算的子表数据，减少查询量
        /// </summary>
        void SetProcessData(Dictionary<production_stockup_detail, decimal> processData);

        /// <summary>
        /// 关闭
        /// </summary>
        void Close();
    }
}
