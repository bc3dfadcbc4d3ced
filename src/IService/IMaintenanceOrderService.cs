using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 盘点单  服务接口
    /// </summary>
    public interface IMaintenanceOrderService
    {
        /// <summary>
        /// 根据盘点单ID删除数据
        /// </summary>
        /// <param name="MaintenanceOrderIDs"></param>
        /// <returns></returns>
        bool DeleteMaintenanceOrderById(List<object[]> MaintenanceOrderIDs);

        /// <summary>
        /// Takes the same List&lt;object[]&gt; id shape as DeleteMaintenanceOrderById and returns a
        /// success flag.
        /// </summary>
        bool CloseMaintenanceOrderById(List<object[]> MaintenanceOrderIDs);

        /// <summary>
        /// 删除盘点单详情
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        bool DeleteMaintenanceOrderDetail(List<MaintenanceOrderDetailQueryDTO> query);

        /// <summary>
        /// 根据盘点单ID获取服务DTO
        /// </summary>
        /// <param name="MaintenanceOrderId"></param>
        /// <returns></returns>
        MaintenanceOrderEditDTO GetMaintenanceOrderEditDTOById(string MaintenanceOrderId);

        /// <summary>
        /// 根据盘点单Id和行号获取盘点单详情服务DTO [Id和line_id不能为空 ]
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        MaintenanceOrderDetailEditDTO GetMaintenanceOrderDetailEditDTOById(MaintenanceOrderDetailQueryDTO query);



        /// <summary>
        /// GetMaintenanceOrderAllDatas
        /// </summary>
        /// <param name="seachParameters">查询条件列表</param>
        /// <returns>查询结果列表</returns>
        List<MaintenanceOrderQueryDTO> GetMaintenanceOrderAllDatas(SearchParameters seachParameters);

        /// <summary>
        /// GetMaintenanceOrderQueryDTOByParam
        /// </summary>
        /// <param name="seachParameters">查询条件列表</param>
        /// <returns>查询结果列表</returns>
        List<MaintenanceOrderQueryDTO> GetMaintenanceOrderQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// GetMaintenanceOrderDetailQueryDTOParam
        /// </summary>
        /// <param name="args">查询条件</param>
        /// <returns>查询结果列表</returns>
        List<MaintenanceOrderDetailQueryDTO> GetMaintenanceOrderDetailQueryDTOParam(SearchParameters args);

        /// <summary>
        /// 保存盘点单
        /// </summary>
        /// <param name="MaintenanceOrderDto">盘点单对象</param>
        /// <returns></returns>
        MaintenanceOrderEditDTO SaveMaintenanceOrder(MaintenanceOrderEditDTO MaintenanceOrderDto);

        /// <summary>
        /// 保存盘点单明细
        /// </summary>
        /// <param name="Details">盘点单明细列表对象</param>
        /// <returns></returns>
        bool SaveMaintenanceOrderDetails(List<MaintenanceOrderDetailEditDTO> Details);

        #region 生成跟踪单

        /// <summary>
        /// 生成跟踪单
        /// </summary>
        /// <param name="MaintenanceOrderDetails"></param>
        /// <returns></returns>
        List<SyncResult> MaintenanceConfirm(List<MaintenanceOrderDetailEditDTO> MaintenanceOrderDetails);

        #endregion



        /// <summary>
        /// Takes both search parameters and a maintenance order id.
        /// </summary>
        List<MaintenanceOrderInvDataDTO> GetInvQuery(SearchParameters serachpara,string MaintenanceOrderId);

        // GetList 搜索
        List<maintenance_order> Search(SearchParameters search);

        // View 搜索
        List<v_maintenance_order_list> SearchV(SearchParameters search);

        // Detail GetList 搜索
        List<maintenance_order_detail> SearchDetail(SearchParameters search);

        // Detail View 搜索
        List<v_maintenance_detail_list> SearchVDetail(SearchParameters search);

        // 搜索 Ids
        List<string> SearchIds(QueryModel search);

        // Detail 搜索 Ids
        List<string> SearchDetailIds(QueryModel search);

        //Get 根据orderId获取maintenance_order
        maintenance_order Get(string orderId);

        // Create 创建并返回主键
        string Create(MaintenanceOrderEditDTO editDto);

        // Edit 根据DTO修改对应的maintenance_order
        void Edit(MaintenanceOrderEditDTO editDto);

        //GetDetail 根据orderId and lineId 获取maintenance_order_detail
        maintenance_order_detail GetDetail(string orderId, decimal lineId);


        //GetVDetail 根据orderId and lineId 获取v_maintenance_detail_list
        v_maintenance_detail_list GetVDetail(string orderId, decimal lineId);

        // GetDetailList根据orderId 获取maintenance_order_detail列表
        List<maintenance_order_detail> GetDetails(string orderId);

        // GetVDetailList根据orderId 获取v_maintenance_detail_list
        List<v_maintenance_detail_list> GetVDetails(string orderId);

        // CreateDetail 创建明细，返回行号
        decimal CreateDetail(MaintenanceOrderDetailEditDTO editDto);

        // EditDetail 编辑明细
        void EditDetail(MaintenanceOrderDetailEditDTO editDto);

        // Delete 删除
        void Delete(string orderId);

        // DeleteDetail 删除明细
        void DeleteDetail(string orderId, decimal lineId);

        // DeleteDetails 根据orderId 删除所有明细
        void DeleteDetails(string orderId);

        // GetDetailMaxLineId 获取明细最大行号以生成下一个行号
        decimal? GetDetailMaxLineId(string orderId);

        // 盘点单解hold
        void UnHold(maintenance_order_detail detail);

    }
}
