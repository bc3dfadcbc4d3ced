using System.Collections.Generic;
using SCM.WMS7.DTO.Api.AD;
using SCM.WMS7.DTO.CustomsDeclaration.AD;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// AD相关操作服务
    /// </summary>
    public interface IADService
    {
        #region API

        #region 电子屏

        #endregion

        #region /DataSynchronization/VoiceReceivingData接口
        /// <summary>
        /// 语音交接
        /// </summary>
        /// <param name="ReceivedInfos"></param>
        List<SyncResult> VoiceReceivingDataSyncWMS(List<ADRecevingInfo> ReceivedInfos);
        #endregion

        #region /TaskManagement/AutoUploadReceiptDetailHistory接口
        /// <summary>
        /// 批量上传日报数据
        /// </summary>
        /// <param name="coaPath"></param>
        /// <param name="dataSheetPath"></param>
        /// <param name="ftpAddress"></param>
        /// <param name="ftpPort"></param>
        /// <param name="ftpUser"></param>
        /// <param name="ftpPwd"></param>
        /// <param name="ftpRoot"></param>
        /// <param name="guids"></param>
        string AutoUploadReceiptDetailHistoryAD(string coaPath, string dataSheetPath, string ftpAddress, string ftpPort,
            string ftpUser, string ftpPwd, string ftpRoot, List<string> guids);
        #endregion

        #region WMS/TaskManagement/ReturnReceiptUDF接口
        /// <summary>
        /// 批中回报单证状态
        /// </summary>
        /// <param name="orders"></param>
        /// <returns></returns>
        int UpdateUdf(List<string> orders);
        #endregion

        #region /WMS/DataSynchronization/SendReceiptShippingData接口
        /// <summary>
        /// 调整收/出显示
        /// </summary>
        /// <returns></returns>
        ADElectronicScreen GetReceiptShippingData();
        #endregion

        #region /WMS/DataSynchronization/SendChangeReceiptShippingData接口
        /// <summary>
        /// 删除变动数据
        /// </summary>
        /// <returns></returns>
        List<ChangeData> GetChangeReceiptShippingData(int MethodType);
        #endregion

        #region /ShippingOrder/Delete接口
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 删除出库回仓关联关系
        /// </summary>
        void DeleteShippingOrder(string externalOrderId);
#endif
        #endregion

        #region /ShippingOrder/UpdateUdfFieldsByBarCode接口
        /// <summary>
        /// 更新udf字段信息
        /// </summary>
        /// <param name="udfEditDto"></param>
        void UpdateShippingOrderUdfFields(ShippingOrderApiDTO udfEditDto);
        #endregion

        #region /ShippingOrder/BatchAllocateForceByOrderNo接口
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 出库请求分配-强制=》批量分配
        /// </summary>
        /// <param name="ownerIds"></param>
        /// <param name="orderTypes"></param>
        /// <param name="searchStatus"></param>
        /// <param name="execStep"></param>
        /// <param name="orderCount"></param>
        /// <param name="execDays"></param>
        /// <param name="orderIds"></param>
        /// <param name="orderSearchWhere"></param>
        /// <param name="isSplit"></param>
        void AllocateAndSplitOrder(string ownerIds, string orderTypes, string searchStatus,
            int execStep, int orderCount, int execDays, string orderIds, string orderSearchWhere, bool isSplit);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 劈高分组分单
        /// </summary>
        /// <param name="ownerIds"></param>
        /// <param name="orderTypes"></param>
        /// <param name="searchStatus"></param>
        /// <param name="execStep"></param>
        /// <param name="orderCount"></param>
        /// <param name="execDays"></param>
        /// <param name="orderIds"></param>
        /// <param name="orderSearchWhere"></param>
        /// <param name="detailSearchWhere"></param>
        /// <param name="pgGroup"></param>
        void PgGroupSplitOrder(string ownerIds, string orderTypes, string searchStatus, 
            int execStep, int orderCount, int execDays, string orderIds, string orderSearchWhere, string detailSearchWhere, bool pgGroup);
#endif

        #endregion
        #region /ShippingOrder/CloseOrderByOrderNo接口
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 自动回仓
        /// </summary>
        /// <param name="execCount"></param>
        /// <param name="execDays"></param>
        /// <param name="orderIds"></param>
        /// <param name="isSplit"></param>
        void AutoRepairShippingOrderStatus(int execCount, int execDays, string orderIds, bool isSplit);
#endif
        #endregion

        #endregion
    }
}
