using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder
{
    /// <summary>
    /// Stateful workflow for one vas order; the stage methods act on the order bound by Init or
    /// Create. The three SetProcessData overloads take stock-up guids, quantities per stock-up
    /// detail, or detail DTOs.
    /// </summary>
    public interface IVasOrderProcessService
    {
        /// <summary>
        /// Binds the service to an existing order id; CheckExist checks that the order exists.
        /// </summary>
        void Init(string vasOrderId);

        /// <summary>
        /// 检查工单是否存在
        /// </summary>
        void CheckExist();
        vas_order Order { get; }

        void Create(VasOrderEditDTO editDTO);

        void CreateDetail();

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
        List<vas_pick_detail> Allocate();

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
        /// 关闭订单
        /// </summary>
        void Close();

        /// <summary>
        /// 传备货数据
        /// </summary>
        /// <param name="stockupGuids"></param>
        void SetProcessData(List<string> stockupGuids);

        /// <summary>
        /// 传领料数据
        /// </summary>
        /// <param name="processData"></param>
        void SetProcessData(Dictionary<production_stockup_detail, decimal> processData);

        /// <summary>
        /// 传增值工单单据明细
        /// </summary>
        /// <param name="detailDtos"></param>
        void SetProcessData(List<VasOrderDetailEditDTO> detailDtos);
    }
}
