/*
 * Adds lookups and checks around receipts, quality control (QC), shipping picks and putaway. Three
 * attachment lookups each load detail rows through _repo, fetch attachments from the configuration
 * client by RELATED_KEY (warehouse id plus receipt id), build expected display names from each
 * row's lot fields, and keep only attachments whose trimmed DISPLAY_NAME is among them via
 * MatchingAttachment. The putaway lookup combines in-process putaway details and task details for
 * an LPN, maps them to DTOs carrying the suggested location, then sums them per location, owner,
 * SKU and pack. The QC write paths first lock every affected QC line through a lock manager, then
 * run an inventory transfer or write QC history inside a ReadCommitted transaction.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Microsoft.Extensions.DependencyInjection;
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using WMS7.DTO.Common;
using ConditionItem = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem;
using Newtonsoft.Json;
using SCM.WMS7.Model.IModels;
using SCM.Configration.DTO.Query;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using SCM.WMS7.Common.CommonTask;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Edit;
using SCM.CrossPlatFormCustoms.Repository;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.WebApp;
using SCM.Configration.DTO.Command;
using SCM.WMS7.DTO.Command.CCInventory;
using SCM.WMS7.DTO.Enum.CC;
using SCM.WMS7.Service.CustomsManifest.ManifestUtil;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using SCM.Configration.DTO.Command.CC;
using SCM.WMS7.Event;
using SCM.WMS7.Event.Event.CC;
using SCM.WMS7.Event.Event.OMS;
using SCM.WMS7.DTO.Command.QC;
using SCM.WMS7.DTO.Command.Receipt;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum.Wave;
using SCM.WMS7.DTO.Query.CC;
using SCM.WMS7.DTO.Query.Receipt;
using SCM.WMS7.Event.Event.TMS;
using SCM.WMS7.Model.Lof_Model;
using SCM.WMS7.Model.Models.StockUpdate;
using SCM.WMS7.Service.CC;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ServiceImpl;
using SCM.WMS7.Service.Stockin;
using SCM.WMS7.Service.SyncData.ManifestSyncData.ManifestUtil;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.SYDATEC;
using SCM.RoleManage.DTO;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        /// <summary>
        /// Repository behind the direct entity queries in these methods.
        /// </summary>
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        /// <summary>
        /// Finds vendor or QC attachments for chosen QC lines. Receipt history is looked up only
        /// under the RECEIPT_ID of the first matching QC detail, so history rows of any other
        /// receipt are not found.
        /// </summary>
        public List<AttachmentQueryDTO> QrDetailAttachment(string id, string detailIds, string attachmentType)
        {
            var list = new List<AttachmentQueryDTO>();
            // Comma-separated line ids are compared as text with LINE_ID converted to string.
            var lineIds = detailIds.Split(',').ToList();
            //修改性能,使用include导航属性能太慢
            var qcDetails = _repo.GetByQuery<qc_detail>(g => g.QC_ID == id && lineIds.Contains(g.LINE_ID.ToString()));

            if (!qcDetails.Any()) //无采购入库明细
            {
                return list;
            }

            //收货日志明细id及日志明细
            var receiptLineIds = qcDetails.Select(a => a.RECEIPT_LINE_ID).Distinct().ToList();
            // An empty result from either query ends the method with an empty list before the
            // configuration client is called.
            var rDlist = _repo.GetByQuery<receipt_detail_history>(a => a.RECEIPT_ID == qcDetails.First().RECEIPT_ID && receiptLineIds.Contains(a.RECEIPT_LINE_ID));

            if (!rDlist.Any()) //无收货明细日志
            {
                return list;
            }

            // One related key built from the first history row, e.g. WH_ID "G.WH1" and RECEIPT_ID
            // "R100" give "G.WH1.R100".
            var name = new List<string>()
            {
                rDlist.First().WH_ID+"."+rDlist.First().RECEIPT_ID
            };
            //查出附件
            var attachmentList = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(BuildAttentchMentParameters(name));

            var displayNameList = new List<string>();
            foreach (var item in rDlist)
            {
                // Takes the segment after the last dot, so "G.WH1" gives "WH1"; with no dot
                // LastIndexOf returns -1 and the whole WH_ID is kept.
                string warehouse = item.WH_ID.Substring(item.WH_ID.LastIndexOf(".") + 1);
                // Vendor names use warehouse-EXTERNAL_LOT-SKU_ID-LOT_ATTR01, e.g. "WH1-L7-S9-A";
                // QC names use warehouse-VENDOR_ID-SKU_ID-EXTERNAL_LOT.
                string VENDOR = warehouse + "-" + item.EXTERNAL_LOT + "-" + item.SKU_ID + "-" + item.LOT_ATTR01;
                string QC = warehouse + "-" + item.VENDOR_ID + "-" + item.SKU_ID + "-" + item.EXTERNAL_LOT;
                // Only "vender" and "qc" add names; any other attachmentType leaves the list
                // empty, so nothing matches and an empty list is returned.
                if (attachmentType == "vender")
                    displayNameList.Add(VENDOR);
                if (attachmentType == "qc")
                    displayNameList.Add(QC);
            }
            return MatchingAttachment(attachmentList, displayNameList);
        }

        /// <summary>
        /// Same matching as the QC variant, but keyed by pick ids of a shipping order, and one
        /// related key is built per distinct warehouse and receipt pair, so attachments of several
        /// receipts can be searched at once.
        /// </summary>
        public List<AttachmentQueryDTO> ShippingPickDetailAttachment(string id, string detailIds, string attachmentType)
        {
            var list = new List<AttachmentQueryDTO>();
            var pickIds = detailIds.Split(',').ToList();
            //修改性能,使用include导航属性能太慢
            var request = _repo.GetByQuery<v_shipping_pick_list>(s => s.SHIPPING_ORDER_ID == id && pickIds.Contains(s.PICK_ID));

            if (!request.Any())
            {
                return list;
            }
            // Distinct removes repeated keys when many picks share one receipt.
            var name = request.Select(a => a.WH_ID + "." + a.RECEIPT_ID).Distinct().ToList();


            var attachmentList = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(BuildAttentchMentParameters(name.ToList()));

            var displayNameList = new List<string>();
            foreach (var item in request)
            {
                string warehouse = item.WH_ID.Substring(item.WH_ID.LastIndexOf(".") + 1);
                string VENDOR = warehouse + "-" + item.EXTERNAL_LOT + "-" + item.SKU_ID + "-" + item.LOT_ATTR01;
                string QC = warehouse + "-" + item.VENDOR_ID + "-" + item.SKU_ID + "-" + item.EXTERNAL_LOT;
                if (attachmentType == "vender")
                    displayNameList.Add(VENDOR);
                if (attachmentType == "qc")
                    displayNameList.Add(QC);
            }
            return MatchingAttachment(attachmentList, displayNameList);
        }

        /// <summary>
        /// Same matching for receipt history rows selected by GUID under one receipt; the related
        /// key comes from the first row.
        /// </summary>
        public List<AttachmentQueryDTO> ReceiptHistoryDetailAttachment(string id, string detailIds, string attachmentType)
        {
            var list = new List<AttachmentQueryDTO>();
            var guIds = detailIds.Split(',').ToList();
            //修改性能,使用include导航属性能太慢
            var rDlist = _repo.GetByQuery<receipt_detail_history>(g => g.RECEIPT_ID == id && guIds.Contains(g.GUID));

            if (!rDlist.Any()) //无收货明细日志
            {
                return list;
            }

            var name = new List<string>()
            {
                rDlist.First().WH_ID+"."+rDlist.First().RECEIPT_ID
            };
            //查出附件
            var attachmentList = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(BuildAttentchMentParameters(name));

            var displayNameList = new List<string>();
            foreach (var item in rDlist)
            {
                string warehouse = item.WH_ID.Substring(item.WH_ID.LastIndexOf(".") + 1);
                string VENDOR = warehouse + "-" + item.EXTERNAL_LOT + "-" + item.SKU_ID + "-" + item.LOT_ATTR01;
                string QC = warehouse + "-" + item.VENDOR_ID + "-" + item.SKU_ID + "-" + item.EXTERNAL_LOT;
                if (attachmentType == "vender")
                    displayNameList.Add(VENDOR);
                if (attachmentType == "qc")
                    displayNameList.Add(QC);
            }
            return MatchingAttachment(attachmentList, displayNameList);
        }
        /// <summary>
        /// Keeps attachments whose display name, stripped of its suffix, equals one of displayNames
        /// exactly (case-sensitive). Attachment order is preserved.
        /// </summary>
        public List<AttachmentQueryDTO> MatchingAttachment(List<AttachmentQueryDTO> attachmentList, List<string> displayNames)
        {
            var list = new List<AttachmentQueryDTO>();
            foreach (var item in attachmentList)
            {
                string ss = string.Empty;
                // A "(" after the first character marks the cut: "WH1-L7-S9-A(2).pdf" becomes
                // "WH1-L7-S9-A". A "(" at index 0 falls through to the dot rule.
                if (item.DISPLAY_NAME.LastIndexOf("(") > 0)
                {
                    ss = item.DISPLAY_NAME.Substring(0, item.DISPLAY_NAME.LastIndexOf("("));
                }
                else
                {
                    // Without "(", the extension is cut at the last dot: "WH1-L7-S9-A.pdf" becomes
                    // "WH1-L7-S9-A". A name with neither character makes LastIndexOf return -1 and
                    // Substring throw ArgumentOutOfRangeException.
                    ss = item.DISPLAY_NAME.Substring(0, item.DISPLAY_NAME.LastIndexOf("."));
                }
                if (displayNames.Contains(ss))
                {
                    list.Add(item);
                }
            }
            return list;
        }
        /// <summary>
        /// Builds a single In condition on RELATED_KEY. The nested initializers add to the
        /// QueryModel and Items instances that SearchParameters already holds rather than creating
        /// new ones, so both must be non-null after construction.
        /// </summary>
        public SearchParameters BuildAttentchMentParameters(List<string> relatedKey)
        {
            return new SearchParameters()
            {
                QueryModel =
                {
                    Items=
                    {
                        new ConditionItem()
                        {
                            Field = "RELATED_KEY",
                            Method = QueryMethod.In,
                            Value =relatedKey.ToArray()
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Maps each putaway detail to a DTO, keeping input order and count. The task row must
        /// match on receipt id, receipt line and PT_LINE_ID equal to the detail's LINE_ID; the
        /// first match wins, and no match leaves RECOMMEND_LOC null.
        /// </summary>
        public List<PutawayDetailQueryDTO> GeneratePutawayDetail(List<putaway_detail> putawayDetails, List<putaway_task_detail> putawayTaskDetails)
        {
            List<PutawayDetailQueryDTO> list = new List<PutawayDetailQueryDTO>();
            foreach (var item in putawayDetails)
            {

                var putawayDetail = WmsAutoMapper.Mapper.Map<putaway_detail, PutawayDetailQueryDTO>(item);

                var taskDetail = putawayTaskDetails.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID
                            && n.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && n.PT_LINE_ID == item.LINE_ID);

                putawayDetail.RECOMMEND_LOC = taskDetail?.SUGGEST_LOC;
                list.Add(putawayDetail);
            }
            return list;
        }

        /// <summary>
        /// Only rows still in Processing status count, so finished putaway on the same LPN is
        /// ignored.
        /// </summary>
        public List<putaway_detail> GetPutawayDetailByLpn(string lpnId)
        {
            return _repo.GetByQuery<putaway_detail>(a => a.LPN_ID == lpnId
                                                         && a.PT_STATUS_SC == PutawayStatus.Processing);
        }
        /// <summary>
        /// Returns pack rows for the given ids at one pack level only; ids with no row at that
        /// level are absent.
        /// </summary>
        public List<pack_detail> GetPackDetails(List<string> packIds, string packLevel)
        {
            return _repo.GetByQuery<pack_detail>(a => packIds.Contains(a.PACK_ID)
                                                      && a.PACK_LEVEL == packLevel);
        }

        /// <summary>
        /// Same Processing filter as the detail query, so details and tasks describe the same open
        /// work.
        /// </summary>
        public List<putaway_task_detail> GetPutawayTaskDetailByLpn(string lpnId)
        {
            return _repo.GetByQuery<putaway_task_detail>(t => t.LPN_ID == lpnId
                                                              && t.PT_STATUS_SC == PutawayStatus.Processing);
        }

        /// <summary>
        /// Throws if any selected history row has UDF1 other than "紧急"; an empty guIdList or no
        /// matching rows passes.
        /// </summary>
        public void EmergencyUseConfirmValida(string qcId, List<string> guIdList)
        {
            var qcDetail = _repo.GetQueryableByQuery<qc_detail_history>(q => q.QC_ID == qcId && guIdList.Contains(q.GUID)
                                                                             && q.UDF1 != "紧急");
            var isExist = qcDetail.Any();
            if (isExist)
            {
                throw new BusinessException("紧急使用上一节点为审核，不能确认");
            }
        }

        /// <summary>
        /// Guards lot changes: it throws when no requested line exists, or when any found line has
        /// QC_STATUS_SC other than 10. Ids that are not found are skipped if at least one other id
        /// is found.
        /// </summary>
        public void CheckModifyLot(string qcId, List<decimal> lineIds)
        {
            var details = _repo.GetQueryableByQuery<qc_detail>(q => q.QC_ID == qcId && lineIds.Contains(q.LINE_ID));
            if (!details.Any())
            {
                throw new BusinessException("未查到质检明细");
            }

            if (details.Any(a => a.QC_STATUS_SC != 10))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("已开始质检，不允许修改属性"));
            }
        }

        //修改质检明细属性
        public void QcDetailModifyLot(QcDetailModifyLot qcDetailLot)
        {
            // One lock per QC id and line, taken before any change and held until the using block
            // ends, so locks are released even on the early return.
            using (var quantumLockManager =
                QuantumLockManagerProxy.GetQuantumLockManager("ModifyDetailLot", (string)null, null,
                    QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var item in qcDetailLot.LineIds)
                {
                    quantumLockManager.Init(qcDetailLot.QcId, item,
                        QuantumLockManagerProxy.LockCondition.NoWait
                    );
                    quantumLockManager.Lock();
                }
                // The lot-generation process must get the QC id, lines and new lot attribute and
                // be attached to the transfer service before GenerateData, because OnekeyConfirm
                // runs with that process set.
                var invTransferAppService = unity.Resolve<InvTransferAppService>();
                var invTransferLotGenerateAndAdditionalProcess =
                    unity.Resolve<InvTransferLotGenerateAndAdditionalProcess>();
                invTransferLotGenerateAndAdditionalProcess.Init(qcDetailLot.QcId, qcDetailLot.LineIds,
                    qcDetailLot.LotAttribute);
                invTransferAppService.SetAdditionalProcess(invTransferLotGenerateAndAdditionalProcess);
                var invTransferEditDto = invTransferLotGenerateAndAdditionalProcess.GenerateData();
                // Null transfer data means there is nothing to transfer; the method returns
                // without confirming.
                if (invTransferEditDto == null)
                    return;

                invTransferAppService.OnekeyConfirm(invTransferEditDto);
            }
        }

        //入库明细入库校验
        public void CheckReceiptDetail(ReceiptDetailEditDTO detail)
        {
            // Register must precede GetOrder so the cache holds this receipt's header.
            var cacheReceiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
            cacheReceiptRelatedData.Register(detail.RECEIPT_ID);
            var header = cacheReceiptRelatedData.GetOrder();
            // Only receipt type "02" is checked; every other type passes without checks.
            if (header.RECEIPT_TYPE_SC != "02")
                return;

            if (string.IsNullOrEmpty(detail.CASE_ID))
                throw new BusinessException(string.Format("入库明细行号:{0}货品:{1}箱号不能为空", detail.LINE_ID, detail.SKU_ID).R());

            // A case counts only if shipping history for it was created within one year before the
            // current local time, e.g. checked on a given day, only rows newer than that day a
            // year earlier.
            if (!_repo.GetQueryableByQuery<shipping_detail_history>(a => a.CASE_ID == detail.CASE_ID && a.CREATED_DATE > DateTime.Now.AddYears(-1)).Any())
            {
                throw new BusinessException(string.Format("入库明细行号:{0}货品:{1}箱号:{2}不存在发货明细记录", detail.LINE_ID, detail.SKU_ID, detail.CASE_ID));
            }
        }

        //紧急使用请求
        public void RejectQc(QcEmergencyUseInfo dto)
        {
            // Spreads the requested EXPECTED_QTY over QC lines in order, writing QC history per
            // line. Every line of every order is locked before the transaction opens.
            using (var dismantlingLockManager =
                 QuantumLockManagerProxy.GetQuantumLockManager("CreateDetailHistory"))
            {
                dismantlingLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var item in dto.OrderIdInfos)
                {
                    foreach (var item1 in item.LINE_IDS)
                    {
                        dismantlingLockManager.Init(item.QC_ID, item1,
                            QuantumLockManagerProxy.LockCondition.NoWait
                        );
                        dismantlingLockManager.Lock();
                    }
                }

                var whConfigQueryDTO = unity.Resolve<WHConfigQueryDTO>();
                var _inboundInfoService = unity.Resolve<InboundInfoService>();
                var cache = unity.Resolve<CacheReceiptInfo>();
                using var sqlTransaction = _unitOfWork.DataContext.Database
                    .BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    foreach (var item in dto.OrderIdInfos)
                    {
                        // The cache must be loaded for this QC and its lines before Get reads a
                        // line.
                        cache.InitQcDetail(item.QC_ID, item.LINE_IDS.ToArray());
                        foreach (var item1 in item.LINE_IDS)
                        {
                            var qcDetailInfo = cache.Get(item1);
                            // Per line, the amount is the smaller of the line's remaining packs
                            // and the quantity still wanted, e.g. QC_QTY 100, QCD_QTY 40, PACK_QTY
                            // 10 give 6; with 8 wanted, 6 are used and 2 stay for the next line.
                            var expectedQty = Math.Min(((qcDetailInfo.QC_QTY ?? 0) - (qcDetailInfo.QCD_QTY ?? 0)) /
                                                       (qcDetailInfo.PACK_QTY ?? 0),
                                dto.Info.EXPECTED_QTY ?? 0);
                            dto.Info.EXPECTED_QTY = dto.Info.EXPECTED_QTY - expectedQty;
                            // A non-empty return is an error message; throwing it rolls back
                            // history already written for earlier lines.
                            var result = _inboundInfoService.QcDetailHistorySave(item.QC_ID,
                                item1.ToString(), "0", expectedQty.ToString(), "",
                                dto.Info.DAMAGE_REASON_SC, dto.Info.REMARK,
                                whConfigQueryDTO, null
                            );
                            if(!StringHelper.IsEmpty(result))
                                throw new BusinessException(result);
                            // Stops the inner loop once the requested quantity is used up.
                            if (dto.Info.EXPECTED_QTY <= 0)
                            {
                                break;
                            }
                        }

                        // The inner break only leaves that loop, so the outer loop needs its own
                        // check to stop visiting further QC orders.
                        if (dto.Info.EXPECTED_QTY <= 0)
                        {
                            break;
                        }
                    }

                    // Commit happens only after every line is saved, making the whole request
                    // all-or-nothing.
                    sqlTransaction.Commit();
                }
                catch (Exception e)
                {
                    try
                    {
                        // The unit of work is reset before rollback so pending tracked changes are
                        // discarded; a failure here is only logged, and the original exception is
                        // rethrown with its stack intact.
                        _unitOfWork.Reset();
                        sqlTransaction.Rollback();
                    }
                    catch (Exception te)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(te.Message);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// 根据Lpn获取putaway明细
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public List<PutawayDetailQueryDTO> GetPutawayDetailsByLpn(string lpnId, string packLevel)
        {
            // Returns one summed DTO per location and owner-SKU-pack group, ordered by the
            // locations' PT_LOGICAL_LOC. Empty when the LPN has no in-process details or tasks.
            var data = new List<PutawayDetailQueryDTO>();
            //获取所有库位数据
            var cacheLocationData = unity.Resolve<CacheLocationData>();

            //获取上架明细 
            var putawayDetails = GetPutawayDetailByLpn(lpnId);
            if (!putawayDetails.Any()) return data;

            //获取上架任务
            var putawayTaskDetails = GetPutawayTaskDetailByLpn(lpnId);
            if (!putawayTaskDetails.Any()) return data;

            //获取储位信息
            var locIds = putawayTaskDetails.Select(a => a.SUGGEST_LOC).Distinct().ToList();
            // Location ids must be registered before GetLocations returns their data. Details
            // whose RECOMMEND_LOC is null or not among the returned locations are left out of the
            // result.
            cacheLocationData.RegisterIds(locIds);
            var locData = cacheLocationData.GetLocations(locIds).OrderBy(d => d.PT_LOGICAL_LOC).ToList();

            var putawayDetailData = GeneratePutawayDetail(putawayDetails, putawayTaskDetails);

            //获取所有规格信息
            var packIds = putawayDetails.Select(a => a.PACK_ID).Distinct().ToList();
            // Pack quantities come from the requested packLevel only.
            var packDetails = GetPackDetails(packIds, packLevel);

            foreach (var loc in locData)
            {
                var putawayDetailGrops = putawayDetailData.Where(p => p.RECOMMEND_LOC == loc.LOC)
                    .GroupBy(p => new { p.OWNER_ID, p.SKU_ID, p.PACK_ID });

                foreach (var putawayDetailGrop in putawayDetailGrops)
                {
                    // The first DTO of each group is reused and overwritten with the group totals,
                    // e.g. received 5 and 3 at the same location and SKU give 8.
                    var putawayDetailInfo = putawayDetailGrop.First();
                    var packInfo = packDetails.FirstOrDefault(a => a.PACK_ID == putawayDetailGrop.First().PACK_ID);
                    putawayDetailInfo.RECEIVED_QTY = putawayDetailGrop.Sum(p => p.RECEIVED_QTY);
                    putawayDetailInfo.PUTAWAY_QTY = putawayDetailGrop.Sum(p => p.PUTAWAY_QTY);
                    // Without a pack row at that level, the mapped PACK_QTY is kept; a pack row
                    // whose PACK_QTY is null makes .Value throw InvalidOperationException.
                    putawayDetailInfo.PACK_QTY = packInfo == null ? putawayDetailInfo.PACK_QTY : packInfo.PACK_QTY.Value;
                    data.Add(putawayDetailInfo);
                }
            }
            return data;
        }
    }
}
