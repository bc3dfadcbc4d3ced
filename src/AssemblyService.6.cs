/*
 * Builds the records of an assembly order: pick details for an allocated bom component, assembly
 * detail lines for the received output, and a per-lot split of received quantities. Allocation
 * maps a pick query onto one pick detail and, when over-allocation is allowed, splits it into a
 * line that covers the bom's remaining need and an extra line flagged "Y". New assembly details
 * are inserted through _repo and also added to the shared Details list. Lot splitting spreads each
 * received quantity over the order's picked lines of the first main component, so BomDetails must
 * hold such a component, which IsHasMainConponent checks.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Extensions.Auth;
using Quantum.Extensions.EFCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ERP;
using SCM.WMS7.DTO.IQuery;
using SCM.WMS7.DTO.MasterData;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Trigger.Assembly;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.NewCommon;
using SCM.WMS7.Service.SendMessageApp;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
  public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
  {
    /// <summary>
    /// Returns one pick detail, or with allowOverAllocate one or two. It also writes warehouse,
    /// target location, rule and a newly generated PICK_ID back into allocateInfo.
    /// </summary>
    private List<assembly_pick_detail> CreateAssemblyAllocatedDetail(assembly_order order, assembly_bom_detail bom, List<assembly_pick_detail> bomPickDetails, ShippingPickDetailQueryDTO allocateInfo, bool allowOverAllocate)
    {
      decimal qty = 1;
      allocateInfo.WH_ID = order.WH_ID;
      allocateInfo.TO_LOC = order.ASSEMBLY_LOC;
      allocateInfo.ALLOCATE_RULE_ID = "STD";
      allocateInfo.ALLOCATE_RULE_LINE_ID = qty;
      allocateInfo.REVIEWED_QTY = 0;
      allocateInfo.SHIPPED_QTY = 0;
      allocateInfo.STOCKUP_QTY = 0;
      if (string.IsNullOrEmpty(allocateInfo.SKU_OWNER_ID))
      {
        allocateInfo.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(allocateInfo.OWNER_ID, _unity);

      }
      // A new number is drawn on every call, and the over-allocation branch can draw a second one.
      allocateInfo.PICK_ID = _genService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", null);

      var detail = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, assembly_pick_detail>(allocateInfo);
      detail.ASSEMBLY_ID = order.ASSEMBLY_ID;
      detail.ASSEMBLY_PICK_ID = allocateInfo.PICK_ID;
      detail.LINE_ID = allocateInfo.ORDER_LINE_ID;
      detail.ALLOCATED_QTY = allocateInfo.ALLOCATED_QTY;
      detail.ASSEMBLY_STATUS = "10";
      detail.HANDOVER_STATUS_SC = HandOverStatusEnum.New;
      AutoFillModelData(detail);

      var details = new List<assembly_pick_detail>();
      if (!allowOverAllocate)
      {
        details.Add(detail);
      }
      else
      {
        // Only lines not flagged as consumables over-allocation count toward the bom quantity
        // already covered.
        var pickDetails = bomPickDetails.Where(b => b.IS_CONSUMABLES_OVER_ALLOCATE == "N").ToList();

        var bomQty = CommonMethod.GetDecValue(bom.ASSEMBLY_BOM_QTY);
        var allocatedTotalQty = CommonMethod.GetDecValue(pickDetails.Sum(b => b.ALLOCATED_QTY + b.PICKED_QTY));
        var bomAllocateQty  = CommonMethod.GetDecValue(detail.ALLOCATED_QTY);
        // Example: bom qty 10, existing allocated plus picked 7, new allocation 5 gives diff 3.
        // The first line takes 3, and the remaining 2 go to a second line flagged "Y". When diff
        // is 0 or less, only the flagged line is made, holding the whole 5.
        var diff = bomQty - allocatedTotalQty;
        if (diff > 0)
        {
          // The copy keeps the original ASSEMBLY_PICK_ID, so only the flagged line needs a new
          // number.
          var firstDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, assembly_pick_detail>(detail);
          firstDetail.ALLOCATED_QTY = bomAllocateQty > diff ? diff : bomAllocateQty;
          details.Add(firstDetail);

          bomAllocateQty -= CommonMethod.GetDecReduce(firstDetail.ALLOCATED_QTY);
        }
        if (bomAllocateQty > 0)
        {
          var secondDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, assembly_pick_detail>(detail);
          secondDetail.ASSEMBLY_PICK_ID = _genService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", null);
          secondDetail.IS_CONSUMABLES_OVER_ALLOCATE = "Y";
          secondDetail.ALLOCATED_QTY = bomAllocateQty;
          details.Add(secondDetail);
        }
      }
      return details;
    }

    /// <summary>
    /// Lot attributes are copied first, so the order's warehouse, owner, sku and location set below
    /// override any matching values from the lot.
    /// </summary>
    private assembly_detail CreatedAssemblyDetail(assembly_order assemblyorder, decimal? qty, lot_attribute lot, decimal lineID = 1)
    {
      assembly_detail assemblydetail = new assembly_detail();
      assemblydetail.Extend(lot);
      assemblydetail.WH_ID = assemblyorder.WH_ID;
      assemblydetail.ASSEMBLY_ID = assemblyorder.ASSEMBLY_ID;
      assemblydetail.LINE_ID = lineID;
      assemblydetail.PT_STATUS_SC = "10";
      assemblydetail.OWNER_ID = assemblyorder.OWNER_ID;
      assemblydetail.SKU_OWNER_ID = assemblyorder.SKU_OWNER_ID;
      assemblydetail.SKU_ID = assemblyorder.SKU_ID;
      assemblydetail.SKU_NAME = assemblyorder.SKU_NAME;
      assemblydetail.ASSEMBLY_QTY = qty;
      assemblydetail.LOC = assemblyorder.ASSEMBLY_LOC;
      // When the lot carries no pack, the sku's own pack is used.
      if (string.IsNullOrEmpty(assemblydetail.PACK_ID))
      {
        var sku = _repo.Get<sku>(p => p.OWNER_ID == assemblydetail.OWNER_ID && p.SKU_ID == assemblydetail.SKU_ID);
        assemblydetail.PACK_ID = sku.PACK_ID;
      }
      AutoFillModelData(assemblydetail);
      SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(assemblydetail, true);
      // Missing or minimum receipt dates default to now, and the first receipt date then follows
      // the receipt date.
      if (assemblydetail.RECEIPT_DATE == null || assemblydetail.RECEIPT_DATE == DateTime.MinValue)
        assemblydetail.RECEIPT_DATE = DateTime.Now;
      if (assemblydetail.FIRST_RECEIPT_DATE == null || assemblydetail.FIRST_RECEIPT_DATE == DateTime.MinValue)
        assemblydetail.FIRST_RECEIPT_DATE = assemblydetail.RECEIPT_DATE;

      // The detail is both queued for insert and kept in Details for later steps of the same
      // service instance.
      _repo.Insert(assemblydetail);
      Details.Add(assemblydetail);
      return assemblydetail;
    }

    /// <summary>
    /// Splits received quantities into entries per lot, in main-component units.
    /// </summary>
    private List<AssemblyOrderReceivedReqeustDTO> GroupByLot(List<AssemblyOrderReceivedReqeustDTO> receiveds)
    {
      var resulfList = new List<AssemblyOrderReceivedReqeustDTO>();
      var firstMainConponentDetail = BomDetails.FirstOrDefault(n => n.IS_MAIN_CONPONENT == "Y");
      var canAssemblyStatus = new List<string> { AssemblyOrderStatus.PartPicked.ToString(), AssemblyOrderStatus.Picked.ToString(), AssemblyOrderStatus.Moved.ToString(), AssemblyOrderStatus.PartAssemlby.ToString() };
      // Loaded without tracking, so the PICKED_QTY decrements below only use up this in-memory
      // copy and are never saved.
      var pickDetails = _repo.GetQueryableByQuery<assembly_pick_detail>(n => n.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID && n.SKU_ID == firstMainConponentDetail.SKU_ID && n.PICKED_QTY > 0 && canAssemblyStatus.Contains(n.ASSEMBLY_STATUS)).AsNoTracking()
          .OrderBy(o => o.ASSEMBLY_PICK_ID).ToList();
      if (_lotAttributeDto != null)
      {
        // With a lot attribute filter, the pick order follows the lot sorting instead of the pick
        // id.
        pickDetails = SortByLotAssemblyPickDetail(pickDetails);
      }
      foreach (var item in receiveds)
      {
        // Converts assembly quantity to component quantity. For example, ASSEMBLY_QTY 3 with
        // BOM_QTY 2 needs 6.
        var currentAssemblyQty = item.ASSEMBLY_QTY * firstMainConponentDetail.BOM_QTY.GetValueOrDefault();
        // Picks are consumed in order and shared across received items. With picks of 4 and 5, a
        // need of 6 gives entries of 4 and 2, and 3 stays on the second pick for the next item.
        // Any need left after all picks are used gives no entry.
        foreach (var pick in pickDetails.Where(w => w.PICKED_QTY > default(decimal)))
        {
          var newitem = new AssemblyOrderReceivedReqeustDTO();
          newitem.Extend(item);
          if (pick.PICKED_QTY > currentAssemblyQty)
          {
            pick.PICKED_QTY = CommonMethod.GetDecReduce(pick.PICKED_QTY, currentAssemblyQty);
            newitem.ASSEMBLY_QTY = currentAssemblyQty;
            currentAssemblyQty = default(decimal);
          }
          else
          {
            currentAssemblyQty = CommonMethod.GetDecReduce(currentAssemblyQty, pick.PICKED_QTY);
            newitem.ASSEMBLY_QTY = pick.PICKED_QTY.GetValueOrDefault();
            pick.PICKED_QTY = default(decimal);
          }
          newitem.LOT = pick.LOT;
          resulfList.Add(newitem);
          if (currentAssemblyQty == decimal.Zero)
            break;
        }
      }
      // Second pass: a remainder that is not a whole multiple of BOM_QTY is moved to an open entry
      // that later items fill up. For example, with BOM_QTY 2, lot A 3 and lot B 3: A becomes 2
      // plus an open A 1. B then gives 1 to fill A's open entry to 2, keeping 2 itself.
      var renList = new List<AssemblyOrderReceivedReqeustDTO>();
      foreach (var item in resulfList)
      {
        var gr = renList.FirstOrDefault(f => !f.IS_FULL);
        if (gr != null)
        {
          item.ASSEMBLY_QTY = CommonMethod.GetDecReduce(item.ASSEMBLY_QTY, CommonMethod.GetDecReduce(firstMainConponentDetail.BOM_QTY.GetValueOrDefault(), gr.ASSEMBLY_QTY));
          gr.ASSEMBLY_QTY = firstMainConponentDetail.BOM_QTY.GetValueOrDefault();
          gr.IS_FULL = true;
        }
        // Holds only the part of the quantity that is not a multiple of BOM_QTY.
        if (item.ASSEMBLY_QTY % firstMainConponentDetail.BOM_QTY.GetValueOrDefault() != decimal.Zero)
        {
          var qty = item.ASSEMBLY_QTY % firstMainConponentDetail.BOM_QTY.GetValueOrDefault();
          item.ASSEMBLY_QTY = CommonMethod.GetDecReduce(item.ASSEMBLY_QTY, qty);
          var newitem = new AssemblyOrderReceivedReqeustDTO();
          newitem.Extend(item);
          newitem.ASSEMBLY_QTY = qty;
          newitem.IS_FULL = false;
          renList.Add(newitem);
        }
      }
      resulfList.AddRange(renList);
      var renList2 = new List<AssemblyOrderReceivedReqeustDTO>(resulfList);
      resulfList.ForEach(m =>
      {
        var outentity = new AssemblyOrderReceivedReqeustDTO();
        if (string.IsNullOrWhiteSpace(m.LOT))
        {
          return;
        }
      });
      // The entries of each lot become one, of their total quantity (a lot picked from several pallets gives several).
      resulfList = resulfList.GroupBy(g => g.LOT).Select(w => { var first = w.First(); first.ASSEMBLY_QTY = w.Sum(s => s.ASSEMBLY_QTY); return first; }).ToList();
      // Runs after the lot merge; an entry without a lot stops the whole receipt with a
      // BusinessException.
      resulfList.ForEach(m =>
      {
        var outentity = new AssemblyOrderReceivedReqeustDTO();
        if (string.IsNullOrWhiteSpace(m.LOT))
        {
          throw new BusinessException("批号不允许为空!");
        }
      });

      return resulfList;
    }

    /// <summary>
    /// Throws a BusinessException unless at least one bom detail is flagged "Y" as main component,
    /// which GroupByLot relies on.
    /// </summary>
    private void IsHasMainConponent()
    {
      if (!BomDetails.Any(n => n.IS_MAIN_CONPONENT == "Y"))
      {
        throw new BusinessException("请先设置Bom主要子件标识");
      }
    }
  }
}
