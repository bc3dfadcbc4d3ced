/*
 * Creates putaway tasks for one SKU on one LPN, optionally limited to given receipts, and reports
 * how much is left to put away. Init stores the keys, and the open putaway lines (status New or
 * Processing) are loaded once and cached. CreateTask does nothing without open lines. Otherwise it
 * gets a suggested location, stops if there is none, creates a task for each open line grouped by
 * receipt, and then marks the LPN's container as putting away. GetPutawayInfo reads SuggestLoc,
 * which only CreateTask sets, so the location is filled only after CreateTask has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR {
  public partial class SkuPutawayProcess {
    private IWmsWorkContext unity;
    private CrudRepositoryBase repo;
    private string lpnId;
    private string skuId;
    private string packLevel;
    private List<string>? receiptIds;
    private List<putaway_detail>? putawayDetails;
    private List<putaway_detail> PutawayDetails
    {
      get
      {
        if (putawayDetails is null) {
          putawayDetails = GetPutawayDetails();
        }
        return putawayDetails;
      }
    }
    public string? SuggestLoc
    {
      get;
      private set;
    }

    public SkuPutawayProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
    {
      this.unity = unity;
      this.repo = repo;
    }

    /// <summary>
    /// A null receiptIds means no receipt filter, while an empty list matches no lines at all.
    /// </summary>
    public void Init(string lpnId, string skuId, string packLevel, List<string>? receiptIds)
    {
      this.lpnId = lpnId;
      this.skuId = skuId;
      this.packLevel = packLevel;
      this.receiptIds = receiptIds;
    }

    /// <summary>
    /// 建到货位、事物记录
    /// </summary>
    public void CreateTask()
    {
      if (!PutawayDetails.Any()) {
        return;
      }
      SuggestLoc = GetSuggestLoc();
      CheckSuggestLocIsEmpty();
      CreatePutawayTask();
      SetContainerPutawaying();
    }

    private decimal GetSurplusPutawayQty()
    {
      var putawayDetailQuery = repo.GetQueryableByQuery<putaway_detail>(x => x.LPN_ID == lpnId && x.SKU_ID == skuId);
      if (receiptIds is not null) {
        putawayDetailQuery = putawayDetailQuery.Where(n => receiptIds.Contains(n.RECEIPT_ID));
      }
      var putawayTaskDetailQuery = repo.GetQueryableByQuery<putaway_task_detail>(x2 => x2.LPN_ID == lpnId && x2.SKU_ID == skuId && x2.PT_STATUS_SC == PutawayStatus.Complete);
      if (receiptIds is not null) {
        putawayTaskDetailQuery = putawayTaskDetailQuery.Where(n => receiptIds.Contains(n.RECEIPT_ID));
      }
      // Received quantity minus completed putaway quantity over the same LPN, SKU and receipts;
      // for example, 10 received with 4 already put away gives 6.
      return putawayDetailQuery.Sum(x1 => x1.RECEIVED_QTY).Value - putawayTaskDetailQuery.Sum(x3 => x3.PUTAWAY_QTY).Value;
    }

    private List<putaway_detail> GetPutawayDetails()
    {
      var status = new int[] { PutawayStatus.New, PutawayStatus.Processing };
      var q = repo.GetQueryableByQuery<putaway_detail>(x => x.LPN_ID == lpnId && x.SKU_ID == skuId && status.Contains(x.PT_STATUS_SC));
      if (receiptIds is not null) {
        q = q.Where(x => receiptIds.Contains(x.RECEIPT_ID));
      }
      return q.ToList();
    }

    /// <summary>
    /// The first open putaway line of the LPN and SKU with the quantity still to put away (GetSurplusPutawayQty), the pack
    /// quantity of packLevel and the suggested location, as QUARETORService.CreatePutawayTaskBySku returns it; null without open lines.
    /// </summary>
    public SCM.WMS7.DTO.Query.PutawayDetailQueryDTO GetPutawayInfo()
    {
      if (!PutawayDetails.Any()) {
        return null;
      }
      var info = WmsAutoMapper.Mapper.Map<putaway_detail, SCM.WMS7.DTO.Query.PutawayDetailQueryDTO>(PutawayDetails.First());
      var skuPackService = unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();
      skuPackService.Init(info.PACK_ID);
      info.PUTAWAY_QTY = GetSurplusPutawayQty();
      // The pack of the requested packLevel supplies the pack quantity, and a missing PACK_QTY
      // gives 0.
      info.PACK_QTY = skuPackService.GetPack(packLevel, true).PACK_QTY.GetValueOrDefault();
      info.RECOMMEND_LOC = SuggestLoc;
      return info;
    }

    /// <summary>The location BaseInfoService.GetPutawaydetail suggests for the LPN and SKU, as ReceiptPutawayAppService.CreatePutawayTaskByLpn takes it.</summary>
    private string GetSuggestLoc()
    {
      var result = unity.Resolve<BaseInfoService>().GetPutawaydetail(new SCM.WMS7.DTO.Other.PutawayInfo { LPN_Id = lpnId, SKU_Id = skuId, IsSameSkuLpnToSameLoc = true, ReceiptIds = receiptIds });
      // A null result is not an error here and yields a null location, which
      // CheckSuggestLocIsEmpty then rejects in CreateTask; any other result must report
      // EXEC_RESULT "Y".
      if (result != null && result.EXEC_RESULT != "Y") {
        throw new BusinessException(result.ERROR_MSG);
      }
      return result?.LOC;
    }

    /// <summary>Putaway tasks of the open lines to SuggestLoc, receipt by receipt, as ReceiptPutawayAppService.CreatePutawayTaskByLpn creates them.</summary>
    private void CreatePutawayTask()
    {
      var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.PutawayProcessor>();
      foreach (var group in PutawayDetails.GroupBy(x => x.RECEIPT_ID)) {
        // The processor is given each receipt once, before that receipt's lines are turned into
        // tasks.
        processor.SetProcessData(group.Key);
        foreach (var detail in group) {
          // Lines still New start from a zero putaway quantity before their task is built;
          // Processing lines keep the quantity they already have.
          if (detail.PT_STATUS_SC == PutawayStatus.New) {
            detail.PUTAWAY_QTY = 0;
          }
          processor.CreateTask(detail, SuggestLoc);
        }
      }
    }

    /// <summary>Marks the LPN's container as putting away (CreatePutawayTaskBySkuContainerProcess).</summary>
    private void SetContainerPutawaying()
    {
      var process = unity.Resolve<CreatePutawayTaskBySkuContainerProcess>();
      process.Init(lpnId);
      process.Exceute(null);
    }

    private void CheckSuggestLocIsEmpty()
    {
      if (string.IsNullOrEmpty(SuggestLoc)) {
        throw new BusinessException("没有建议到货位");
      }
    }
  }
}
