using SCM.WMS7.DTO.Api.AD;
using SCM.WMS7.DTO.CustomsDeclaration.AD;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IADService
    {
        List<SyncResult> VoiceReceivingDataSyncWMS(List<ADRecevingInfo> ReceivedInfos);

        /// <summary>
        /// FTP connection details are passed on each call instead of being stored by the service.
        /// </summary>
        string AutoUploadReceiptDetailHistoryAD(string coaPath, string dataSheetPath, string ftpAddress, string ftpPort, string ftpUser, string ftpPwd, string ftpRoot, List<string> guids);

        /// <summary>
        /// Returns a count as its result.
        /// </summary>
        int UpdateUdf(List<string> orders);

        ADElectronicScreen GetReceiptShippingData();

        /// <summary>
        /// MethodType selects which kind of change list is returned.
        /// </summary>
        List<ChangeData> GetChangeReceiptShippingData(int MethodType);

#if CANNOT_COMPILE // nobody implements or calls it
        void DeleteShippingOrder(string externalOrderId);
#endif

        void UpdateShippingOrderUdfFields(ShippingOrderApiDTO udfEditDto);

#if CANNOT_COMPILE // nobody implements or calls it
        void AllocateAndSplitOrder(string ownerIds, string orderTypes, string searchStatus, int execStep, int orderCount, int execDays, string orderIds, string orderSearchWhere, bool isSplit);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes the same batch parameters as AllocateAndSplitOrder, plus detailSearchWhere and a
        /// pgGroup flag in place of isSplit.
        /// </summary>
        void PgGroupSplitOrder(string ownerIds, string orderTypes, string searchStatus, int execStep, int orderCount, int execDays, string orderIds, string orderSearchWhere, string detailSearchWhere, bool pgGroup);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// isSplit matches the flag on AllocateAndSplitOrder.
        /// </summary>
        void AutoRepairShippingOrderStatus(int execCount, int execDays, string orderIds, bool isSplit);
#endif
    }
}
