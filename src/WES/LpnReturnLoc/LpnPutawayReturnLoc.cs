/*
 * Finds where a pallet with new putaway detail lines should be put away, builds putaway task lines
 * toward that location and sends them to the WES device interface, one request per receipt.
 * HasTask stores the pallet id and checks that at least one detail line with status New exists.
 * The base ReturnLoc then calls GetReturnLoc, which loads those lines, fails when there are none,
 * fills the receipt cache, picks one location from the first line and keeps the generated tasks in
 * a field. SendDeviceTask reads that field, so it depends on GetReturnLoc having run first. Every
 * step that reads order or partner data registers a receipt id in the shared receipt cache first.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
  public partial class LpnPutawayReturnLoc : LpnReturnLocBase
  {
    private PutawayProcessor putawayProcessor;

    private InboundFunction inboundFunction;

    /// <summary>
    /// Receipt cache shared by all steps; GetOrder and GetPartner are called with no receipt id
    /// right after Register, so each read follows a Register call.
    /// </summary>
    private CacheReceiptRelatedData relatedData;

    /// <summary>
    /// Task lines from the last GetReturnLoc call, all aimed at the same suggested location.
    /// </summary>
    private List<putaway_task_detail> tasks;

    public override LpnReturnLocType Type => LpnReturnLocType.Putaway;

    public LpnPutawayReturnLoc(IWmsWorkContext unity, CrudRepositoryBase repo, SCM.WMS7.Service.IService.ILocationManager locationService)
      : base(unity, repo, locationService)
    {
      putawayProcessor = unity.Resolve<PutawayProcessor>();
      inboundFunction = unity.Resolve<InboundFunction>();
      relatedData = unity.Resolve<CacheReceiptRelatedData>();
    }

    public override bool HasTask(string lpnId)
    {
      // Keeps the id on this instance, so a later ReturnLoc call with the same id skips Reset.
      LpnId = lpnId;
      return GetDetailSearch(lpnId).Any();
    }

    protected override string GetReturnLoc()
    {
      List<putaway_detail> details = GetDetails(LpnId);
      CheckHasDetails(LpnId, details);
      PrepareData(details);
      // The variable empty holds the suggested location; on the queue-processing path it is null
      // when no location id comes back.
      string empty = CalcSuggestLoc(details);
      // Creates tasks for every detail line, all pointing at the single location computed from the
      // first line.
      tasks = GeneratePutawayTask(details, empty);
      return empty;
    }

    public override string SendDeviceTask()
    {
      // No task lines means no device request and a null task id.
      if (tasks.Count == 0)
      {
        return null;
      }
      // Equipment is bound to LpnReturnLoc, the location the base ReturnLoc stored from
      // GetReturnLoc.
      DeviceInteractiveTaskBase deviceInteractiveTask = GetDeviceInteractiveTask(Module.WES, "Putaway");
      // One request per receipt: task lines from receipts R1, R1 and R2 produce two SendTask
      // calls, the first carrying two lines.
      foreach (IGrouping<string, putaway_task_detail> item in tasks.GroupBy((putaway_task_detail n) => n.RECEIPT_ID))
      {
        // Register must come first, because GetOrder reads the receipt registered here.
        relatedData.Register(item.Key, null, null, null);
        receipt order = relatedData.GetOrder();
        DeviceTaskDTO request = new DeviceTaskDTO
        {
          ORDER_ID = order.RECEIPT_ID,
          EXTERNAL_ORDER_ID = order.EXTERNAL_RECEIPT_ID,
          PUTAWAY_PORT_LOC = Options.PutawayPortLoc
        };
        deviceInteractiveTask.SendTask("Putaway", request, item.ToList());
      }
      // All requests go through the same device task object, so the single id it holds is
      // returned.
      return deviceInteractiveTask.DeviceInteractiveTaskId;
    }

    private string CalcSuggestLoc(List<putaway_detail> details)
    {
      string text = null;
      // With a passage set, the search is limited by a PASSAGE condition built from it.
      if (Options.Passage.HasValue)
      {
        QueryModel locFilter = BuildLocationConditions();
        try
        {
          // Only the first detail line drives the suggestion for the whole pallet.
          text = CalcPutawaySuggestLoc(details.First(), locFilter);
        }
        catch (BusinessException ex)
        {
          // Fallback: when other passages are allowed and the error code is PT000001, the same
          // filter is inverted and the search runs again. For example, passage 3 finds nothing, so
          // the retry searches PASSAGE not equal to 3.
          if (IsAllowRevertCondition && ex.MesssageCode == "PT000001")
          {
            RevertCondition(locFilter);
            text = CalcPutawaySuggestLoc(details.First(), locFilter);
          }
          else
          {
            // Any other business error, or a disallowed fallback, is rethrown with its original
            // stack.
            throw;
          }
        }
        return text;
      }
      // No passage means no location filter at all.
      return CalcPutawaySuggestLoc(details.First());
    }

    private string CalcPutawaySuggestLoc(putaway_detail putawayDetail, QueryModel locFilter = null)
    {
      // With the receiving queue-processing switch on, the receipt service is asked for one
      // location (batch size 500, same pallet to the same location), and the passage is passed as
      // a priority, 0 when none.
      if (CommonMethod.IsOrderQueueProcessingSwitchOn(OrderQueueProcessingFunction.Receiving, unity))
      {
        return GetSuggestLocs(putawayDetail, new SuggestLocOptions
        {
          SuggestLocQty = 1,
          SuggestLocBatchCount = 500,
          IsSameLpnToSameLoc = true,
          putawaySuggestLocFilter = locFilter
        }, Options.Passage.HasValue ? Convert.ToInt32(Options.Passage) : 0).LocIds.FirstOrDefault();
      }
      // Otherwise the inbound function computes the location with the same optional filter.
      return inboundFunction.CalcPutawaySuggestLoc(putawayDetail, locFilter);
    }

    /// <summary>
    /// Suggested locations for what is still to put away on the line, preferring the passage (0:
    /// none).
    /// </summary>
    private SuggectLocResponseDTO GetSuggestLocs(putaway_detail putawayDetail, SuggestLocOptions options, int priorityPassage)
    {
      // Registers the receipt so GetPartner below reads that receipt's partner.
      relatedData.Register(putawayDetail.RECEIPT_ID, null, null, null);
      LotAttributeDTO lot = new LotAttributeDTO();
      SCM.WMS7.DTO.AutoMapper.Extend(lot, putawayDetail);
      // Qty is the received quantity reduced by the quantity already put away, via GetDecReduce.
      // CustomerId is null when the receipt has no partner.
      return unity.Resolve<SCM.WMS7.Service.IService.IReceiptService>().CalcSuggestLocIds(new SuggestLocRequestDTO
      {
        OwnerId = putawayDetail.OWNER_ID,
        SkuOwnerId = putawayDetail.SKU_OWNER_ID,
        SkuId = putawayDetail.SKU_ID,
        LpnId = putawayDetail.LPN_ID,
        CaseId = putawayDetail.CASE_ID,
        Lot = lot,
        KeyLot = putawayDetail.KEY_LOT,
        PackId = putawayDetail.PACK_ID,
        Qty = CommonMethod.GetDecReduce(putawayDetail.RECEIVED_QTY, putawayDetail.PUTAWAY_QTY),
        ReceiptId = putawayDetail.RECEIPT_ID,
        PtLineId = putawayDetail.LINE_ID,
        FromLoc = putawayDetail.LOC,
        PriorityPassage = priorityPassage,
        putawaySuggestLocFilter = options.putawaySuggestLocFilter,
        CustomerId = relatedData.GetPartner()?.CUSTOMER_ID,
      }, options);
    }

    private List<putaway_task_detail> GeneratePutawayTask(List<putaway_detail> details, string loc)
    {
      // Grouping by receipt lets SetProcessData run once per receipt before any of that receipt's
      // lines.
      IEnumerable<IGrouping<string, putaway_detail>> enumerable = from n in details
                                                                  group n by n.RECEIPT_ID;
      List<putaway_task_detail> list = new List<putaway_task_detail>();
      foreach (IGrouping<string, putaway_detail> item in enumerable)
      {
        string key = item.Key;
        relatedData.Register(key, null, null, null);
        // The processor is set to this receipt before CreateTask uses it for the receipt's lines.
        putawayProcessor.SetProcessData(key);
        foreach (putaway_detail detail in item)
        {
          // CreateTask returns a collection, so one detail line can add several task lines.
          list.AddRange(putawayProcessor.CreateTask(detail, loc));
        }
      }
      return list;
    }

    private void CheckHasDetails(string lpnId, List<putaway_detail> details)
    {
      if (details.Count == 0)
      {
        // Localized business error that names the pallet.
        throw new BusinessException(string.Format(C.R("托盘[{0}]没有收货上架的任务"), lpnId));
      }
    }

    private List<putaway_detail> GetDetails(string lpnId)
    {
      return GetDetailSearch(lpnId).ToList();
    }

    private IQueryable<putaway_detail> GetDetailSearch(string lpnId)
    {
      // Only lines with status New count, so pallets whose lines have moved past New report no
      // task.
      return repo.GetQueryableByQuery<putaway_detail>((putaway_detail n) => n.LPN_ID == lpnId && n.PT_STATUS_SC == PutawayStatus.New);
    }

    private void PrepareData(List<putaway_detail> details)
    {
      // Loads cache data for each distinct receipt once, before the per-receipt steps that
      // register those ids.
      List<string> receiptIds = details.Select((putaway_detail n) => n.RECEIPT_ID).Distinct().ToList();
      relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, new List<receipt_process>(), new List<receipt_process_list>(), null, null);
    }
  }
}
