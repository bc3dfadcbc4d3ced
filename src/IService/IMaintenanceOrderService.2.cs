/*
 * Declares the maintenance order contract in two styles. DTO methods delete, close, load and save
 * orders and their details. Entity methods search, get, create, edit and delete maintenance_order
 * and maintenance_order_detail rows or their v_ view types. Orders are keyed by a string id, and
 * detail lines by that id plus a decimal line id.
 */
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.Maintenance;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7.Interfaces.Maintenance;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 维修单服务
    /// </summary>
    public interface IMaintenanceOrderService
    {
        /// <summary>
        /// Delete and close take ids as a list of object arrays, so the compiler does not check
        /// what each array holds; callers and the implementation must agree on its layout.
        /// </summary>
        bool DeleteMaintenanceOrderById(List<object[]> MaintenanceOrderIDs);
        bool CloseMaintenanceOrderById(List<object[]> MaintenanceOrderIDs);
        bool DeleteMaintenanceOrderDetail(List<MaintenanceOrderDetailQueryDTO> query);
        MaintenanceOrderEditDTO GetMaintenanceOrderEditDTOById(string MaintenanceOrderId);
        MaintenanceOrderDetailEditDTO GetMaintenanceOrderDetailEditDTOById(MaintenanceOrderDetailQueryDTO query);
        List<MaintenanceOrderQueryDTO> GetMaintenanceOrderAllDatas(SearchParameters seachParameters);
        List<MaintenanceOrderQueryDTO> GetMaintenanceOrderQueryDTOByParam(SearchParameters seachParameters);
        List<MaintenanceOrderDetailQueryDTO> GetMaintenanceOrderDetailQueryDTOParam(SearchParameters args);
        MaintenanceOrderEditDTO SaveMaintenanceOrder(MaintenanceOrderEditDTO MaintenanceOrderDto);
        bool SaveMaintenanceOrderDetails(List<MaintenanceOrderDetailEditDTO> Details);
        /// <summary>
        /// MaintenanceConfirm reports outcomes as a list of SyncResult, unlike the bool returned by
        /// the save methods.
        /// </summary>
        List<SyncResult> MaintenanceConfirm(List<MaintenanceOrderDetailEditDTO> MaintenanceOrderDetails);
        List<MaintenanceOrderInvDataDTO> GetInvQuery(SearchParameters serachpara, string MaintenanceOrderId);
        List<maintenance_order> Search(SearchParameters search);
        List<v_maintenance_order_list> SearchV(SearchParameters search);
        List<maintenance_order_detail> SearchDetail(SearchParameters search);
        List<v_maintenance_detail_list> SearchVDetail(SearchParameters search);
        /// <summary>
        /// SearchIds and SearchDetailIds take a QueryModel rather than SearchParameters and return
        /// only ids as strings.
        /// </summary>
        List<string> SearchIds(QueryModel search);
        List<string> SearchDetailIds(QueryModel search);
        maintenance_order Get(string orderId);
        string Create(MaintenanceOrderEditDTO editDto);
        void Edit(MaintenanceOrderEditDTO editDto);
        maintenance_order_detail GetDetail(string orderId, decimal lineId);
        v_maintenance_detail_list GetVDetail(string orderId, decimal lineId);
        List<maintenance_order_detail> GetDetails(string orderId);
        List<v_maintenance_detail_list> GetVDetails(string orderId);
        /// <summary>
        /// CreateDetail returns a decimal, the same type as the line id that GetDetail, EditDetail
        /// and DeleteDetail use.
        /// </summary>
        decimal CreateDetail(MaintenanceOrderDetailEditDTO editDto);
        void EditDetail(MaintenanceOrderDetailEditDTO editDto);
        void Delete(string orderId);
        void DeleteDetail(string orderId, decimal lineId);
        void DeleteDetails(string orderId);
        /// <summary>
        /// Returns a nullable decimal, so callers must handle a null result before using it as a
        /// number.
        /// </summary>
        decimal? GetDetailMaxLineId(string orderId);
        /// <summary>
        /// UnHold takes a loaded maintenance_order_detail entity rather than its order id and line
        /// id.
        /// </summary>
        void UnHold(maintenance_order_detail detail);
    }
}
