using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.Maintenance;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.Interfaces.Maintenance;

namespace SCM.WMS7.Service.IService
{
    public interface IMaintenanceTrackingOrderService
    {
        /// <summary>
        /// Stores the order ids on the instance. TrackingOrderConfirm takes no arguments and
        /// depends on this call.
        /// </summary>
        void SetParam(List<string> orderIds);
        List<SyncResult> BatchProcessDataTrackingDetail(List<ImportMaintenanceTrackingDTO> trackingDetails);
        List<SyncResult> SaveMaintenanceTracking(List<MaintenanceTrackingEditDTO> trackingList);
        List<SyncResult> TrackingOrderConfirm();
#if CANNOT_COMPILE // nobody implements or calls it
        List<SyncResult> TrackingOrderWriteOff(string orderId, List<ReceiptDetailEditDTO> receiptDetails);
#endif
        /// <summary>
        /// ownerId is an out parameter, so C# requires it to be assigned on every normal return.
        /// </summary>
        List<SyncResult> CheckTrackingWriteOff(List<string> trackingIds, out string ownerId);
        List<WriteOffOrderDetailQueryDTO> GetWriteOffReceiptDetail(SearchParameters seachParameters, List<string> trackingIds);
    }
}
