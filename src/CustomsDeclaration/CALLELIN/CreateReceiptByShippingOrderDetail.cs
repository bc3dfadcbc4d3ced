/*
 * Creates a production-return receipt for chosen lines of a fully shipped shipping order. Init
 * stores the order id and the requested line/quantity pairs, and it must run before Exceute.
 * Exceute then loads the order, its detail UDF rows and its detail view rows, limited to the
 * requested line ids. It validates them and builds one receipt DTO for the receipt service. A
 * callback registered with that service adds each returned quantity to SOD_UDF7, the running
 * returned total, on the detail UDF rows.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.CALLELIN;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Logical;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.CALLELIN
{
  /// <summary>
  /// 根据出库单明细创建跨境收货单
  /// </summary>
  public class CreateReceiptByShippingOrderDetail : AppServiceBase
  {
    private IWmsWorkContext unity;
    private UnitOfWork<scmwmsContext> unitOfWork;
    protected CrudRepositoryBase repo;
    private CacheShippingOrderRelatedData relatedData;

    /// <summary>
    /// Set by Init together with lineDatas; every later step filters by these two values.
    /// </summary>
    private string orderId;

    // 查询到的出库单
    private shipping_order order;
    // 查询到的出库单明细
    private List<v_shipping_detail_list> details;
    // 匹配的出库单明细额外信息
    private List<shipping_detail_udf> detailUdfs;
    // 需要退的订单明细行号和数量
    private List<ReturnDetail> lineDatas;

    private ReceiptAppService receiptAppService;

    public CreateReceiptByShippingOrderDetail(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
    {
      this.unity = unity;
      this.unitOfWork = unitOfWork;
      this.repo = unity.Resolve<CrudRepositoryBase>();
      this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
      this.receiptAppService = unity.Resolve<ReceiptAppService>();
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    /// <param name="orderId">出库单ID</param>
    /// <param name="lineDatas">需要退的订单明细行号和数量</param>
    public void Init(string orderId, List<ReturnDetail> lineDatas)
    {
      this.orderId = orderId;
      this.lineDatas = lineDatas;
    }

    /// <summary>
    /// 执行逻辑
    /// </summary>
    public void Exceute()
    {
      // 设置关联数据
      SetRelationData();
      //业务验证
      Validation();
      // 创建收货单
      CreateReceipt();
    }

    /// <summary>
    /// 设置创建收货单需要的关联数据
    /// </summary>
    private void SetRelationData()
    {
      // Register has to run first so that GetOrder and GetDetailUdfs return data for this order
      // id.
      relatedData.Register(orderId);
      order = relatedData.GetOrder();
      // Keeps only the UDF rows of the requested lines; UpdateShippingOrder later changes these
      // same tracked objects.
      detailUdfs = relatedData.GetDetailUdfs().Where(s => s.SHIPPING_ORDER_ID == orderId && lineDatas.Select(a => a.LineId).Contains(s.LINE_ID)).ToList();
      // 查询出库明细
      details = repo.GetByQuery<v_shipping_detail_list>(s => s.SHIPPING_ORDER_ID == orderId && lineDatas.Select(a => a.LineId).Contains(s.LINE_ID)).ToList();
    }

    /// <summary>
    /// 业务验证
    /// </summary>
    private void Validation()
    {
      // 验证出库单
      CheckOrderExist();
      // 验证订单明细存在
      CheckOrderDetailExist();
      // 订单明细发货验证
      CheckOrderDetail();
      // 验证可退数量
      CheckReturnQty();
    }


    /// <summary>
    /// 创建收货单
    /// </summary>
    private void CreateReceipt()
    {
      // 创建收货单
      ReceiptEditDTO receiptEditDTO = GenerateReceiptEditDTO();
      // 修改出库明细已退货量
      receiptAppService.SetAdditionalAfterProcess(new List<Action<CacheReceiptRelatedData>> { UpdateShippingOrder });
      // The UpdateShippingOrder callback registered above runs inside this call, so the returned
      // totals are raised as part of creating the receipt.
      var resultList = receiptAppService.CreateReceiptAsPossible(new List<ReceiptEditDTO> { receiptEditDTO },"new");
      // 如果有不成功的则抛出异常
      if (resultList.Any(a => a.IS_OK == "N"))
      {
        // Only the first failing result's message is reported, even if several results failed.
        throw new BusinessException(resultList.First(f => f.IS_OK == "N").ERROR_MSG);
      }
    }

    private ReceiptEditDTO GenerateReceiptEditDTO()
    {
      ReceiptEditDTO receiptEdit = new ReceiptEditDTO();
      receiptEdit.OWNER_ID = order.OWNER_ID;
      receiptEdit.RECEIPT_TYPE_SC = "Productionreturn";   // 生产退货
      receiptEdit.RECEIPT_FROM_SC = "FromManual";
      receiptEdit.EXTERNAL_RECEIPT_ID = order.EXTERNAL_ORDER_ID;
      // R_UDF8 links the receipt back to its source shipping order.
      receiptEdit.R_UDF8 = order.SHIPPING_ORDER_ID;
      List<ReceiptDetailEditDTO> details1 = new List<ReceiptDetailEditDTO>();
      foreach (var detail in details)
      {
        ReceiptDetailEditDTO ReceiptDetail = new ReceiptDetailEditDTO();
        ReceiptDetail.LINE_ID = detail.LINE_ID;
        ReceiptDetail.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
        ReceiptDetail.OWNER_ID = detail.OWNER_ID;
        ReceiptDetail.SKU_OWNER_ID = detail.SKU_OWNER_ID;
        ReceiptDetail.SKU_ID = detail.SKU_ID;
        ReceiptDetail.SKU_NAME = detail.SKU_NAME;
        // 退货数量
        ReceiptDetail.EXPECTED_QTY = lineDatas.First(a => a.LineId == detail.LINE_ID).Qty;
        ReceiptDetail.PACK_ID = detail.PACK_ID;
        ReceiptDetail.UOM_ID = detail.UOM_ID;
        ReceiptDetail.EXTERNAL_LINE_ID = detail.EXTERNAL_LINE_ID;
        details1.Add(ReceiptDetail);
      }
      receiptEdit.ReceiptDetailList = details1;
      return receiptEdit;
    }

    /// <summary>
    /// 修改出库单
    /// </summary>
    /// <param name="relatedData"></param>
    public void UpdateShippingOrder(CacheReceiptRelatedData relatedData)
    {
      // 设置每个出库明细退货数量
      foreach (var udf in detailUdfs)
      {
        // Uses the same lookup as receipt creation, so the quantity added here matches the
        // receipt's EXPECTED_QTY.
        var returnQty = lineDatas.First(a => a.LineId == udf.LINE_ID).Qty;

        // An empty SOD_UDF7 counts as 0; for example, "3" plus a return of 2 is stored as "5". A
        // non-numeric value makes Convert.ToDecimal throw.
        var newStendValue = (string.IsNullOrEmpty(udf.SOD_UDF7) ? 0 : Convert.ToDecimal(udf.SOD_UDF7)) + returnQty;
        udf.SOD_UDF7 = newStendValue.ToString();
      }
    }

    #region 验证
    /// <summary>
    /// 验证出库单存在性
    /// </summary>
    private void CheckOrderExist()
    {
      if(order == null)
      {
        throw new BusinessException(string.Format(C.R("出库单[{0}]不存在"), orderId));
      }
    }

    /// <summary>
    /// 验证订单明细存在性
    /// </summary>
    private void CheckOrderDetailExist()
    {
      // Throws only when none of the requested lines match; the message lists every requested line
      // id.
      if(details == null || !details.Any())
      {
        throw new BusinessException(string.Format(C.R("出库单[{0}]行号[{1}]明细不存在"), orderId, string.Join(",", lineDatas.Select(a=>a.LineId).ToList())));
      }
    }

    /// <summary>
    /// 验证订单明细行状态
    /// </summary>
    private void CheckOrderDetail()
    {
      // 是否发货完（shipped_qty!=order_qty）
      var noShippingLines = details.Where(a => a.ORDER_QTY != a.SHIPPED_QTY).ToList();
      // Returns are allowed only on lines whose shipped quantity equals the ordered quantity.
      if (noShippingLines.Any())
      {
        throw new BusinessException(string.Format(C.R("行号[{0}]出库明细未发货完成，不允许退货"), string.Join(",", noShippingLines.Select(a => a.LINE_ID).ToList())));
      }
      // SOD_UDF7 holds the quantity already returned. With 10 shipped and 10 already returned, the
      // line is rejected because nothing is left to return.
      var returnOverLines = details.Where(a => (string.IsNullOrEmpty(a.SOD_UDF7) ? 0 : Convert.ToDecimal(a.SOD_UDF7)) >= a.SHIPPED_QTY).ToList();
      if (returnOverLines.Any())
      {
        throw new BusinessException(string.Format(C.R("行号[{0}]出库明细已退货完成，不允许退货"), string.Join(",", returnOverLines.Select(a => a.LINE_ID).ToList())));
      }
    }

    private void CheckReturnQty()
    {
      // Collects the lines whose remaining returnable quantity is less than the request. For
      // example, 10 shipped, 7 returned and 4 requested gives 10-7-4=-1, so the line is flagged.
      var lineIds = new List<decimal>();
      details.ForEach(a =>
      {
        var qty= lineDatas.First(l => l.LineId == a.LINE_ID).Qty;
        if (a.SHIPPED_QTY - (string.IsNullOrEmpty(a.SOD_UDF7)? 0 : Convert.ToDecimal(a.SOD_UDF7)) - qty < 0)
        {
          lineIds.Add(a.LINE_ID);
        }
      });
      // 验证退货数量小于或等于0
      if(lineDatas.Any(a =>  a.Qty <= 0))
      {
        throw new BusinessException(string.Format(C.R("行号[{0}]退货数量小于或等于0，不允许退货"), string.Join(",", lineDatas.Where(a => a.Qty <= 0).Select(s=>s.LineId).ToList())));
      }
      // 验证剩余可退数量
      if (lineIds.Any())
      {
        throw new BusinessException(string.Format(C.R("行号[{0}]出库明细可退货数量小于退货量，不允许退货"), string.Join(",", lineIds)));
      }
    }
    #endregion
  }
}
