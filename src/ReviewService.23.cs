/*
 * Reviews picked goods on outbound orders, mainly kits whose parts are defined by BOM rows.
 * SuitMethod loads the kit's BOM and the order's pick rows for it. It then calls CompositeSuitCode
 * to put the scanned part into a carton's packing row and mark pick rows reviewed. When the
 * scanned part is the first main part and the review finishes more whole sets, it also packs and
 * reviews the non-main parts in proportion. New packing rows are collected in one list and
 * committed with the updates in a single unit of work. ValidateShippingOrderByID finds an order by
 * internal or external number, checks it for the review step, and logs an event if it is
 * cancelled.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.MUDCode;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebApi;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.RF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.DTO;
using SCM.WMS7.Model.UintTest;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.WMS7.IService.RestFul;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SysManage;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Transfer;
using Dapper;
using Quantum.FrameWorkCore.Identity;
using SCM.WMS7.DTO.ApiModel;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
  public partial class ReviewService : BaseService, IReviewService
  {
    /// <summary>
    /// 套装复核
    /// </summary>
    private void SuitMethod(string newSuitCode, string suitCode, shipping_pick_detail orgPickData, decimal reviewQty, string cartonNo, string shippingPackingId,out decimal sumPackingQty)
    {
      // The out value starts at zero. Both branches overwrite it through CompositeSuitCode, and
      // the first-main branch then adds the non-main quantities on top.
      sumPackingQty = decimal.Zero;
      DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
      //根据套装获取BOM详情
      List<bom_detail> bomList = _repo.GetByQuery<bom_detail>(
          q => q.OWNER_ID == orgPickData.OWNER_ID
         && q.SKU_ID == suitCode, true);
      if (bomList == null || !bomList.Any()) { throw new BusinessException(C.R("NOT_FOUND") + C.R("SUIT_CODE") + C.R("CORRESPONDING") + C.R("BOM_DETAIL")); }
      // The scanned SKU must be a part of this kit that is flagged as a main part, otherwise the
      // review is refused.
      var nowBomDetial = bomList.FirstOrDefault(f => f.COMPONENT_SKU_ID == newSuitCode && f.IS_MAIN_CONPONENT == "Y");
      if(nowBomDetial == null)
      {
        throw new BusinessException(C.R("当前复核货品不是套装主要子件"));
      }
      //获取其他子件
      var bomSkuIds = bomList.Select(s => s.COMPONENT_SKU_ID).Distinct().ToList();
      // An order line belongs to this kit when its SKU is one of the BOM parts and LOT_ATTR01
      // equals the kit code. The IDs of those lines then select the pick rows.
      var otherPickDetials = _repo.GetByQuery<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == orgPickData.SHIPPING_ORDER_ID
           && bomSkuIds.Contains(q.SKU_ID) && !string.IsNullOrEmpty(q.LOT_ATTR01) && q.LOT_ATTR01 == suitCode, true);
      var linIds = otherPickDetials.Select(s => s.LINE_ID).Distinct().ToList();
      var pickDetials = _repo.GetByQuery<v_shipping_pick_list>(q => q.SHIPPING_ORDER_ID == orgPickData.SHIPPING_ORDER_ID
           && linIds.Contains((decimal)q.ORDER_LINE_ID), true);
      var saveList = new List<shipping_packing_detail_list>();
      string userssid = UserContext.GetUserSessionID();
      // Among the main parts, the one with the lowest SEQ_NO wins, with SKU as the tie-breaker.
      // Both objects come from bomList, so the check below asks whether the scanned row is that
      // first one.
      var firstRecord = bomList.Where(w => w.IS_MAIN_CONPONENT == "Y").OrderBy(o => o.SEQ_NO).ThenBy(o => o.COMPONENT_SKU_ID).FirstOrDefault();
      if (firstRecord != null && firstRecord == nowBomDetial)
      {//如果是主要子件并复核数量超过套装BOM数量
        CompositeSuitCode(nowBomDetial, reviewQty, pickDetials, orgPickData, cartonNo, shippingPackingId, 
                          user, userssid, saveList,out sumPackingQty);
        var fPickData = pickDetials.Where(p=>p.SKU_ID == nowBomDetial.COMPONENT_SKU_ID 
                    && p.SHIPPING_ORDER_ID == orgPickData.SHIPPING_ORDER_ID).FirstOrDefault();
        // Whole sets finished before and after this review, using the REVIEWED_QTY read when
        // pickDetials was loaded. For example, BOM_QTY 2, already reviewed 3 and reviewQty 2 give
        // floor(1.5)=1 and floor(2.5)=2.
        decimal picklast = Math.Floor(fPickData.REVIEWED_QTY / nowBomDetial.BOM_QTY);
        decimal packinglast = Math.Floor((fPickData.REVIEWED_QTY + reviewQty) / nowBomDetial.BOM_QTY);
        // This is 1 only when at least one more whole set was finished. Reviewing main parts that
        // do not finish a set packs no other parts.
        int mergRet = packinglast - picklast > decimal.Zero ? 1 : 0;
        if (mergRet > decimal.Zero)
        {
          var otherBomDetial = bomList.Where(w => w.IS_MAIN_CONPONENT == "N").ToList();
          foreach (var bomItem in otherBomDetial)
          {
            // Each other component's amount is the number of sets just finished times its own
            // BOM_QTY. For example, 2 sets and BOM_QTY 3 give 6. It is added to sumPackingQty as
            // well as to the carton.
            decimal score = (packinglast - picklast) * bomItem.BOM_QTY;//计算当前的非主要子件应复核量
            sumPackingQty += score;
            var itemPicks = pickDetials.Where(p => p.SKU_ID == bomItem.COMPONENT_SKU_ID).ToList();
            if (itemPicks != null && itemPicks.Any())
            {
              v_shipping_pick_list pickFirstModel = itemPicks.First();
              // If the carton already has a packing row for this owner and SKU, its quantity
              // grows. Otherwise a new row is built from the first pick row and queued in
              // saveList.
              var nowPacking = _repo.Get<shipping_packing_detail_list>(q => q.SHIPPING_PACKING_ID == orgPickData.SHIPPING_ORDER_ID
                  && q.CARTON_NO == cartonNo
                  && q.OWNER_ID == orgPickData.OWNER_ID
                  && q.SKU_ID == pickFirstModel.SKU_ID, false);
              if (nowPacking != null)
              {
                nowPacking.PACKING_QTY = nowPacking.PACKING_QTY + score;
                AutoFillModelData(nowPacking);
                _repo.Update(nowPacking);
              }
              else
              {
                nowPacking = new shipping_packing_detail_list();
                nowPacking.GUID = Guid.NewGuid().ToString("N");
                nowPacking.CARTON_NO = cartonNo;
                nowPacking.SHIPPING_PACKING_ID = shippingPackingId;
                nowPacking.OWNER_ID = pickFirstModel.OWNER_ID;
                nowPacking.SKU_ID = pickFirstModel.SKU_ID;
                nowPacking.SKU_NAME = pickFirstModel.SKU_NAME;
                nowPacking.PACK_ID = pickFirstModel.PACK_ID;
                nowPacking.UOM_ID = pickFirstModel.UOM_ID;
                nowPacking.EA_UOM_ID = pickFirstModel.EA_UOM_ID;
                nowPacking.PACK_QTY = pickFirstModel.PACK_QTY;
                nowPacking.BARCODE = pickFirstModel.SKU_ID;
                nowPacking.PACKING_QTY = score;
                AutoFillModelData(nowPacking);
                saveList.Add(nowPacking);
              }
              // The part quantity is spread over the pick rows in order. For example, score 5 over
              // usable 3 and 4 gives 3 to the first row and 2 to the second, then the loop stops.
              foreach (var item in itemPicks)
              {
                // The usable quantity comes from CommonMethod.GetDecReduce applied to the picked,
                // reviewed and shipped quantities of the row.
                decimal usableQty = CommonMethod.GetDecReduce(item.PICKED_QTY, item.REVIEWED_QTY, item.SHIPPED_QTY);
                decimal refNum = 0;
                if (score > usableQty)
                {
                  refNum = usableQty;
                  score -= refNum;
                }
                else
                {
                  refNum = score;
                  score = 0;
                }
                UpdatePickDetialStatusAsync(item.SHIPPING_ORDER_ID, item.PICK_ID, refNum, user, userssid, _unity, (int)PaperWorkPickingStatus.Reviewed);
                if (score <= 0) { break; }
              }
            }
          }
        }
      }
      else
      {
        // Other main parts, or the first main part in a kit where it is not first, are packed only
        // by their own scanned quantity.
        CompositeSuitCode(nowBomDetial, reviewQty, pickDetials, orgPickData, cartonNo, shippingPackingId, 
                          user, userssid, saveList,out sumPackingQty);
      }
      // New rows are added in one batch. Commit then saves them together with the updates made
      // through _repo.
      if (saveList.Any())
      {
        _unitOfWork.DataContext.shipping_packing_detail_list.AddRange(saveList);
      }
      _unitOfWork.Commit(true);
    }
    /// <summary>
    /// Packs reviewQty of the given BOM part into the carton and marks that quantity reviewed
    /// across the part's pick rows. New packing rows go into the caller's saveList and are not
    /// saved here.
    /// </summary>
    public void CompositeSuitCode(bom_detail nowBomDetial, decimal reviewQty, List<v_shipping_pick_list> pickDetials, shipping_pick_detail orgPickData, 
      string cartonNo, string shippingPackingId, DTO_LOGIN_USER_INFO user, string userssid, List<shipping_packing_detail_list> saveList,out decimal sumPackingQty)
    {
      sumPackingQty = decimal.Zero;
      var bomItem = nowBomDetial;
      decimal score = reviewQty;//计算当前子件应复核量
      // The out value equals reviewQty even if no pick rows match and nothing is packed.
      sumPackingQty += score;
      var itemPicks = pickDetials.Where(p => p.SKU_ID == bomItem.COMPONENT_SKU_ID).ToList();
      // No pick row for this part means no packing row and no status change.
      if (itemPicks == null || !itemPicks.Any()) { return; }
      v_shipping_pick_list pickFirstModel = itemPicks.First();
      var nowPacking = _repo.Get<shipping_packing_detail_list>(q => q.SHIPPING_PACKING_ID == orgPickData.SHIPPING_ORDER_ID
          && q.CARTON_NO == cartonNo
          && q.OWNER_ID == orgPickData.OWNER_ID
          && q.SKU_ID == pickFirstModel.SKU_ID, false);
      if (nowPacking != null)
      {
        nowPacking.PACKING_QTY = nowPacking.PACKING_QTY + score;
        AutoFillModelData(nowPacking);
        _repo.Update(nowPacking);
      }
      else
      {
        nowPacking = new shipping_packing_detail_list();
        nowPacking.GUID = Guid.NewGuid().ToString("N");
        nowPacking.CARTON_NO = cartonNo;
        nowPacking.SHIPPING_PACKING_ID = shippingPackingId;
        nowPacking.OWNER_ID = pickFirstModel.OWNER_ID;
        nowPacking.SKU_ID = pickFirstModel.SKU_ID;
        nowPacking.SKU_NAME = pickFirstModel.SKU_NAME;
        nowPacking.PACK_ID = pickFirstModel.PACK_ID;
        nowPacking.UOM_ID = pickFirstModel.UOM_ID;
        nowPacking.EA_UOM_ID = pickFirstModel.EA_UOM_ID;
        nowPacking.PACK_QTY = pickFirstModel.PACK_QTY;
        nowPacking.BARCODE = pickFirstModel.SKU_ID;
        nowPacking.PACKING_QTY = score;
        AutoFillModelData(nowPacking);
        saveList.Add(nowPacking);
      }
      // The quantity is handed out row by row, each row taking at most its usable amount. Anything
      // left after the last row is not assigned.
      foreach (var item in itemPicks)
      {
        decimal usableQty = CommonMethod.GetDecReduce(item.PICKED_QTY, item.REVIEWED_QTY, item.SHIPPED_QTY);
        decimal refNum = 0;
        if (score > usableQty)
        {
          refNum = usableQty;
          score -= refNum;
        }
        else
        {
          refNum = score;
          score = 0;
        }
        UpdatePickDetialStatusAsync(item.SHIPPING_ORDER_ID, item.PICK_ID, refNum, user, userssid, _unity, (int)PaperWorkPickingStatus.Reviewed);
        if (score <= 0) { break; }
      }
    }
    /// <summary>
    /// 验证出库单号是否存在，是否可以订单进行复核的
    /// </summary>
    /// <param name="id">出库单号</param>
    /// <param name="toLoc">回仓库位</param>
    /// <param name="isCheckComplete">是否检查实发数量小于已复核数量（还有货品未复核时不通过）</param>
    public shipping_order ValidateShippingOrderByID(string id, string toLoc, bool isCheckComplete = true)
    {
      // If no order matches, this empty instance is what gets checked and returned.
      shipping_order orderModel = new shipping_order();//出库单
      OutboundFunction ofunction = _unity.CR<OutboundFunction>(_ofunction);
      DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
      string userssid = UserContext.GetUserSessionID();
      CrudRepository<shipping_order> shippingOrderCrud = _unity.CR(_shippingOrderCrud);
      // The given number may be the internal order ID or either external order number. The first
      // row found is used.
      var csList = shippingOrderCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == id || q.EXTERNAL_ORDER_ID == id || q.EXTERNAL_ORDER_ID2 == id, true);
      if (csList.Count > 0)
        orderModel = csList[0];
      // The status check for the review step runs before the cancel flag is read. isCheckComplete
      // is passed through unchanged.
      ofunction.CheckShippingOrderStatus(_unity, orderModel.SHIPPING_ORDER_ID, OrderOptionStep.Review, false, isCheckComplete);
      // The cancel flag is compared after trimming and upper-casing, so "y" and " Y " also count.
      if (!string.IsNullOrEmpty(orderModel.IS_CANCEL) && orderModel.IS_CANCEL.Trim().ToUpper() == "Y")
      {
        string _ToLoc = toLoc;
        if (string.IsNullOrWhiteSpace(_ToLoc))
        {
          // Without a location from the caller, the value of system setting SYS-10014 is used.
          sys_setting setting = CacheMethod.GetSysSetting("SYS-10014", _unity);//默认出库取消库位
          _ToLoc = setting.VALUE;
        }
        // The event log is written in a background scoped task with the order's warehouse,
        // numbers, waybill, the Cancelled step and the target location as a JSON array. The return
        // does not wait for it.
        ScopedTask.Run((taskUnity) =>
        {
          MessageTool.SaveEventLog("WMS", C.R("ReviewService_000036"), new string[]
          {
            orderModel.WH_ID,
            orderModel.SHIPPING_ORDER_ID,
            orderModel.EXTERNAL_ORDER_ID,
            orderModel.WAYBILL_NO,
            OrderOptionStep.Cancelled.ToString(),
            _ToLoc
          }.JsonSerializer(), user, userssid, billId: orderModel.SHIPPING_ORDER_ID);
        }
       );
      }
      // A cancelled order is still returned, so callers must read IS_CANCEL themselves.
      return orderModel;
    }
  }
}
