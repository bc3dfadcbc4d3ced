/*
 * Declares the outbound order service. It covers creating and editing order headers and details
 * from edit DTOs, splitting and deleting shipping_order_detail entities, searching over
 * v_shipping_list, and reading cached related data and owner info. Current details and lots are
 * exposed as lists, and SetIsAutoCommit and Commit sit beside the mutating calls.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IShippingOrderService
    {
        /// <summary>
        /// Uses an explicit public modifier, which interface members allow from C# 8 onward;
        /// members without it are public by default.
        /// </summary>
        public string CreateOrder(ShippingOrderEditDTO order);

        public void EditOrder(ShippingOrderEditDTO order);

        public void SetIsAutoCommit(bool isAutoCommit);

        public void Commit();


        /// <summary>
        /// Has the same parameter list as CreateOrderDetailsNew below.
        /// </summary>
        public void CreateOrderDetail(List<ShippingOrderDetailEditDTO> orderDetail);

        public void CreateOrderDetailsNew(List<ShippingOrderDetailEditDTO> orderDetail);

        public List<v_shipping_list> GetShippingOrderByQuery(SearchParameters searchParameters);

        /// <summary>
        /// 业务相关的UDF及选项缓存
        /// </summary>
        CacheShippingOrderRelatedData GetShippingrRelatedData();

        /// <summary>
        /// 出库服务需要使用的来自仓库客户级别的缓存信息
        /// </summary>
        CacheOwnerInfo GetCacheOwnerInfo();

        void SetOrderDetailOperation(OrderDetailCreateOperation operation);

        List<shipping_order_detail> ShippingOrderDetails { get; }

        List<shipping_detail_lot> ShippingDetailLots { get; }

        bool IsServiceCreate { get; set; }

        bool IsNewVersion { get; set; }

        /// <summary>
        /// 必须先初始化order对象
        /// </summary>
        /// <param name="orderId"></param>
        void Init(string orderId);

        /// <summary>
        /// splitQty is a decimal, and skuId and udfSetting are optional; the call returns a
        /// shipping_order_detail.
        /// </summary>
        shipping_order_detail Split(shipping_order_detail detail, decimal splitQty, string skuId = null, UDFSettingDTO udfSetting = null);

        void DeleteDetail(shipping_order_detail detail);

        /// <summary>
        /// Takes a decimal starting line id.
        /// </summary>
        void SetInitMaxLineId(decimal initMaxLineId);

        void RecommendAndSaveOrderAdviseCarton();

        void EditDetail(ShippingOrderDetailEditDTO detail);

        void Detele();

        void SetOptions(ShippingOrderOptions options);

        void SaveShippingEquipmentDetails(List<ShippingEquipmentDetailEditDTO> equipmentDetailList);

        /// <summary>
        /// Maps a raw QueryModel to string ids, as SearchStockupDetailIds does.
        /// </summary>
        List<string> SearcVIds(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search);

        List<v_shipping_list> SearchV(SearchParameters search);

        List<string> SearchStockupDetailIds(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search);
        /// <summary>
        /// Combines SearchParameters with a raw SQL where string.
        /// </summary>
        List<string> SearchOrderIds(SearchParameters search, string sqlWhere);

        /// <summary>
        /// Lookup by order id and decimal line id.
        /// </summary>
        shipping_order_detail GetDetail(string shippingOrderId, decimal lineId);
        void CheckExist();
    }
}
