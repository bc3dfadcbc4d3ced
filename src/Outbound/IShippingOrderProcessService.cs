using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound;

/// <summary>
/// Call Init with the order id before using the other members.
/// </summary>
public interface IShippingOrderProcessService: IHasWhService
{
    /// <summary>
    /// Binds the order that ProcessDetails and the update methods work on.
    /// </summary>
    void Init(string shippingOrderId);

    /// <summary>
    /// 出库订单id
    /// </summary>
    string ShippingOrderId { get; }

    /// <summary>
    /// The order lines loaded or changed in this process.
    /// </summary>
    List<shipping_order_detail> ProcessDetails { get; }

    /// <summary>
    /// Adds a line to the bound order.
    /// </summary>
    void CreateDetail(ShippingOrderDetailEditDTO editDTO);

    /// <summary>
    /// Updates an existing line on the bound order.
    /// </summary>
    void UpdateDetail(ShippingOrderDetailEditDTO editDTO);

    /// <summary>
    /// 创建出库订单
    /// </summary>
    /// <param name="editDTO"></param>
    void Create(ShippingOrderEditDTO editDTO);

    /// <summary>
    /// Sends the appointment message for the bound order.
    /// </summary>
    void SendAppointmentMessage();

    /// <summary>
    /// Attaches lines under the given operation; pass IsCheckStatus as false to skip the order
    /// status check.
    /// </summary>
    void AttachOrderDetails(List<ShippingOrderDetailEditDTO> details, string operation,bool IsCheckStatus=true);

#if CANNOT_COMPILE // nobody implements or calls it
    /// <summary>
    /// 编辑出库订单
    /// </summary>
    /// <param name="editDTO"></param>
    void Edit(ShippingOrderEditDTO editDTO);
#endif

    /// <summary>
    /// 更新订单
    /// </summary>
    /// <param name="isMustUpdateStatus">是否强制更新状态</param>
    void UpdateOrder(bool isMustUpdateStatus = false);


    /// <summary>
    /// 设置出库订单关联数据
    /// </summary>
    /// <param name="relatedData"></param>
    void SetRelatedData(CacheShippingOrderRelatedData relatedData);

    /// <summary>
    /// 计算未审核的出库订单Id
    /// </summary>
    /// <param name="filter">查询条件</param>
    /// <returns>出库订单Id</returns>
    List<string> CalcUnReviewShippingOrderIds(QueryModel filter);

    /// <summary>
    /// 禁止出库中的出库订单发货
    /// </summary>
    /// <param name="orderId"></param>
    void ProhibitShippingAllowed(string orderId);

    /// <summary>
    /// Ships the given order entity.
    /// </summary>
    void Shipping(shipping_order order);

    /// <summary>
    /// Prepares the data the edit DTOs need before they are processed.
    /// </summary>
    void PrepareData(List<ShippingOrderEditDTO> editDTOs);

#if CANNOT_COMPILE // nobody implements or calls it
    /// <summary>
    /// Stock-up, StockupAutoAssign, Allocate, Pick and Shipping each work from the shared
    /// related-data cache.
    /// </summary>
    void Stockup(CacheShippingOrderRelatedData relatedData);

    void StockupAutoAssign(CacheShippingOrderRelatedData relatedData);

    void Allocate(CacheShippingOrderRelatedData relatedData);

    void Pick(CacheShippingOrderRelatedData relatedData);

    void Shipping(CacheShippingOrderRelatedData relatedData);
#endif


}
