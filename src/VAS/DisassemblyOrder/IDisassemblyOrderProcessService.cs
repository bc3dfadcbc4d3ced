using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder
{
    /// <summary>
    /// 拆卸单流程service
    /// </summary>
    public interface IDisassemblyOrderProcessService
    {
        /// <summary>
        /// Loads the disassembly order by id. Call this before any step that reads Order.
        /// </summary>
        void Init(string disassemblyId);

        /// <summary>
        /// 创建拆卸单
        /// </summary>
        void Create(DisassemblyOrderEditDTO editDTO);

        /// <summary>
        /// 生成拆卸单的bom明细
        /// </summary>
        void CreateBomDetail();

        /// <summary>
        /// Checks that the order loaded by Init exists.
        /// </summary>
        void CheckExist();

        /// <summary>
        /// This is the order loaded by Init or made by Create.
        /// </summary>
        disassembly_order Order { get; }

        /// <summary>
        /// 拆卸备货
        /// </summary>
        void Stockup();

        /// <summary>
        /// 取消拆卸备货
        /// </summary>
        void CancelStockup();


        /// <summary>
        /// 拆卸备货确认
        /// </summary>
        void StockupConfirm();

        /// <summary>
        /// 拆卸分配
        /// </summary>
        List<disassembly_pick_detail> Allocate();

        /// <summary>
        /// 拆卸拣货
        /// </summary>
        void Pick();

        /// <summary>
        /// 取消拆卸备货确认
        /// </summary>
        void CancelStockupConfirm();

        /// <summary>
        /// 取消拣货
        /// </summary>
        void CancelPick();

        /// <summary>
        /// Sets quantities per stockup detail, used by the cancel steps that need an exact amount.
        /// </summary>
        void SetProcessData(Dictionary<production_stockup_detail, decimal> processData);
        /// <summary>
        /// Sets BOM detail inputs for the step that follows.
        /// </summary>
        void SetProcessData(List<DisassemblyBomDetailEditDTO> processData);
        /// <summary>
        /// Closes the loaded disassembly order.
        /// </summary>
        void Close();
    }
}
