/*
 * Part of BaseInfoService, these operations cover outbound invoice creation, per-order charge
 * calculation and picking against a wave. Outbound invoice creation passes through to
 * CreateInventoryInvoiceTrackReceipt. BuildOMSCharge parses a JSON order chosen by a type string
 * inside a warehouse-scoped child container. It derives the detail lists the billing service
 * reads, checks that the owner has a payment configuration, and calls the matching billing method.
 * Errors raised inside its try block go into the returned ChargeResult instead of propagating.
 * PickByInvUniqueKeyByWaveId spreads a quantity from one inventory record over a wave's open
 * outbound lines, allocating and then picking each line inside one database transaction, and then
 * refreshes the wave status.
 */
using AutoMapper;
using Quantum.Ekos.Model;
using Quantum.Framework;
using Quantum.Framework.DotRedis;
using Quantum.Framework.IdentityServer.Configuration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Lock;
using Quantum.FrameWorkCore.UnityRegister;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Config.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Delivery.Shipping.PickShippingOrderUp;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.Billing;
using SCM.WMS7.DTO.Edit.KF;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OSDOrder;
using SCM.WMS7.DTO.OverseasWarehouseCode;
using SCM.WMS7.DTO.PackPlan;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.PutAway;
using SCM.WMS7.DTO.ReceiptDetail;
using SCM.WMS7.DTO.Reports;
using SCM.WMS7.DTO.Reports.StockChecking;
using SCM.WMS7.DTO.Reports.tempdata;
using SCM.WMS7.DTO.Reports.Transfer;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Send;
using SCM.WMS7.DTO.SSO;
using SCM.WMS7.DTO.Delivery;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Delivery;
using SCM.WMS7.DTO.SharedPoolSku;
using SCM.WMS7.DTO.ShippingOrderDetailList;
using SCM.WMS7.DTO.Signature;
using SCM.WMS7.DTO.SKU;
using SCM.WMS7.DTO.SSCC;
using SCM.WMS7.DTO.Upgrade;
using SCM.WMS7.DTO.User;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.PhysicalModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Delivery;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Upgrade.DBService;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
  public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
  {
    /// <summary>
    /// 出库账单生成
    /// </summary>
    /// <param name="hissearchParameters"></param>
    /// <param name="whconfig"></param>
    /// <param name="days"></param>
    /// <returns></returns>
    public string CreateInventoryInvoice(SearchParameters hissearchParameters, WHConfigQueryDTO whconfig, int days = 0)
    {
      // Passes false as the last argument, so this entry point and the receipt-tracking variant
      // share one implementation.
      return this.CreateInventoryInvoiceTrackReceipt(hissearchParameters, whconfig, days, false);
    }

    /// <summary>
    /// 渠道派送单收费明细生成
    /// </summary>
    /// <returns></returns>
    public ChargeResult BuildOMSCharge(string whid, string type, string jsondata)
    {
      // This result is returned even when charging fails; in that case TotalCharge stays 0 and
      // ErrorMsg holds the failure text.
      var result = new ChargeResult();


      // The child container is built for the given warehouse id and disposed at the end of the
      // using block, so the work context and billing service live only for this call.
      using (var childContainer = UnityTool.GetCreateChildContainer(whid))
      {
        var workContext = childContainer.WorkContext as IWmsWorkContext;
        var billingService = workContext.Resolve<BillingService>();
        var billongcharge = new BillingCharge();
        var billingparam = new BillingChargeParameters();
        // Charges are only calculated here: voucher creation and the search check are switched
        // off, and bCharge carries the BillingCharge object used by the build call.
        billingparam.IsCreatedVoucher = false;
        billingparam.IsSearchCheck = false;
        billingparam.bCharge = billongcharge;
        // The raw payload is logged before parsing, so a payload that fails to deserialize is
        // still recorded.
        CommonMethod.InsertTxt(C.R("BaseInfoService_000285：") + jsondata, "");
        result.TotalCharge = 0;
        try
        {
          ReceiptEditDTO objreceipt = null;
          ShippingOrderEditDTO objshipping = null;
          InvOtransferEditDTO objotransfer = null;
          string ownerid = string.Empty;
          string tablename = string.Empty;

          // The type string selects the DTO, the owner used for payment lookup and the billing
          // table name. Any other value leaves all three DTOs null and the owner empty, and both
          // switches below then skip it.
          if (type == "receipt")
          {
            objreceipt = JsonConvert.DeserializeObject<ReceiptEditDTO>(jsondata);
            ownerid = objreceipt.OWNER_ID;
            tablename = "Inbound";
          }
          else if (type == "shipping")
          {
            objshipping = JsonConvert.DeserializeObject<ShippingOrderEditDTO>(jsondata);
            ownerid = objshipping.OWNER_ID;
            tablename = "Outbound";

          }
          else if (type == "otransfer")
          {
            objotransfer = JsonConvert.DeserializeObject<InvOtransferEditDTO>(jsondata);
            // BILLING_OWNER is set before BuiltBillingChargeObjectID receives the DTO, so the
            // charge object id is built with this value already in place.
            objotransfer.BILLING_OWNER = "20";
            ownerid = billingService.BuiltBillingChargeObjectID(objotransfer);
            objotransfer.ORDER_FROM_SC = "FromOms";
            tablename = "Otransfer";
          }
          //1.1. 通过计费对象和货主，查找授权码获取供应商和收费方式(币种和业务群组)及PaymentMode
          PriceMethodPara methodPara = null;
          // methodPara is passed by ref and may be filled by the lookup. An empty payment id
          // aborts the charge with an exception that names the owner; the catch below turns it
          // into ErrorMsg.
          var shipperpay = billingService.GetPaymentID(workContext, "Owner", ownerid, tablename, ref methodPara, null);
          if (string.IsNullOrEmpty(shipperpay))
          {
            throw new Exception(string.Format(C.R($"BaseInfoService_000286"), ownerid));
          }
          switch (type)
          {
            case "receipt":
              //新加收货明细历史表
              if (objreceipt.ReceiptDetailList != null && objreceipt.ReceiptDetailList.Count > 0)
              {
                // Each receipt line is copied into a history line whose RECEIVED_QTY is the line's
                // EXPECTED_QTY. A single line without SKU_OWNER_ID aborts the whole charge. A null
                // or empty detail list leaves the history list as it was deserialized.
                objreceipt.ReceiptDetailHistoryList = new List<ReceiptDetailHistoryEditDTO>();
                foreach (var item in objreceipt.ReceiptDetailList)
                {
                  if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                  {
                    throw new Exception(C.R($"BaseInfoService_000282"));
                  }
                  var history = new ReceiptDetailHistoryEditDTO();
                  WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, ReceiptDetailHistoryEditDTO>(item, history);
                  history.RECEIVED_QTY = item.EXPECTED_QTY;
                  objreceipt.ReceiptDetailHistoryList.Add(history);
                }
              }
              break;
            case "shipping":
              if (objshipping.ShippingOrderDetailList != null && objshipping.ShippingOrderDetailList.Count > 0)
              {
                // Each order line becomes a pick detail with ALLOCATED_QTY set to ORIGINAL_QTY. As
                // with receipts, a missing SKU_OWNER_ID on any line aborts the charge.
                objshipping.ShippingPickDetailList = new List<ShippingPickDetailEditDTO>();
                foreach (var item in objshipping.ShippingOrderDetailList)
                {
                    if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                    {
                      throw new Exception(C.R($"BaseInfoService_000284"));
                    }
                  var studciPic = new ShippingPickDetailEditDTO();
                  WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, ShippingPickDetailEditDTO>(item, studciPic);

                  studciPic.ALLOCATED_QTY = item.ORIGINAL_QTY;
                  objshipping.ShippingPickDetailList.Add(studciPic);
                }
              }
              break;
            case "otransfer":
              if (objotransfer.detailList != null && objotransfer.detailList.Count > 0)
              {
                // Transfer lines are copied field by field without a SKU_OWNER_ID check, and
                // OTRANSFER_QTY is converted to decimal with Convert.ToDecimal.
                objotransfer.OtransferPickdetailList = new List<InvOtransferOpickDetailQueryDTO>();
                foreach (var item in objotransfer.detailList)
                {
                  var studciPic = new InvOtransferOpickDetailQueryDTO();
                  studciPic.OWNER_ID = item.OWNER_ID;
                  studciPic.SKU_ID = item.SKU_ID;
                  studciPic.TO_OWNER_ID = item.TO_OWNER_ID;
                  studciPic.TO_SKU_ID = item.TO_SKU_ID;
                  studciPic.OTRANSFER_QTY = Convert.ToDecimal(item.OTRANSFER_QTY);
                  studciPic.SKU_OWNER_ID = item.SKU_OWNER_ID;
                  objotransfer.OtransferPickdetailList.Add(studciPic);
                }
              }
              break;
          }
          //2 调用收费实体
          switch (type)
          {
            case "receipt":
              // TableName lists the tables and views handed to the billing step together with the
              // entity.
              billingparam.objBillingEntityDB = objreceipt;
              billingparam.TableName = "RECEIPT,RECEIPT_DETAIL,RECEIPT_UDF,RECEIPT_DETAIL_HISTORY,RECEIPT_TRANSPORT,PUTAWAY_DETAIL,PUTAWAY_TASK_DETAIL,QC_DETAIL,QC_DETAIL_HISTORY,v_receipt_list,v_receipt_detail_list,v_receipt_detail_history";
              result.LogContent = billingService.BuildReceiptCharge(workContext, objreceipt, billingparam);
              // TOTAL_CONTRACT_CHARGE and PaymentMode are read back from billingparam after the
              // build call, because that call leaves its totals on the parameter object. The same
              // applies to the other two cases.
              result.TotalCharge = billingparam.TOTAL_CONTRACT_CHARGE;
              result.PaymentMode = billingparam.PaymentMode;
              break;
            case "shipping":
              billingparam.objBillingEntityDB = objshipping;
              billingparam.TableName = "SHIPPING_ORDER,SHIPPING_ORDER_DETAIL,SHIPPING_UDF,SHIPPING_PICK_DETAIL,SHIPPING_TRANSPORT,SHIPPING_DETAIL_HISTORY,v_shipping_list,v_shipping_detail_list,v_shipping_pick_list,v_shipping_detail_history";
              result.LogContent = billingService.BuildShippingOrderCharge(workContext, objshipping, billingparam);
              result.TotalCharge = billingparam.TOTAL_CONTRACT_CHARGE;
              result.PaymentMode = billingparam.PaymentMode;
              break;
            case "otransfer":
              billingparam.objBillingEntityDB = objotransfer;
              billingparam.TableName = "INV_OTRANSFER,INV_OTRANSFER_DETAIL,INV_OTRANSFER_OPICK_DETAIL";
              result.LogContent = billingService.BuildInvOtransferCharge(workContext, objotransfer, billingparam);
              result.TotalCharge = billingparam.TOTAL_CONTRACT_CHARGE;
              result.PaymentMode = billingparam.PaymentMode;
              // The transfer's OTR_UDF7 is paired with one (LINE_ID, OTRD_UDF8, OTRD_UDF9) entry
              // per detail line and serialized to JSON. A null detailList throws here and ends up
              // in ErrorMsg.
              result.InvOtransfer = new bi<string,List< bj<decimal, string, string>>>(objotransfer.OTR_UDF7,objotransfer.detailList.Select(n=>new bj<decimal,string,string>(n.LINE_ID, n.OTRD_UDF8, n.OTRD_UDF9)).ToList()).JsonSerializer(false);
              break;
          }
        }catch (Exception ex)
        { 
          // Only the message reaches the caller, while the whole exception is serialized into the
          // log.
          result.ErrorMsg = ex.Message;
          CommonMethod.InsertTxt(C.R("BaseInfoService_000287：") + ex.JsonSerializer(false), "");
        }
      }
      return result;

    }

    /// <summary>
    /// 在分配池通过商品、批次、库存id自动取货
    /// </summary>
    /// <param name="waveId"></param>
    /// <param name="uniqueKey"></param>
    /// <param name="qty"></param>
    public void PickByInvUniqueKeyByWaveId(string waveId,decimal qty,string field,string uniqueKey)
    {
      // First throws when the lookup returns nothing, so an unknown key fails before any work is
      // done.
      var list = GetInventoryByUniqueKeyByWaveId(waveId,field, uniqueKey);
      var inv = list.First();
      // The record must have its full quantity available (AVAILABLE_QTY equal to INV_QTY),
      // otherwise picking is refused.
      if(inv.AVAILABLE_QTY != inv.INV_QTY)
      {
        throw new BusinessException(C.R($"WebApiService_000021"));
      }
      var allocationProcessor = unity.Resolve<AllocationProcessor>();
      var pickProcessor = unity.Resolve<PickProcessor>();
      var shippingDetailListRepository = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
      //获取波次单据出库明细
      List<int> orderStatusLimit = new List<int> { 10, 15, 25, 55 };
      // Wave, status and SKU are filtered in the query, while the open-quantity test runs in
      // memory after ToList. Ordering by order id and then line id fixes which lines are filled
      // first.
      var allDetails = shippingDetailListRepository.GetQueryableByQuery(p => p.WAVE_ID == waveId
      && orderStatusLimit.Contains(p.ORDER_STATUS_SC) && p.SKU_ID == inv.SKU_ID).ToList().Where(r => r.PICKED_QTY.GetValueOrDefault() + r.ALLOCATED_QTY.GetValueOrDefault() + r.SHIPPED_QTY.GetValueOrDefault() < r.ORDER_QTY.GetValueOrDefault()).OrderBy(r => r.SHIPPING_ORDER_ID).ThenBy(n => n.LINE_ID).ToList();
      // Total open quantity is ordered minus picked, allocated and shipped. Example: lines with 3
      // and 5 open give 8, so a request for 9 is rejected before the transaction starts.
      var sumAvaliableQty = allDetails.Sum(r => r.ORDER_QTY.GetValueOrDefault() - r.PICKED_QTY.GetValueOrDefault() - r.ALLOCATED_QTY.GetValueOrDefault() - r.SHIPPED_QTY.GetValueOrDefault());
      if(qty > sumAvaliableQty)
      {
        throw new BusinessException(C.R($"WebApiService_000022"));
      }
      using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction())
      {
        try
        {
          foreach (var item in allDetails)
          {
            // SetProcessData loads the line into allocationProcessor.Detail. Lines it cannot load
            // leave Detail null and are skipped.
            allocationProcessor.SetProcessData(item.SHIPPING_ORDER_ID, item.LINE_ID, true, true, null);

            List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();
            if (allocationProcessor.Detail != null)
            {
              // Once qty reaches 0 the loop still walks the remaining lines but changes nothing.
              if (qty > 0)
              {
                var avaliableQty = allocationProcessor.Detail.ORDER_QTY.GetValueOrDefault() - allocationProcessor.Detail.PICKED_QTY.GetValueOrDefault() - allocationProcessor.Detail.ALLOCATED_QTY.GetValueOrDefault() - allocationProcessor.Detail.SHIPPED_QTY.GetValueOrDefault();
                // Each line takes the smaller of its open quantity and what is left. Example: open
                // 3 then 5 with qty 6 allocates 3, then 3.
                if (qty < avaliableQty)
                {
                  avaliableQty = qty;
                }
                // Location, lot, LPN and case come from the inventory record, while pack and unit
                // details come from the order line.
                var pickDetail = new ShippingPickDetailQueryDTO()
                {
                  WH_ID = allocationProcessor.Detail.WH_ID,
                  SHIPPING_ORDER_ID = allocationProcessor.Detail.SHIPPING_ORDER_ID,
                  ORDER_LINE_ID = allocationProcessor.Detail.LINE_ID,
                  ORDER_STATUS_SC = OrderStatus.New.ToString(),
                  OWNER_ID = inv.OWNER_ID,
                  SKU_ID = inv.SKU_ID,
                  SKU_NAME = inv.SKU_NAME,
                  PACK_ID = allocationProcessor.Detail.PACK_ID,
                  PACK_QTY = allocationProcessor.Detail.PACK_QTY.GetValueOrDefault(),
                  UOM_ID = allocationProcessor.Detail.UOM_ID,
                  EA_UOM_ID = allocationProcessor.Detail.EA_UOM_ID,
                  ALLOCATED_QTY = avaliableQty,

                  LOC = inv.LOC,
                  LOT = inv.LOT,
                  KEY_LOT = inv.KEY_LOT,
                  LPN_ID = inv.LPN_ID,
                  CASE_ID = inv.CASE_ID
                };
                pickDetails.Add(pickDetail);
                // Allocation runs first, and the pick details it produces are then passed to the
                // pick processor for the same line.
                allocationProcessor.ManualExceute(pickDetails);

                pickProcessor.SetProcessData(allocationProcessor.Detail, true, true, null, true);
                pickProcessor.ManualExceute(allocationProcessor.PickDetails);

                qty -= avaliableQty;
              }
            }
          }
          // The wave status is updated only after commit, using the first detail's order id, and
          // only when the wave had matching lines.
          dbContextTransaction.Commit();
          var firstDetail = allDetails.FirstOrDefault();
          if (firstDetail != null)
          {
            unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>().UpdateWaveStatus(firstDetail.SHIPPING_ORDER_ID, "", null,unity);
          }
        }
        catch (Exception cr)
        {
          // Any failure in allocation or picking rolls back every line's changes and is rethrown
          // to the caller.
          dbContextTransaction.Rollback();
          throw cr;
        }
      }
    }
  }

}
