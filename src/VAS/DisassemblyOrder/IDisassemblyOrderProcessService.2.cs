using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder
{
    /// <summary>
    /// Stateful workflow for one disassembly order. Init or Create binds the order, and the stage
    /// methods then act on Order. Stock-up, stock-up confirm and pick each have a matching cancel
    /// method. The SetProcessData overloads supply either quantities per stock-up detail or BOM
    /// detail rows for a stage to consume.
    /// </summary>
    public interface IDisassemblyOrderProcessService
    {
        /// <summary>
        /// 根据拆卸ID实例化操作
        /// </summary>
        /// <param name="disassemblyId"></param>
        void Init(string disassemblyId);

        /// <summary>
        /// 实例化并创建拆卸单
        /// </summary>
        /// <param name="editDTO"></param>
        void Create(DisassemblyOrderEditDTO editDTO);

        /// <summary>
        /// 创建Bom明细
        /// </summary>
        void CreateBomDetail();

        /// <summary>
        /// 检查拆卸单是否存在
        /// </summary>
        void CheckExist();

        /// <summary>
        /// 拆卸单
        /// </summary>
        disassembly_order Order { get; }

        /// <summary>
        /// 备货
        /// </summary>
        void Stockup();

        /// <summary>
        /// 取消备货
        /// </summary>
        void CancelStockup();

        /// <summary>
        /// 确认备货信息
        /// </summary>
        void StockupConfirm();

        /// <summary>
        /// 分配
        /// </summary>
        /// <returns></returns>
        List<disassembly_pick_detail> Allocate();

        /// <summary>
        /// 拣货
        /// </summary>
        void Pick();

        /// <summary>
        /// 取消确认备货
        /// </summary>
        void CancelStockupConfirm();

        /// <summary>
        /// 取消拣货
        /// </summary>
        void CancelPick();

        /// <summary>
        /// 传加工单业务层数据
        /// </summary>
        /// <param name="processData"></param>
        void SetProcessData(Dictionary<production_stockup_detail, decimal> processData);

        /// <summary>
        /// 传加工单业务层数据
        /// </summary>
        /// <param name="processData"></param>
        void SetProcessData(List<DisassemblyBomDetailEditDTO> processData);

        /// <summary>
        /// 关闭单据
        /// </summary>
        void Close();
    }
}
