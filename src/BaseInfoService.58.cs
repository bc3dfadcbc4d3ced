/*
 * Supplies inbound receiving services over LPN-level receipt rows (receipt_detail_lpn). One path
 * pages those rows under owner, area and location authority filters. It drops rows already
 * received or tied to finished receipts, then enriches each row with zone, area and LPN data. The
 * other path receives the open rows of a single LPN inside one database transaction: it feeds each
 * open receipt line and its rows to the receiving processor, builds history records through
 * GenerateHistory, and may create putaway work. Both paths treat the same receipt statuses as
 * finished: Received, Closed and Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// Returns one DTO per unreceived pallet row on the requested page. Extra conditions are
        /// appended to the caller's queryparameters in place, so the same SearchParameters object
        /// still carries them afterwards. When isCheckLpnStatus is true, a row from a finished
        /// receipt makes the whole call throw; when false, such rows are dropped instead.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ReceiptDetailLpnQueryDTO> GetMoreOrderPalletizedDetailGeneral(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters, SCM.RoleManage.DTO.WHConfigQueryDTO wh, bool ischeckarea, List<string> areaidList, bool isCheckLpnStatus = true)
        {
            // The container is chosen per warehouse; wh is passed by ref, so the call may replace
            // the caller's warehouse object.
            var unitys = UnityTool.GetUnityContainer(ref wh); //获取Unity
            var repo = unitys.Resolve<CrudRepositoryBase>();
            List<SCM.WMS7.DTO.Query.ReceiptDetailLpnQueryDTO> receiptdetaillist = new List<SCM.WMS7.DTO.Query.ReceiptDetailLpnQueryDTO>();
            List<SCM.WMS7.Model.Models.receipt_detail_lpn> receiptdetaillpnlist = new List<Model.Models.receipt_detail_lpn>();

            // Conditions from the user's OWNER authority are always appended before the page query
            // runs, whatever the other flags say.
            queryparameters.QueryModel.Items.AddRange(SCM.WMS7.Service.Common.CommonMethod.GetUserAuthorityCondition(unitys, "OWNER"));
            if (ischeckarea)
            {               
                SCM.WMS7.Service.Common.CommonMethod.SearchAddAuthAreaOrLoc<Model.Models.receipt_detail_lpn>(queryparameters, wh);              
            }

            // A null areaidList skips location filtering entirely; a non-null list makes whatever
            // GetValidAuthorizationLocs returns the full set of allowed LOC values.
            if (areaidList != null)
            {
                List<string> validLocs = SCM.WMS7.Service.Common.CommonMethod.GetValidAuthorizationLocs(Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh, false, unitys, areaidList, null, null);

                queryparameters.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.StdIn, validLocs.ToArray()));
            }

            // Paging runs before the status and IS_RECEIVED filters below, so a page can come back
            // shorter than the requested size, or empty, even when later pages hold open rows.
            receiptdetaillpnlist = repo.GetByPage<SCM.WMS7.Model.Models.receipt_detail_lpn>(queryparameters).ToList();

            if (isCheckLpnStatus)
            {
                CheckReceiptDetailLpnStatus(repo, receiptdetaillpnlist);
            }
            else
            {
                receiptdetaillpnlist = CheckReceiptDetailLpnData(repo, receiptdetaillpnlist);
            }

            // Only rows whose IS_RECEIVED is exactly "Y" are removed; any other value, including
            // null, is kept.
            receiptdetaillpnlist = receiptdetaillpnlist.Where(q => q.IS_RECEIVED != "Y").ToList();


            // Returning here avoids the three lookup queries when nothing is left.
            if (receiptdetaillpnlist == null || receiptdetaillpnlist.Count < 1)
            {
                return receiptdetaillist;
            }

            // Lookups are batched: one query each for locations, zone-to-area rows and LPN
            // headers, keyed by the distinct values on the page, then matched in memory per row.
            List<string> locs = receiptdetaillpnlist.Select(s => s.LOC).Distinct().ToList();
            List<SCM.WMS7.Model.Models.location> locationlist = repo.GetByQuery<SCM.WMS7.Model.Models.location>(q => locs.Contains(q.LOC)).ToList();

            List<string> zooes = locationlist.Select(s => s.ZONE_ID).Distinct().ToList();
            // If a zone appears in several area_detail rows, the first match in the loop supplies
            // AREA_ID.
            List<SCM.WMS7.Model.Models.area_detail> areadetails = repo.GetByQuery<SCM.WMS7.Model.Models.area_detail>(q => zooes.Contains(q.ZONE_ID)).ToList();

            List<string> lpnids = receiptdetaillpnlist.Select(s => s.LPN_ID).Distinct().ToList();
            List<SCM.WMS7.Model.Models.lpn> lpnlist = repo.GetByQuery<SCM.WMS7.Model.Models.lpn>(q => lpnids.Contains(q.LPN_ID));

            foreach (var rdl in receiptdetaillpnlist)
            {
                var receiptdetaillpndto = new SCM.WMS7.DTO.Query.ReceiptDetailLpnQueryDTO();
                WmsAutoMapper.Mapper.Map(rdl, receiptdetaillpndto);

                // Rows with no LOC, or whose LOC has no location record, keep whatever zone,
                // logical location and area values the mapper gave them.
                if (!string.IsNullOrEmpty(receiptdetaillpndto.LOC))
                {
                    var locmodel = locationlist.FirstOrDefault(f => f.LOC == receiptdetaillpndto.LOC);
                    if (locmodel != null)
                    {

                        receiptdetaillpndto.ZONE_ID = locmodel.ZONE_ID;
                        receiptdetaillpndto.PK_LOGICAL_LOC = locmodel.PK_LOGICAL_LOC;
                        receiptdetaillpndto.PT_LOGICAL_LOC = locmodel.PT_LOGICAL_LOC;

                        var zoneModel = areadetails.FirstOrDefault(f => f.ZONE_ID == locmodel.ZONE_ID);
                        if (zoneModel != null)
                        {
                            receiptdetaillpndto.AREA_ID = zoneModel.AREA_ID;
                        }
                    }
                }

                receiptdetaillpndto = receiptdetaillpndto.ToConvertValue<SCM.WMS7.DTO.Query.ReceiptDetailLpnQueryDTO>(true);

                // An LPN_ID with no matching lpn record still gets an LpnEditDTO with an empty
                // LPN_ID, so LPN_DTO is not null for such rows; rows with no LPN_ID keep LPN_DTO
                // as mapped.
                if (!string.IsNullOrEmpty(receiptdetaillpndto.LPN_ID))
                {
                    var lpnModel = lpnlist.FirstOrDefault(f => f.LPN_ID == receiptdetaillpndto.LPN_ID);
                    if (lpnModel != null)
                    {

                        receiptdetaillpndto.LPN_DTO = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.lpn, SCM.WMS7.DTO.Edit.LpnEditDTO>(lpnModel);

                    }
                    else
                    {
                        receiptdetaillpndto.LPN_DTO = new DTO.Edit.LpnEditDTO()
                        {
                            LPN_ID = ""
                        };
                    }
                }

                receiptdetaillist.Add(receiptdetaillpndto);
            }

            return receiptdetaillist;
        }

        /// <summary>
        /// 按LPN收货
        /// </summary>
        public WebApiResult CrossReceivingByLPN(string tolpnid, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Validation failures before the transaction starts are thrown as BusinessException.
            // Any failure inside the transaction is caught and reported instead as a result with
            // EXEC_RESULT "N" and the exception message.
            var loginInfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userSessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

            // This method uses the class-level container, not a per-warehouse one; wh is only
            // passed on to UpdateReceiptPTStatus. The unit of work supplies the DbContext whose
            // transaction wraps the receiving below.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = unity.Resolve<CrudRepositoryBase>();

            // Only rows of this LPN not yet marked received are considered, and they may span
            // several receipts.
            var receiptLpnList = repo.GetByQuery<SCM.WMS7.Model.Models.receipt_detail_lpn>(s => s.LPN_ID == tolpnid && s.IS_RECEIVED != "Y").ToList();
            if (receiptLpnList == null || receiptLpnList.Count < 1)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000150"), tolpnid));
            }

            var inboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();
            var receivingProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.ReceivingProcessor>();
            var inboundFunction = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();

            var receiptids = receiptLpnList.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptDetailLineIdList = receiptLpnList.Select(d => d.RECEIPT_LINE_ID).ToList();
            var rstatus = new List<int>() { SCM.WMS7.DTO.Enum.ReceiptStatus.Received, SCM.WMS7.DTO.Enum.CommonStatus.Closed, SCM.WMS7.DTO.Enum.CommonStatus.Cancelled };
            // Details are loaded by receipt and line id, then filtered in memory through the
            // receipt navigation property, so lines of Received, Closed or Cancelled receipts are
            // skipped; if every line is skipped the call throws.
            var receiptDetails = repo.GetByQuery<SCM.WMS7.Model.Models.receipt_detail>(l => receiptids.Contains(l.RECEIPT_ID) && receiptDetailLineIdList.Contains(l.LINE_ID)).ToList();
            receiptDetails = receiptDetails.Where(s => !rstatus.Contains(s.receipt.RECEIPT_STATUS_SC)).ToList();
            if (receiptDetails == null || receiptDetails.Count < 1)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000151"), tolpnid));
            }

            // Process settings are loaded once per call and looked up per detail by receipt id
            // inside the loop.
            var receiptprocesslist = repo.GetByQuery<SCM.WMS7.Model.Models.receipt_process>(l => receiptids.Contains(l.RECEIPT_ID)).ToList();

            using (var tran = uow.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Each detail is processed with only the LPN rows of its own receipt and line;
                    // the processor is given fresh data through SetProcessData and SetPalletizeds
                    // before every Exceute call.
                    foreach (var receiptDetail in receiptDetails)
                    {
                        var receipt_lpns = receiptLpnList.Where(s => s.RECEIPT_ID == receiptDetail.RECEIPT_ID && s.RECEIPT_LINE_ID == receiptDetail.LINE_ID).ToList();

                        receivingProcessor.SetProcessData(receiptDetail, null, null, true);
                        receivingProcessor.SetPalletizeds(receipt_lpns);

                        // History records are built from the same rows handed to SetPalletizeds,
                        // one record per row.
                        var datas = GenerateHistory(receiptDetail, receipt_lpns);
                        receivingProcessor.Exceute(datas);

                        var processinfo = receiptprocesslist.Where(s => s.RECEIPT_ID == receiptDetail.RECEIPT_ID).FirstOrDefault();
                        // Putaway is created only when both the receipt's IS_RECEIPT_PUTAWAY flag
                        // and the owner's SYS-10005 setting are "Y"; CreatePutaway is given the
                        // same unit of work as the receiving.
                        if (processinfo.IS_RECEIPT_PUTAWAY == "Y")
                        {
                            var owner_setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10005", receiptDetail.OWNER_ID, unity);
                            if (owner_setting != null && owner_setting.VALUE == "Y")
                            {
                                inboundFunction.CreatePutaway(receiptDetail.RECEIPT_ID, unity, uow);

                                inboundFunction.UpdateReceiptPTStatus(receiptDetail.RECEIPT_ID, wh);
                            }
                        }

                    }

                    // Both commits happen only after every detail has been processed, so an
                    // exception from any detail reaches the catch block before anything is
                    // committed.
                    uow.Commit(true);
                    tran.Commit();
                }
                catch (Exception ev)
                {
                    // A rollback failure is only logged, so the original error message still
                    // reaches the caller in the result.
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogError(ex.Message);
                    }
                    return new WebApiResult()
                    {
                        ID = tolpnid,
                        EXEC_RESULT = "N",
                        ERROR_MSG = ev.Message
                    };
                }
                finally
                {
                    // The event log is sent from a separate scoped task on success and on failure,
                    // including after the early return from the catch block.
                    ScopedTask.Run(taskUnity =>
                    {
                        var messageTool = taskUnity.Resolve<MessageTool>();
                        messageTool.SendEventLog(taskUnity);
                    });
                }
            }

            return new WebApiResult()
            {
                ID = tolpnid,
                EXEC_RESULT = "Y"
            };


        }

        /// <summary>
        /// Builds one history record per LPN row. Quantities, pack, lot attributes, dates and
        /// location come from the LPN row; SKU, dimensions, weights, price and warehouse come from
        /// the receipt line. Expected and received quantities both equal PALLETIZED_QTY: 12 gives
        /// 12 and 12, and a null quantity gives 0. LOT and KEY_LOT are left empty, and
        /// IS_EDI_SYNC_FLG is set to "N".
        /// </summary>
        private List<SCM.WMS7.DTO.Edit.ReceiptDetailHistoryEditDTO> GenerateHistory(Model.Models.receipt_detail detail, List<Model.Models.receipt_detail_lpn> lpns)
        {
            return lpns.Select(lpn => new SCM.WMS7.DTO.Edit.ReceiptDetailHistoryEditDTO()
            {
                RECEIPT_ID = detail.RECEIPT_ID,
                RECEIPT_LINE_ID = detail.LINE_ID,
                RDL_LINE_ID = lpn.LINE_ID,
                OWNER_ID = detail.OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                LOT = "",
                LPN_ID = lpn.LPN_ID,
                CASE_ID = lpn.CASE_ID,
                KEY_LOT = "",
                EXPECTED_QTY = lpn.PALLETIZED_QTY ?? 0,
                RECEIVED_QTY = lpn.PALLETIZED_QTY ?? 0,
                PACK_ID = lpn.PACK_ID,
                UOM_ID = lpn.UOM_ID,
                EA_UOM_ID = lpn.EA_UOM_ID,
                PACK_QTY = lpn.PACK_QTY,
                LENGTH = detail.LENGTH,
                WIDTH = detail.WIDTH,
                HEIGHT = detail.HEIGHT,
                VOLUME = detail.VOLUME,
                GROSS_WGT = detail.GROSS_WGT,
                NET_WGT = detail.NET_WGT,
                UNIT_PRICE = detail.UNIT_PRICE,
                LOT_ATTR01 = lpn.LOT_ATTR01,
                LOT_ATTR02 = lpn.LOT_ATTR02,
                LOT_ATTR03 = lpn.LOT_ATTR03,
                LOT_ATTR04 = lpn.LOT_ATTR04,
                LOT_ATTR05 = lpn.LOT_ATTR05,
                LOT_ATTR06 = lpn.LOT_ATTR06,
                LOT_ATTR07 = lpn.LOT_ATTR07,
                LOT_ATTR08 = lpn.LOT_ATTR08,
                LOT_ATTR09 = lpn.LOT_ATTR09,
                LOT_ATTR10 = lpn.LOT_ATTR10,
                LOT_ATTR11 = lpn.LOT_ATTR11,
                LOT_ATTR12 = lpn.LOT_ATTR12,
                LOT_ATTR13 = lpn.LOT_ATTR13,
                LOT_ATTR14 = lpn.LOT_ATTR14,
                LOT_ATTR15 = lpn.LOT_ATTR15,
                LOT_ATTR16 = lpn.LOT_ATTR16,
                LOT_ATTR17 = lpn.LOT_ATTR17,
                LOT_ATTR18 = lpn.LOT_ATTR18,
                LOT_ATTR19 = lpn.LOT_ATTR19,
                LOT_ATTR20 = lpn.LOT_ATTR20,
                LOT_ATTR21 = lpn.LOT_ATTR21,
                LOT_ATTR22 = lpn.LOT_ATTR22,
                LOT_ATTR23 = lpn.LOT_ATTR23,
                LOT_ATTR24 = lpn.LOT_ATTR24,
                LOT_ATTR25 = lpn.LOT_ATTR25,
                LOT_ATTR26 = lpn.LOT_ATTR26,
                LOT_ATTR27 = lpn.LOT_ATTR27,
                LOT_ATTR28 = lpn.LOT_ATTR28,
                LOT_ATTR29 = lpn.LOT_ATTR29,
                LOT_ATTR30 = lpn.LOT_ATTR30,
                FACTORY_CODE = lpn.FACTORY_CODE,
                STORAGE_LOCATION = lpn.STORAGE_LOCATION,
                EXTERNAL_LOT = lpn.EXTERNAL_LOT,
                PRODUCE_DATE = lpn.PRODUCE_DATE,
                EXPIRE_DATE = lpn.EXPIRE_DATE,
                SKU_PROPERTY = lpn.SKU_PROPERTY,
                VENDOR_ID = lpn.VENDOR_ID,
                IS_EDI_SYNC_FLG = "N",
                LOC = lpn.LOC,
                SKU_OWNER_ID = detail.SKU_OWNER_ID,
                WH_ID = detail.WH_ID
            }).ToList();
        }

        /// <summary>
        /// Throws if any row belongs to a Received, Closed or Cancelled receipt, listing each such
        /// receipt id once, joined by ", ". For example, two closed receipts A and B give "A, B".
        /// An empty list queries with no ids and returns without throwing.
        /// </summary>
        private static void CheckReceiptDetailLpnStatus(CrudRepositoryBase repo, List<Model.Models.receipt_detail_lpn> list)
        {
            var receiptids = list.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var rstatus = new List<int>() { SCM.WMS7.DTO.Enum.ReceiptStatus.Received, SCM.WMS7.DTO.Enum.CommonStatus.Closed, SCM.WMS7.DTO.Enum.CommonStatus.Cancelled }; //已收货，已关闭，已取消
            var receiptlist = repo.GetByQuery<SCM.WMS7.Model.Models.receipt>(s => receiptids.Contains(s.RECEIPT_ID) && rstatus.Contains(s.RECEIPT_STATUS_SC)).ToList();
            if (receiptlist != null && receiptlist.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000152"), string.Join(", ", receiptlist.Select(s => s.RECEIPT_ID).Distinct().ToArray())));
            }
        }

        /// <summary>
        /// Non-throwing counterpart of the status check: removes rows whose receipt is Received,
        /// Closed or Cancelled and returns the rest. For example, rows from receipts A, B and B,
        /// where B is Closed, leave only the A row. When no receipt qualifies, the original list
        /// instance is returned unchanged.
        /// </summary>
        private static List<Model.Models.receipt_detail_lpn> CheckReceiptDetailLpnData(CrudRepositoryBase repo, List<Model.Models.receipt_detail_lpn> list)
        {
            var receiptids = list.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var rstatus = new List<int>() { SCM.WMS7.DTO.Enum.ReceiptStatus.Received, SCM.WMS7.DTO.Enum.CommonStatus.Closed, SCM.WMS7.DTO.Enum.CommonStatus.Cancelled }; //已收货，已关闭，已取消
            var receiptlist = repo.GetByQuery<SCM.WMS7.Model.Models.receipt>(s => receiptids.Contains(s.RECEIPT_ID) && rstatus.Contains(s.RECEIPT_STATUS_SC)).ToList();
            if (receiptlist != null && receiptlist.Count > 0)
            {
                var rstatusIds = receiptlist.Select(s => s.RECEIPT_ID).Distinct().ToList();
                list = list.Where(s => !rstatusIds.Contains(s.RECEIPT_ID)).ToList();

                return list;
            }

            return list;
        }
    }
}
