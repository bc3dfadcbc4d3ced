using System.Collections.Generic;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.AssemblyOrder
{
    /// <summary>
    /// Operations other than Init and Create take no order id. They act on the order exposed by
    /// Order.
    /// </summary>
    public interface IAssemblyOrderProcessService: IHasAssemblyRelatedData
    {

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="AssemblyId"></param>
        void Init(string AssemblyId);

        assembly_order Order { get; }

        List<assembly_status> Status { get; }

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="editDTO"></param>
        void Create(AssemblyOrderEditDTO editDTO);

        /// <summary>
        /// Bom明细
        /// </summary>
        /// <param name="editDTO"></param>
        void CreateBomDetail(AssemblyBomDetailEditDTO editDTO);

        /// <summary>
        /// 组装明细
        /// </summary>
        /// <param name="editDTO"></param>
        void CreateBomDetails(List<AssemblyBomDetailEditDTO> editDTO);


        /// <summary>
        /// 分配
        /// </summary>
        /// <returns></returns>
        List<assembly_pick_detail> Allocate();

        /// <summary>
        /// 拣货
        /// </summary>
        void Pick();

        /// <summary>
        /// 执行组装
        /// </summary>
        void Assembly();

        /// <summary>
        /// A detail is removed by its line id, not by guid.
        /// </summary>
        void DeleteDetail(decimal lineId);

        /// <summary>
        /// 取消拣货
        /// </summary>
        void CancelPick();

        /// <summary>
        /// 取消分配
        /// </summary>
        void CancelAllocation();
        /// <summary>
        /// 取消组装
        /// </summary>
        void CancelAssembly();

        /// <summary>
        /// 执行加工
        /// </summary>
        void Stockup();

        /// <summary>
        /// 取消加工
        /// </summary>
        void CancelStockup();

        /// <summary>
        /// StockupConfirm and CancelStockupConfirm form a pair, like Stockup and CancelStockup.
        /// </summary>
        void StockupConfirm();

        /// <summary>
        /// Returns nothing, so it signals only through side effects or exceptions.
        /// </summary>
        void CheckExist();

        void CancelStockupConfirm();

        /// <summary>
        /// Stock-up rows to process can be given by guid, or as rows mapped to a decimal value.
        /// </summary>
        void SetProcessData(List<string> guids);

        void SetProcessData(Dictionary<production_stockup_detail, decimal> processData);

        /// <summary>
        /// 关闭
        /// </summary>
        void Close();
    }
}
