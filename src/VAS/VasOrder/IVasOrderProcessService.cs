using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder
{
    /// <summary>
    /// 工单流程service
    /// </summary>
    public interface IVasOrderProcessService
    {
        /// <summary>
        /// Loads the VAS order by id. Call this before any step that reads Order.
        /// </summary>
        void Init(string vasOrderId);
        /// <summary>
        /// Checks that the order loaded by Init exists.
        /// </summary>
        void CheckExist();
        /// <summary>
        /// VAS单
        /// </summary>
        vas_order Order { get; }
        /// <summary>
        /// 创建VAS单
        /// </summary>
        void Create(VasOrderEditDTO editDTO);
        /// <summary>
        /// 生成物料工单
        /// </summary>
        void CreateDetail();
        /// <summary>
        /// 加工备货
        /// </summary>
        void Stockup();

        /// <summary>
        /// 取消加工备货
        /// </summary>
        void CancelStockup();

        /// <summary>
        /// 加工备货确认
        /// </summary>
        void StockupConfirm();

        /// <summary>
        /// 加工分配
        /// </summary>
        List<vas_pick_detail> Allocate();

        /// <summary>
        /// 加工拣货
        /// </summary>
        void Pick();


        /// <summary>
        /// 取消加工备货确认
        /// </summary>
        void CancelStockupConfirm();

        /// <summary>
        /// 取消拣货
        /// </summary>
        void CancelPick();

        /// <summary>
        /// Closes the loaded VAS order.
        /// </summary>
        void Close();
        /// <summary>
        /// Stockup rows for confirm or cancel steps, identified by their guids.
        /// </summary>
        void SetProcessData(List<string> stockupGuids);
        /// <summary>
        /// Sets quantities per stockup detail, used where an exact cancel amount is needed.
        /// </summary>
        void SetProcessData(Dictionary<production_stockup_detail, decimal> processData);
        /// <summary>
        /// Sets order detail inputs for creating details.
        /// </summary>
        void SetProcessData(List<VasOrderDetailEditDTO> detailDtos);
    }
}
