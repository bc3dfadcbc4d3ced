using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IShippingOrderService
    {
        /// <summary>
        /// 基于出库单独新增。
        /// </summary>
        /// <param name="order">出库单。</param>
        /// <returns>返回出库单ID。</returns>
        string CreateOrder(ShippingOrderEditDTO order);

        /// <summary>
        /// 修改出库单主表
        /// </summary>
        /// <param name="order">出库单。</param>
        void EditOrder(ShippingOrderEditDTO order);


        /// <summary>
        /// 设置后续操作自动提交
        /// </summary>
        /// <param name="isAutoCommit">IsAutoCommit</param>
        void SetIsAutoCommit(bool isAutoCommit);

        /// <summary>
        /// 出库单SaveChanges()
        /// </summary>
        void Commit();

        void CreateOrderDetail(List<ShippingOrderDetailEditDTO> orderDetail);

        void CreateOrderDetailsNew(List<ShippingOrderDetailEditDTO> orderDetail);

        /// <summary>
        /// Shipping order query against the v_shipping_list view.
        /// </summary>
        List<v_shipping_list> GetShippingOrderByQuery(SearchParameters searchParameters);

        /// <summary>
        /// Related data cached for the loaded shipping order.
        /// </summary>
        CacheShippingOrderRelatedData GetShippingrRelatedData();

        /// <summary>
        /// Owner information cached for the loaded shipping order.
        /// </summary>
        CacheOwnerInfo GetCacheOwnerInfo();

        /// <summary>
        /// Operation used when order details are created.
        /// </summary>
        void SetOrderDetailOperation(OrderDetailCreateOperation operation);

        /// <summary>
        /// Details held by the loaded shipping order.
        /// </summary>
        List<shipping_order_detail> ShippingOrderDetails { get; }

        /// <summary>
        /// Lot rows held by the loaded shipping order.
        /// </summary>
        List<shipping_detail_lot> ShippingDetailLots { get; }
        /// <summary>
        /// Flag checked when the order is created by a service rather than by a user.
        /// </summary>
        bool IsServiceCreate { get; set; }
        /// <summary>
        /// Switches on the newer handling path.
        /// </summary>
        bool IsNewVersion { get; set; }
        /// <summary>
        /// 从已存在的出库单初始化
        /// </summary>
        /// <param name="orderId">出库单</param>
        void Init(string orderId);

        /// <summary>
        /// 拆分出库单明细
        /// </summary>
        /// <param name="detail">要拆分的明细</param>
        /// <param name="splitQty">拆分的数量</param>
        /// <param name="skuId">商品</param>
        /// <param name="udfSetting">udf赋值设置</param>
        /// <returns></returns>
        shipping_order_detail Split(shipping_order_detail detail,decimal splitQty,string skuId = null,UDFSettingDTO udfSetting = null);

        /// <summary>
        /// 删除一个明细
        /// </summary>
        /// <param name="detail">出库明细</param>
        void DeleteDetail(shipping_order_detail detail);

        /// <summary>
        /// New detail line ids start after this value.
        /// </summary>
        void SetInitMaxLineId(decimal initMaxLineId);

        /// <summary>
        /// Recommends cartons for the order and saves the advice.
        /// </summary>
        void RecommendAndSaveOrderAdviseCarton();
        #region 2020-07-20修改
        /// <summary>
        /// 编辑出库单明细
        /// </summary>
        /// <param name="detail">出库明细</param>
        void EditDetail(ShippingOrderDetailEditDTO detail);
        /// <summary>
        /// 已初始化的出库单
        /// </summary>
        void Detele();
        /// <summary>
        /// 处理选项
        /// </summary>
        /// <param name="options"></param>
        void SetOptions(ShippingOrderOptions options);
        /// <summary>
        /// 出库单设备明细保存
        /// </summary>
        /// <param name="equipmentDetailList"></param>
        void SaveShippingEquipmentDetails(List<ShippingEquipmentDetailEditDTO> equipmentDetailList);
        /// <summary>
        /// 条件查询ids
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearcVIds(QueryModel search);
        /// <summary>
        /// 条件查询ids
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<v_shipping_list> SearchV(SearchParameters search);
        /// <summary>
        /// 获取stockup明细ids
        /// </summary>
        /// <param name="search"></param>
        List<string> SearchStockupDetailIds(QueryModel search);
        /// <summary>
        /// sqlWhere is a raw SQL condition added on top of the search parameters.
        /// </summary>
        List<string> SearchOrderIds(SearchParameters search,string sqlWhere);
        /// <summary>
        /// 参数查询
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        shipping_order_detail GetDetail(string shippingOrderId,decimal lineId);
        /// <summary>
        /// Checks that the loaded shipping order exists.
        /// </summary>
        void CheckExist();
        #endregion
    }
}
