using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Service for maintenance plans. Status updates are done in bulk over a list of ids.
    /// </summary>
    public interface IMaintenancePlanService
    {
        /// <summary>
        /// Returns maintenance plan query DTOs.
        /// </summary>
        List<MaintenancePlanQueryDTO> SearchSamplingContainer(SearchParameters queryparameters);

        /// <summary>
        /// Looks up a single maintenance plan edit DTO by its plan id.
        /// </summary>
        MaintenancePlanEditDTO GetSamplingContainerByMPId(string maintenancePlanId);

        /// <summary>
        /// Returns a bool, so callers must check it for success.
        /// </summary>
        bool SaveMaintenancePlan(MaintenancePlanEditDTO maintenancePlan);

        /// <summary>
        /// isForward sets the direction of the status change. The optional check runs on each
        /// maintenance_plan and may be null.
        /// </summary>
        bool UpdateMaintenancePlanStatus(List<string> maintenancePlanIds, int status,
            bool isForward, Action<maintenance_plan> check = null);

        /// <summary>
        /// Returns entities rather than DTOs.
        /// </summary>
        List<maintenance_plan> Search(SearchParameters search);

        //Get 根据orderId获取maintenance_plan
        maintenance_plan Get(string orderId);

        // Create 创建
        void Create(MaintenancePlanEditDTO editDto);

        // Edit 根据DTO修改对应的maintenance_plan
        void Edit(MaintenancePlanEditDTO editDto);

        /// <summary>
        /// Deletes a batch of ids and reports the outcome as one bool.
        /// </summary>
        bool Delete(List<string> ids);

        /// <summary>
        /// Takes and returns untyped objects, so callers must know the row shape.
        /// </summary>
        List<object> SaveImportMaintenancePlan(List<object> ImporData);
    }
    /// <summary>
    /// SetParam stores order ids that TrackingOrderConfirm uses, since that call takes no
    /// arguments.
    /// </summary>
    public interface IMaintenanceTrackingOrderService
    {
        /// <summary>
        /// Call this before TrackingOrderConfirm, which depends on these ids.
        /// </summary>
        void SetParam(List<string> orderIds);
        /// <summary>
        /// 处理接收的DetailDto，转换为DTO
        /// </summary>
        /// <param name="trackingDetails"></param>
        /// <returns></returns>
        List<SyncResult> BatchProcessDataTrackingDetail(List<ImportMaintenanceTrackingDTO> trackingDetails);
        /// <summary>
        /// 添划价损失明细明细
        /// </summary>
        /// <param name="trackingList"></param>
        /// <returns></returns>
        List<SyncResult> SaveMaintenanceTracking(List<MaintenanceTrackingEditDTO> trackingList);
        /// <summary>
        /// 生成跟踪单
        /// </summary>
        /// <returns></returns>
        List<SyncResult> TrackingOrderConfirm();

        /// <summary>
        /// 跟踪单核销
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="receiptDetails"></param>
        /// <returns></returns>
        List<SyncResult> TrackingOrderWriteOff(string orderId, List<ReceiptDetailEditDTO> receiptDetails);

        /// <summary>
        /// Besides the results, it returns an owner id through the out parameter.
        /// </summary>
        List<SyncResult> CheckTrackingWriteOff(List<string> trackingIds,out string ownerId);

        /// <summary>
        /// 获取入库明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="trackingIds"></param>
        /// <returns></returns>
        List<WriteOffOrderDetailQueryDTO> GetWriteOffReceiptDetail(SearchParameters seachParameters, List<string> trackingIds );
    }

    /// <summary>
    /// SetParam fixes the tracking order that CheckOrderExist and CheckOrderStatus act on, since
    /// those take no arguments.
    /// </summary>
    public interface IMaintenanceTrackingService
    {
        /// <summary>
        /// order is optional and defaults to null. When null, only the id is given.
        /// </summary>
        void SetParam(string id, maintenance_tracking order=null);

        //检查跟踪单是否存在
        void CheckOrderExist();

        //检查跟踪单状态
        void CheckOrderStatus();

        // Create 创建并返回主键
        string Create(MaintenanceTrackingEditDTO editModel);

        /// <summary>
        /// 删除单据及其明细
        /// </summary>
        /// <returns></returns>
        List<SyncResult> Delete(List<string> ids);

        /// <summary>
        /// 取消单据
        /// </summary>
        /// <returns></returns>
        List<SyncResult> Cancel(List<string> ids);

        /// <summary>
        /// 编辑单据
        /// </summary>
        /// <param name="editModel"></param>
        void Edit(MaintenanceTrackingEditDTO editModel);

        /// <summary>
        /// 单据查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_maintenance_tracking_list> Search(SearchParameters searchParameters);

        /// <summary>
        /// 单据拆分查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_maintenance_tracking_info_list> SearchInfo(SearchParameters searchParameters);

        /// <summary>
        /// 根据单号获取单据Modle
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        maintenance_tracking GetModelById(string id);

        /// <summary>
        /// 根据单号获取删改Dto
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        MaintenanceTrackingEditDTO GetEditDtoById(string id);

        /// <summary>
        /// 根据单号和行号获取明细Dto
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        MaintenanceTrackingDetailEditDTO GetEditDetailDtoById(string id, int lineId);

        /// <summary>
        /// Same parameters as GetEditDetailDtoById but returns MaintenanceTrackingDetailEditDTO1.
        /// </summary>
        MaintenanceTrackingDetailEditDTO1 GetEditDetailDto1ById(string id, int lineId);
        /// <summary>
        /// 插入明细单据
        /// </summary>
        /// <param name="editModel"></param>
        /// <returns></returns>
        int CreateDetail(MaintenanceTrackingDetailEditDTO editModel);

        /// <summary>
        /// 删除明细单据
        /// </summary>
        /// <param name="trackingId"></param>
        /// <param name="lineIds"></param>
        void DeleteDetail(string trackingId, List<int> lineIds);


        /// <summary>
        /// 编辑明细单据
        /// </summary>
        /// <param name="editModel"></param>
        void EditDetail(MaintenanceTrackingDetailEditDTO editModel);


        /// <summary>
        /// 拆分明细表查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_maintenance_tracking_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 根据单号和行号获取明细Modle
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        maintenance_tracking_detail GetDetailById(string id, int lineId);

        /// <summary>
        /// 序列号明细表查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_maintenance_tracking_serial> SearchSerial(SearchParameters searchParameters);

        /// <summary>
        /// 核销表查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_maintenance_tracking_return_list> SearchReturn(SearchParameters searchParameters);

    }
}
