/*
 * Handles several warehouse operations. It allocates shipping order lines against stock and flags
 * each line once handled. It lists receipts waiting for a pre-check and builds the per-SKU data
 * for entering and showing qc results, splitting entered quantities across qc_detail lines. It
 * also reads shipping container details and validates an order for review and SKU scanning. Reads
 * and updates go through _repo, with a commit through _unitOfWork, while receipt and review work
 * is handed to InboundInfoService and ReviewService. Those collaborators are resolved once from
 * the work context in the constructor.
 */
using AutoMapper;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class OBTADEXService : IZGWLService
    {
        /// <summary>
        /// Work context kept for the whole instance; besides the constructor's lookups, methods
        /// resolve further services from it per call, such as the allocation process and
        /// BaseInfoService.
        /// </summary>
        IWmsWorkContext _unity;

        CrudRepositoryBase _repo;

        /// <summary>
        /// Unit of work committed in UpdateAllocateFlag, once for each flagged line.
        /// </summary>
        UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>
        /// Warehouse settings loaded once in the constructor by CommonMethod.GetWh;
        /// GetReceiptPreQcOrder declares a local of the same name that hides this field inside that
        /// method.
        /// </summary>
        WHConfigQueryDTO _whModel;

        readonly InboundInfoService _inboundInfoService;

        protected readonly ReviewService _reviewService;

        /// <summary>
        /// Resolves every collaborator up front, so each must be registered in the given context or
        /// construction fails at that point.
        /// </summary>
        public OBTADEXService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _reviewService = unity.Resolve<ReviewService>();
        }

        /// <summary>
        /// Loads the distinct orders' lines whose SOD_UDF18 is not "Y", then walks each order's
        /// lines in LINE_ID order. It allocates lines that have nothing allocated and flags every
        /// line it handles, so a repeat call skips them. A failure on one line is caught and
        /// recorded, and the other lines still run. The result holds one entry (order, line,
        /// message) for each line that gave a message, and it is empty when all went well.
        /// </summary>
        public System.Collections.Generic.List<object> AllocateMESLockingOrder(System.Collections.Generic.List<string> orderIds)
        {
            var result = new System.Collections.Generic.List<object>();

            var shippingOrderIds = orderIds.Distinct();
            var shippingOrders = _repo.GetByQuery<v_shipping_detail_list>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.SOD_UDF18 != "Y");
            if (shippingOrders.Any())
            {
                // Stock is taken only from locations whose zone belongs to area "N" or "W"; these
                // two lookups narrow the inventory query below to those locations.
                var zoneIds = _repo.GetQueryableByQuery<area_detail>(x => x.AREA_ID == "N" || x.AREA_ID == "W").Select(x => x.ZONE_ID);
                var locationIds = _repo.GetQueryableByQuery<location>(x => zoneIds.Contains(x.ZONE_ID)).Select(x => x.LOC);
                foreach (var group in shippingOrders.GroupBy(x => x.SHIPPING_ORDER_ID))
                {
                    // The owner comes from the order's first row and is used for every line of
                    // that order.
                    var ownerId = group.First().OWNER_ID;
                    var orders = group.OrderBy(x => x.LINE_ID);
                    foreach (var detail in orders)
                    {
                        var message = string.Empty;
                        try
                        {
                            // A null ALLOCATED_QTY does not equal 0, so such a line skips
                            // allocation here but is still flagged below.
                            if (detail.ALLOCATED_QTY == 0)
                            {
                                var invList = _repo.GetByQuery<vinventory>(x =>
                                x.OWNER_ID == ownerId
                                && x.SKU_ID == detail.SKU_ID
                                && x.VENDOR_ID == detail.VENDOR_ID
                                && locationIds.Contains(x.LOC)
                                && x.SKU_PROPERTY == detail.SKU_PROPERTY
                                && x.AVAILABLE_QTY > 0, true, true);
                                message = AllocateMESLockingOrderDetail(detail, invList);
                            }

                            // The flag is set even when the allocation returned a shortage
                            // message, because that message is a return value, not an exception.
                            // An exception thrown before this call leaves the line unflagged, so
                            // the next run picks it up again.
                            UpdateAllocateFlag(detail.SHIPPING_ORDER_ID, detail.LINE_ID);
                        }
                        catch (Exception ex)
                        {
                            message = ex.Message;
                        }

                        if (!string.IsNullOrWhiteSpace(message))
                        {
                            result.Add(new
                            {
                                SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                                LINE_ID = detail.LINE_ID,
                                Message = message,
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Allocates the line's open quantity (ORDER_QTY - ALLOCATED_QTY) from the given stock only, as much as it holds
        /// (manual allocation through DefaultAllocateGenerateDataProcess, as PrilalixService.ManualAllocate). Returns
        /// "库存不足" when the stock covers less than the line, empty otherwise.
        /// </summary>
        private string AllocateMESLockingOrderDetail(v_shipping_detail_list detail, System.Collections.Generic.List<vinventory> invList)
        {
            // Example: ORDER_QTY 10, ALLOCATED_QTY null, and stock rows with 4 and 3 available
            // give needQty 10 and allocateQty 7. The allocation runs for 7 and the shortage text
            // is returned because 7 < 10. With 15 in stock, 10 is allocated and an empty string is
            // returned.
            var needQty = (detail.ORDER_QTY ?? 0) - (detail.ALLOCATED_QTY ?? 0);
            var allocateQty = Math.Min(needQty, invList.Sum(x => x.AVAILABLE_QTY ?? 0));
            if (allocateQty > 0)
            {
                // The process is initialised with the order, SKU, quantity, the given stock rows
                // and a LINE_ID condition. Then it is set on the allocation service, and only
                // after that is ManualAllocate called for the order and SKU.
                var allocateProcess = _unity.Resolve<SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess.DefaultAllocateGenerateDataProcess>();
                var conditions = new QueryModel();
                conditions.Items.Add(new ConditionItem { Field = "LINE_ID", Value = detail.LINE_ID });
                allocateProcess.Init(detail.SHIPPING_ORDER_ID, detail.SKU_ID, allocateQty, invList, conditions);
                var allocationAppService = _unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.AllocationAppService>();
                allocationAppService.SetGenerateProcess(allocateProcess);
                allocationAppService.ManualAllocate(detail.SHIPPING_ORDER_ID, detail.SKU_ID);
            }
            return allocateQty < needQty ? "库存不足" : string.Empty;
        }

        /// <summary>
        /// Looks up the udf row by order id and line id, sets SOD_UDF18 to "Y" (the value
        /// AllocateMESLockingOrder filters out) and commits at once, so each line's flag is stored
        /// independently of the others. If no row exists, nothing happens.
        /// </summary>
        private void UpdateAllocateFlag(string orderId, decimal lineId)
        {
            var detail = _repo.GetByID<shipping_detail_udf>(orderId, lineId);
            if (detail != null)
            {
                detail.SOD_UDF18 = "Y";
                _repo.Update(detail);
                _unitOfWork.Commit();
            }
        }

        /// <summary>
        /// Copies owner, SKU, lot and location from the pick row into a move of qty, always
        /// targeting location "F01-01".
        /// </summary>
        private InvMoveDetailEditDTO GetInvMoveDetailEditDTO(v_shipping_pick_list pickDetail, decimal qty)
        {
            return new InvMoveDetailEditDTO
            {
                OWNER_ID = pickDetail.OWNER_ID,
                SKU_OWNER_ID = pickDetail.SKU_OWNER_ID,
                KEY_LOT = pickDetail.KEY_LOT,
                SKU_ID = pickDetail.SKU_ID,
                SKU_NAME = pickDetail.SKU_NAME,
                SKU_PROPERTY = pickDetail.SKU_PROPERTY,
                MOVE_QTY = qty,
                LOT = pickDetail.LOT,
                LOC = pickDetail.LOC,
                TO_LOC = "F01-01"
            };
        }

        /// <summary>
        /// Finds receipts in the listed open statuses that are set for pre-qc. It narrows them with
        /// the optional external id and vendor filters through BaseInfoService, and drops cancelled
        /// or closed ones. Each remaining receipt is returned, newest first, only if its process
        /// steps pass Checkprocesslist and it has detail rows, together with a pre-qc status label.
        /// </summary>
        public System.Collections.Generic.List<object> GetReceiptPreQcOrder(string externalReceiptId, string vendorId)
        {
            var resultList = new System.Collections.Generic.List<object>();

            BaseInfoService baseInfoService = _unity.Resolve<BaseInfoService>();

            System.Collections.Generic.List<int> receStatue = new System.Collections.Generic.List<int>();
            receStatue.Add(ReceiptStatus.New);
            receStatue.Add(ReceiptStatus.Arrival);
            receStatue.Add(ReceiptStatus.PartArrival);
            receStatue.Add(ReceiptStatus.PartPalletized);
            receStatue.Add(ReceiptStatus.Palletized);
            receStatue.Add(ReceiptStatus.PartReceived);

            //验收状态为 新建，待签收，部分签收，待上架，已上架，入库中 的
            var receiptLists = _repo.GetByQuery<receipt>(p => receStatue.Contains(p.RECEIPT_STATUS_SC)).Select(a => a.RECEIPT_ID).ToList();

            var receiptListsPro = _repo.GetByQuery<receipt_process>(p => p.IS_RECEIPT_PREQC == "Y" && receiptLists.Contains(p.RECEIPT_ID)).ToList();//是否预质监

            var preqcreceipts = receiptListsPro.Select(a => a.RECEIPT_ID).ToList();

            WHConfigQueryDTO _whModel = _unity.Resolve<WHConfigQueryDTO>();

            var serviceParam = new SearchParameters();
            // A page size of 9999 makes the search return up to that many receipts in a single
            // page.
            serviceParam.PageInfo.PageSize = 9999;
            serviceParam.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.In, preqcreceipts.ToArray()));
            if (!string.IsNullOrEmpty(externalReceiptId))
            {
                serviceParam.QueryModel.Items.Add(new ConditionItem("EXTERNAL_RECEIPT_ID", QueryMethod.Equal, externalReceiptId));
            }

            if (!string.IsNullOrEmpty(vendorId))
            {
                serviceParam.QueryModel.Items.Add(new ConditionItem("VENDOR_ID", QueryMethod.Equal, vendorId));
            }

            var receiptsAll = baseInfoService.SearchReceipt(serviceParam);
            if (receiptsAll == null || !receiptsAll.Any())
            {
                // No match from the search throws, whereas matches that are all cancelled or
                // closed lead to an empty list below.
                throw new BusinessException("未获取到入库订单信息");
            }
            var receipts = receiptsAll.FindAll(r => Convert.ToInt32(r.RECEIPT_STATUS_SC) != CommonStatus.Cancelled && Convert.ToInt32(r.RECEIPT_STATUS_SC) != CommonStatus.Closed).OrderByDescending(a => a.CREATED_DATE).ToList();
            if (StringHelper.IsEmpty(receipts))
            {
                return resultList;
            }

            var allorderids = receipts.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var rpstepsc = new System.Collections.Generic.List<int>()
            {
                ReceiptStep.Arrival, ReceiptStep.PreQc
            };
            // Process-step rows for the Arrival and PreQc steps are loaded once for all receipts
            // and filtered per receipt inside Checkprocesslist.
            var receiptListPs = _repo.GetQueryableByQuery<receipt_process_list>(a => allorderids.Contains(a.RECEIPT_ID) && rpstepsc.Contains(a.EXECUTE_RPSTEP_SC)).ToList();

            foreach (var item in receipts)
            {
                bool checkResult = false;
                checkResult = Checkprocesslist(receiptListsPro, receiptListPs, item);
                var receiptDetailList = _repo.GetByQuery<receipt_detail>(a => a.RECEIPT_ID == item.RECEIPT_ID);//验收明细

                if (checkResult && receiptDetailList != null && receiptDetailList.Any())
                {
                    // The label is "质检中" when any qc rows exist for the receipt and "待检" when none
                    // do.
                    var qc_Status = "质检中";
                    var qcList = _repo.GetByQuery<qc>(a => a.RECEIPT_ID == item.RECEIPT_ID);
                    if (qcList == null || qcList.Count() == 0)
                    {
                        qc_Status = "待检";
                    }
                    var rd22 = new
                    {
                        RECEIPT_ID = item.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = item.EXTERNAL_RECEIPT_ID,
                        VENDOR_ID = item.VENDOR_ID,
                        VENDOR_NAME = item.VENDOR_NAME,
                        SKU_COUNT = item.SKU_COUNT,
                        OWNER_ID = item.OWNER_ID,
                        TOTAL_EXPECTED_QTY = item.TOTAL_EXPECTED_QTY,
                        QCStatus = qc_Status
                    };
                    resultList.Add(rd22);
                }
            }
            return resultList;
        }

        /// <summary>
        /// When the receipt's process config has IS_RECEIPT_ARRIVAL "Y", it needs both an Arrival
        /// step row with PROCESS_STATUS 30 and a PreQc step row with PROCESS_STATUS below 30.
        /// Otherwise the PreQc row alone is enough. Example: an arrival-enabled receipt whose
        /// Arrival row is at 20 returns false, even with a PreQc row at 10.
        /// </summary>
        private bool Checkprocesslist(System.Collections.Generic.List<receipt_process> receProcessList, System.Collections.Generic.List<receipt_process_list> processList, v_receipt_list item)
        {
            bool isok = false;
            if (receProcessList.FirstOrDefault(s => s.RECEIPT_ID == item.RECEIPT_ID && s.IS_RECEIPT_ARRIVAL == "Y") != null)
            {
                if (processList.Where(a => a.RECEIPT_ID == item.RECEIPT_ID && (a.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival && a.PROCESS_STATUS == 30)).FirstOrDefault() != null &&
                    processList.Where(a => a.RECEIPT_ID == item.RECEIPT_ID && (a.EXECUTE_RPSTEP_SC == ReceiptStep.PreQc && a.PROCESS_STATUS < 30)).FirstOrDefault() != null)
                {
                    isok = true;
                }
            }
            else
            {
                if (processList.Where(a => a.RECEIPT_ID == item.RECEIPT_ID && a.EXECUTE_RPSTEP_SC == ReceiptStep.PreQc && a.PROCESS_STATUS < 30).FirstOrDefault() != null)
                {
                    isok = true;
                }
            }
            return isok;
        }

        /// <summary>
        /// Creation runs only when no qc row has RECEIPT_ID equal to the whole argument; the
        /// argument is then split on commas and passed as a list. strMessage is never changed, so
        /// the return value is an empty string.
        /// </summary>
        public string ReceiptQcCreate(string receiptId)
        {
            string strMessage = "";
            var qcsku = _repo.GetByQuery<qc>(a => a.RECEIPT_ID == receiptId);
            //未创建预质检任务
            if (qcsku == null || !qcsku.Any())
            {
                _inboundInfoService.CreateReceiptQc(receiptId.Split(',').ToList());
            }
            return strMessage;
        }

        /// <summary>
        /// Selects qc_detail rows of the qc id in Complete or Processing status, also filtered by
        /// SKU when one is given, and builds one summary per SKU. The good, concession and damage
        /// totals come from all history rows of that qc id and SKU, not from the detail rows.
        /// </summary>
        public System.Collections.Generic.List<object> ReceiptPreQcResult(string qcId, string skuId)
        {
            var results = new System.Collections.Generic.List<object>();

            System.Linq.Expressions.Expression<System.Func<qc_detail, bool>> where = q => q.QC_ID == qcId && (q.QC_STATUS_SC == QcStatus.Complete || q.QC_STATUS_SC == QcStatus.Processing);
            if (!string.IsNullOrEmpty(skuId))
            {
                where = q => q.QC_ID == qcId && q.SKU_ID == skuId && (q.QC_STATUS_SC == QcStatus.Complete || q.QC_STATUS_SC == QcStatus.Processing);
            }

            string sId = "";
            var qcDetailList = _repo.GetByQuery(where);
            foreach (var item in qcDetailList.GroupBy(x => x.SKU_ID))
            {
                decimal QTY = 0, DAMAGEQTY = 0, CONCESSIONQTY = 0;
                System.Collections.Generic.List<string> str = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<string> dast = new System.Collections.Generic.List<string>();

                // sId is the group's SKU and is reused to filter the history rows for this group.
                sId = item.FirstOrDefault().SKU_ID;
                var reHistoryList = _repo.GetByQuery<qc_detail_history>(a => a.QC_ID == qcId && a.SKU_ID == sId);
                foreach (var dd in reHistoryList)
                {
                    // Each history row is counted by result. An "OK" row without a concession
                    // reason adds to QTY, an "OK" row with a reason adds to CONCESSIONQTY, and a
                    // "DAMAGE" row adds to DAMAGEQTY. Rows with any other result are ignored.
                    // Example: OK 5 with no reason, OK 2 with reason A, and DAMAGE 1 with reason B
                    // give 5, 2 and 1.
                    if (dd.QC_RESULT_SC == "OK" && string.IsNullOrEmpty(dd.CONCESSION_REASON))
                    {
                        QTY += CommonMethod.GetDecValue(dd.QC_QTY);
                    }
                    if (dd.QC_RESULT_SC == "OK" && !string.IsNullOrEmpty(dd.CONCESSION_REASON))
                    {
                        CONCESSIONQTY += CommonMethod.GetDecValue(dd.QC_QTY);
                        str.Add(dd.CONCESSION_REASON);
                    }

                    if (dd.QC_RESULT_SC == "DAMAGE")
                    {
                        DAMAGEQTY += CommonMethod.GetDecValue(dd.QC_QTY);
                        dast.Add(dd.DAMAGE_REASON_SC);
                    }
                }

                var rw22 = new
                {
                    SKU_ID = item.FirstOrDefault().SKU_ID,
                    SKU_NAME = item.FirstOrDefault().SKU_NAME,
                    QTY = QTY,
                    DAMAGEQTY = DAMAGEQTY,
                    CONCESSIONQTY = CONCESSIONQTY,
                    PREQC_QTY = item.Sum(x => x.QC_SKIP_QTY),
                    CONCESSIONREASON = str.Select(s => s).Distinct().ToList(),
                    DAMAGEREASON = dast.Select(s => s).Distinct().ToList(),
                    REMARK = reHistoryList.Select(a => a.REMARK).Where(a => !string.IsNullOrEmpty(a)).FirstOrDefault(),
                };
                results.Add(rw22);
            }
            return results;
        }

        /// <summary>
        /// Returns one entry per SKU for the receipt's qc_detail rows not yet Complete, optionally
        /// for one SKU. Lines are ordered by LINE_ID before grouping. Every entry carries the full
        /// active damage and concession reason lists.
        /// </summary>
        public System.Collections.Generic.List<object> ReceiptQcInfo(string receiptId, string skuId)
        {
            var results = new System.Collections.Generic.List<object>();
            System.Linq.Expressions.Expression<System.Func<qc_detail, bool>> where = q => q.RECEIPT_ID == receiptId && q.QC_STATUS_SC != QcStatus.Complete;
            if (!string.IsNullOrEmpty(skuId))
            {
                where = q => q.RECEIPT_ID == receiptId && q.QC_STATUS_SC != QcStatus.Complete && q.SKU_ID == skuId;
            }
            var qcDetailGroupByList = _repo.GetByQuery(where).ToList().OrderBy(a => a.LINE_ID).GroupBy(x => x.SKU_ID).ToList();

            var damage = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "DamageReason" && d.IS_ACTIVE == "Y").Select(a => a.SYS_CODE_DESCR_CH).ToList();
            var concession = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "ConcessionReason" && d.IS_ACTIVE == "Y").Select(a => a.SYS_CODE_DESCR_CH).ToList();
            string skipFlag = "";
            //预质检配置，供应商维度，全部预质检
            var receiptModel = _repo.Get<receipt>(a => a.RECEIPT_ID == receiptId);
            if (receiptModel != null && !string.IsNullOrEmpty(receiptModel.VENDOR_ID))
            {
                skipFlag = _repo.Get<vendor>(a => a.VENDOR_ID == receiptModel.VENDOR_ID).IS_SKIP_QC;
            }
            foreach (var item in qcDetailGroupByList)// 质检货品分组
            {
                var skId = item.FirstOrDefault().SKU_ID;
                var owId = item.FirstOrDefault().OWNER_ID;
                string iscode = "";
                // A vendor with IS_SKIP_QC "Y" sets ISPREQC to "Y" for every SKU. Otherwise the
                // SKU's rule decides, inverted: IS_QC "Y" gives "N", and any other value gives
                // "Y".
                if (!string.IsNullOrEmpty(skipFlag) && skipFlag == "Y")
                {
                    iscode = skipFlag;
                }
                else
                {
                    //通过sku获取是否需要预质检
                    iscode = _repo.GetByQuery<sku_rule>(a => a.SKU_ID == skId && a.OWNER_ID == owId).FirstOrDefault().IS_QC == "Y" ? "N" : "Y";
                }


                var rw22 = new
                {
                    RECEIPT_ID = item.FirstOrDefault().RECEIPT_ID,
                    QC_ID = item.FirstOrDefault().QC_ID,
                    SKU_ID = item.FirstOrDefault().SKU_ID,
                    SKU_NAME = item.FirstOrDefault().SKU_NAME,
                    RECEIVE_QTY = item.Sum(x => x.QC_QTY),//实收数量
                    QC_QTY = item.Sum(x => x.EXPECTED_QTY),//计划数量
                    QCD_QTY = item.Sum(x => x.QCD_QTY),//已质检数量
                    SKIP_QTY = item.Sum(x => x.QC_SKIP_QTY),//可免检数量
                    SKIPED_QTY = item.Sum(x => x.QCD_SKIP_QTY),//已免检数量
                    CONCESSIONREASON = concession,//让步原因
                    DAMAGEREASON = damage,//退货原因
                    ISPREQC = iscode,
                };
                results.Add(rw22);
            }
            return results;
        }

        /// <summary>
        /// Splits one entry of good, damage and concession quantities for a SKU across its open
        /// qc_detail lines in LINE_ID order, saving and confirming each line it touches. In skip
        /// mode ("Y") only goodQty counts and damage and concession stay 0. The first non-empty
        /// message from a save is returned; otherwise the result is empty.
        /// </summary>
        public string QcDetailConcessionSave(string id, string skuId, string goodQty, string damageQty, string isSkipQc, string damagereason, string remark, string concessionQty, string concessionReason)
        {
            System.Linq.Expressions.Expression<System.Func<qc_detail, bool>> where = q => q.QC_ID == id && q.QC_STATUS_SC != QcStatus.Complete && q.SKU_ID == skuId;
            //获取该组数据需求
            var qcDetailExist = _repo.GetByQuery(where).ToList().OrderBy(a => a.LINE_ID).ToList();
            if (qcDetailExist == null || !qcDetailExist.Any())
            {
                throw new BusinessException("未获取到货品待检信息");
            }

            // Quantities are parsed with Convert.ToDecimal, so a null string gives 0 and text that
            // is not a number throws.
            decimal good = Convert.ToDecimal(goodQty);
            decimal damage = 0, concession = 0;
            decimal? state;
            // The pre-check only requires some remaining quantity for the SKU (skip quantity in
            // skip mode, qc quantity otherwise), not that the entered total fits.
            if (isSkipQc.Equals("Y"))
            {
                decimal? qcskipQty = qcDetailExist.Select(a => a.QC_SKIP_QTY).Sum(a => a);
                decimal? qcdSkipQty = qcDetailExist.Select(a => a.QCD_SKIP_QTY).Sum(a => a);
                state = qcskipQty - qcdSkipQty;
                if (state <= 0)
                {
                    throw new BusinessException("货品无可免检数量");
                }
            }
            else
            {
                damage = Convert.ToDecimal(damageQty);
                concession = Convert.ToDecimal(concessionQty);
                var qcqtyMax = qcDetailExist.Select(a => a.QC_QTY).ToList().Sum(a => a);//质检总量
                var qcdQty = qcDetailExist.Select(b => b.QCD_QTY).ToList().Sum(b => b);//已质检数量
                state = qcqtyMax - qcdQty;
                if (state <= 0)//判定可检状态
                {
                    throw new BusinessException("货品无待检数量");
                }
            }

            foreach (var item in qcDetailExist)
            {
                var msg = "";
                // num is what this line can still take: QC_QTY minus QCD_QTY, or in skip mode
                // QC_SKIP_QTY minus QCD_SKIP_QTY, with nulls read as 0 by GetDecValue.
                var num = CommonMethod.GetDecValue(item.QC_QTY) - CommonMethod.GetDecValue(item.QCD_QTY);
                if (isSkipQc.Equals("Y"))
                {
                    num = CommonMethod.GetDecValue(item.QC_SKIP_QTY) - CommonMethod.GetDecValue(item.QCD_SKIP_QTY);
                }
                var damagereason2 = damagereason;
                var concessionReason2 = concessionReason;
                // When everything still to place fits on this line, it is saved here in one call
                // and confirmed, and the loop stops. Reasons are cleared when their quantity is 0,
                // and a concession amount selects the concession save instead of the history save.
                if (num - (good + damage + concession) >= 0)
                {
                    if (damage == 0)
                    {
                        damagereason2 = "";
                    }

                    if (concession == 0)
                    {
                        concessionReason2 = "";
                    }
                    if (concession > 0)
                    {
                        // In skip mode the good quantity is sent as "0" with isSkipQc "Y"; the
                        // value of good only steers the split across lines.
                        msg = _inboundInfoService.QcDetailConcessionSave(item.QC_ID, item.LINE_ID.ToString(), isSkipQc == "Y" ? "0" : good.ToString(), damage.ToString(), isSkipQc, damagereason2, remark, concession.ToString(), concessionReason2);
                    }
                    else
                    {
                        msg = _inboundInfoService.QcDetailHistorySave(item.QC_ID, item.LINE_ID.ToString(), isSkipQc == "Y" ? "0" : good.ToString(), damage.ToString(), isSkipQc, damagereason2, remark, null, null);
                    }
                    // A non-empty message from the save ends the method before confirmation and is
                    // returned to the caller.
                    if (!string.IsNullOrEmpty(msg))
                    {
                        return msg;
                    }
                    var dlineid = item.LINE_ID;
                    // The query runs after the save, so history rows of this qc line still in
                    // Processing status, including any the save just wrote, have their GUIDs
                    // joined with commas and are confirmed.
                    var details = _repo.GetByQuery<qc_detail_history>(a => a.QC_ID == item.QC_ID && a.QC_LINE_ID == dlineid && a.STATUS_SC.Equals(QcStatus.Processing)).ToList();
                    _inboundInfoService.DetailQcConfirm(string.Join(",", details.Select(a => a.GUID).ToList()), item.QC_ID);
                    break;
                }
                // Otherwise the line is filled in order: good first, then damage, then concession,
                // each capped by what the line has left, and the amount placed is subtracted from
                // what remains for later lines. Example: two lines with 3 and 5 open and an entry
                // of good 4, damage 2. Line one takes good 3 and damage 0, with its damage reason
                // cleared. Line two then sees 1 + 2 ≤ 5 and takes good 1 and damage 2 in the
                // branch above.
                decimal isGood = 0, isDamage = 0, isConcession = 0;
                if (num - good >= 0)
                {
                    isGood = good;
                    num = num - good;
                }
                else
                {
                    isGood = num;
                    num = 0;
                }
                good = good - isGood;
                if (num > 0)
                {
                    if (num - damage >= 0)
                    {
                        isDamage = damage;
                        num = num - damage;
                    }
                    else
                    {
                        isDamage = num;
                        num = 0;
                    }
                }
                damage = damage - isDamage;
                if (num > 0)
                {
                    if (num - concession >= 0)
                    {
                        isConcession = concession;
                        num = num - concession;
                    }
                    else
                    {
                        isConcession = num;
                        num = 0;
                    }
                }

                concession = concession - isConcession;
                if (isDamage == 0)
                {
                    damagereason2 = "";
                }

                if (isConcession == 0)
                {
                    concessionReason2 = "";
                }

                // Same save choice as above, using only the amounts placed on this line.
                if (isConcession > 0)
                {
                    msg = _inboundInfoService.QcDetailConcessionSave(item.QC_ID, item.LINE_ID.ToString(), isSkipQc == "Y" ? "0" : isGood.ToString(), isDamage.ToString(), isSkipQc, damagereason2, remark, isConcession.ToString(), concessionReason2);
                }
                else
                {
                    msg = _inboundInfoService.QcDetailHistorySave(item.QC_ID, item.LINE_ID.ToString(), isSkipQc == "Y" ? "0" : isGood.ToString(), isDamage.ToString(), isSkipQc, damagereason2, remark, null, null);
                }
                // A line is confirmed only when its save returned no message. A failed line ends
                // the method and its message is returned.
                if (string.IsNullOrEmpty(msg))
                {
                    var dlineid = item.LINE_ID;
                    var details = _repo.GetByQuery<qc_detail_history>(a => a.QC_ID == item.QC_ID && a.QC_LINE_ID == dlineid && a.STATUS_SC.Equals(QcStatus.Processing)).ToList();
                    _inboundInfoService.DetailQcConfirm(string.Join(",", details.Select(a => a.GUID).ToList()), item.QC_ID);
                }
                else
                {
                    return msg;
                }
            }
            // If the lines run out before the entered amounts do, the loop ends here and the
            // method returns an empty string with the rest unsaved.
            return "";
        }

        /// <summary>
        /// Finds the container by id, or by LPN_NO when the id is blank or finds nothing, and
        /// rejects a missing container or one whose STATUS is above 20. It returns its detail rows
        /// enriched with vendor data, either one row per detail or grouped by container, SKU and
        /// vendor.
        /// </summary>
        public object GetShippingContainerDetail(string SHIPPING_CONTAINER_ID, string LPN_NO, bool GroupBySkuVendor = false)
        {

            shipping_container sc = null;
            if (!string.IsNullOrWhiteSpace(SHIPPING_CONTAINER_ID))
            {
                sc = _repo.GetByID<shipping_container>(SHIPPING_CONTAINER_ID);
            }
            if (sc == null && !string.IsNullOrWhiteSpace(LPN_NO))
            {
                sc = _repo.Get<shipping_container>(x => x.LPN_NO == LPN_NO);
                // After an LPN lookup the id is replaced with the found container's id, so the
                // detail query below uses it.
                SHIPPING_CONTAINER_ID = sc?.SHIPPING_CONTAINER_ID;
            }
            if (sc == null)
            {
                throw new BusinessException("未查询到该容器明细");
            }
            if (sc.STATUS > 20)
            {
                throw new BusinessException("该容器已复核");
            }

            var detailList = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == SHIPPING_CONTAINER_ID);

            var dtoList = WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(detailList);

            var packIdList = dtoList.Select(x => x.PICK_ID).ToList();

            // Vendor data comes only from pick rows with ORDER_STATUS_SC below 35; a detail whose
            // pick is missing or filtered out gets a null vendor id and name.
            var pickLists = _repo.GetByQuery<v_shipping_pick_list>(x => packIdList.Contains(x.PICK_ID)).Where(x => x.ORDER_STATUS_SC < 35).ToList();


            var result = dtoList.Select(s =>
            {
                var item = pickLists.FirstOrDefault(f => f.PICK_ID == s.PICK_ID);
                return new
                {
                    SHIPPING_CONTAINER_ID = s.SHIPPING_CONTAINER_ID,
                    LINE_ID = s.LINE_ID,
                    PICK_ID = s.PICK_ID,
                    SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = s.EXTERNAL_ORDER_ID,
                    WAVE_ID = s.WAVE_ID,
                    OWNER_ID = s.OWNER_ID,
                    SKU_ID = s.SKU_ID,
                    SKU_NAME = s.SKU_NAME,
                    VENDOR_ID = item?.VENDOR_ID,
                    VENDOR_NAME = item?.VENDOR_NAME,
                    SCONTAINER_QTY = s.SCONTAINER_QTY,
                    REVIEW_QTY = s.REVIEW_QTY,
                    TOTAL_NET_WGT = s.TOTAL_NET_WGT,
                    TOTAL_GROSS_WGT = s.TOTAL_GROSS_WGT,
                    TOTAL_VOLUME = s.TOTAL_VOLUME,
                    LOT = s.LOT,
                    IS_MIX_CONTAINER = s.IS_MIX_CONTAINER,
                    MIX_CONTAINER_FLAG = s.MIX_CONTAINER_FLAG,
                    SHIPPING_FROM_CONTAINER_ID = s.SHIPPING_FROM_CONTAINER_ID,
                    SHIPPING_FROM_CONTAINER_TYPE = s.SHIPPING_FROM_CONTAINER_TYPE,
                };
            }).ToList();

            if (!GroupBySkuVendor)
            {
                return result;
            }

            // Rows sharing container, SKU and vendor merge into one. PICK_ID becomes the
            // comma-joined pick ids, quantities, weights and volume are summed, and other fields
            // come from the first row. Example: picks P1 and P2 for SKU A with quantities 2 and 3
            // give PICK_ID "P1,P2" and SCONTAINER_QTY 5.
            return result.GroupBy(g => new { g.SHIPPING_CONTAINER_ID, g.SKU_ID, g.VENDOR_ID })
                .Select(s =>
                {
                    var first = s.First();

                    return new
                    {
                        SHIPPING_CONTAINER_ID = s.Key.SHIPPING_CONTAINER_ID,
                        LINE_ID = first.LINE_ID,
                        PICK_ID = string.Join(",", s.Select(s1 => s1.PICK_ID).ToArray()),
                        SHIPPING_ORDER_ID = first.SHIPPING_ORDER_ID,
                        EXTERNAL_ORDER_ID = first.EXTERNAL_ORDER_ID,
                        WAVE_ID = first.WAVE_ID,
                        OWNER_ID = first.OWNER_ID,
                        SKU_ID = s.Key.SKU_ID,
                        SKU_NAME = first.SKU_NAME,
                        VENDOR_ID = s.Key.VENDOR_ID,
                        VENDOR_NAME = first.VENDOR_NAME,
                        SCONTAINER_QTY = s.Sum(s1 => s1.SCONTAINER_QTY),
                        REVIEW_QTY = s.Sum(s1 => s1.REVIEW_QTY),
                        TOTAL_NET_WGT = s.Sum(s1 => s1.TOTAL_NET_WGT),
                        TOTAL_GROSS_WGT = s.Sum(s1 => s1.TOTAL_GROSS_WGT),
                        TOTAL_VOLUME = s.Sum(s1 => s1.TOTAL_VOLUME),
                        LOT = first.LOT,
                        IS_MIX_CONTAINER = first.IS_MIX_CONTAINER,
                        MIX_CONTAINER_FLAG = first.MIX_CONTAINER_FLAG,
                        SHIPPING_FROM_CONTAINER_ID = first.SHIPPING_FROM_CONTAINER_ID,
                        SHIPPING_FROM_CONTAINER_TYPE = first.SHIPPING_FROM_CONTAINER_TYPE,
                    };

                }).ToList();
        }

        /// <summary>
        /// Checks that the order can be reviewed, prepares its packing detail through
        /// ReviewService, and returns it with review counts in the UDF fields. Rejection at any
        /// check raises BusinessException.
        /// </summary>
        public ShippingPackingDetailEditDTO ValidateOrderMulti(string id, bool isNotFilterPerson = false)
        {
            var unity = UnityTool.GetUnityContainer();

            var sysSettingService = CacheMethod.GetSysSetting("SYS-10081", unity);

            if (sysSettingService != null && !string.IsNullOrEmpty(sysSettingService.VALUE))
            {
                var value = sysSettingService.VALUE.Trim().ToUpper();
            }

            // The carrier print check runs before the order is validated, so its exception comes
            // out unchanged, unlike exceptions from the validation below.
            _reviewService.CheckShippingIsPrintByCarrier(id);

            //检验订单状态
            ShippingOrderEditDTO shippingOrderDto = new ShippingOrderEditDTO();
            try
            {
                // Setting SYS-10073 equal to "Y" turns the third validation argument from true to
                // false; any other value or a missing setting keeps true.
                var flag = true;
                var conf = CacheMethod.GetSysSetting("SYS-10073", _unity);
                if (conf != null && conf.VALUE == "Y")
                {
                    flag = false;
                }

                var isCheckExec = IsCheckExec();
                shippingOrderDto = _reviewService.ValidateShippingOrder(id, "", flag, false, isCheckExec);
            }
            catch (Exception ex)
            {
                // Any exception from validation is rethrown as BusinessException with the same
                // message.
                throw new BusinessException(ex.Message);
            }

            if (String.IsNullOrEmpty(shippingOrderDto.SHIPPING_ORDER_ID))
            {
                throw new BusinessException("订单不存在");
            }
            if (shippingOrderDto.IS_CANCEL == "Y")
            {
                throw new BusinessException("订单已取消");
            }
            if (shippingOrderDto.ORDER_STATUS_SC == OrderStatus.Reviewed.ToString())
            {
                throw new BusinessException("订单已复核");
            }

            // Only Picked, PartReviewed, PartWeighted and PartPicked orders pass; the cancelled
            // and reviewed cases are checked first so they get their own messages.
            if (shippingOrderDto.ORDER_STATUS_SC != OrderStatus.Picked.ToString()
                && shippingOrderDto.ORDER_STATUS_SC != OrderStatus.PartReviewed.ToString()
                && shippingOrderDto.ORDER_STATUS_SC != OrderStatus.PartWeighted.ToString()
                && shippingOrderDto.ORDER_STATUS_SC != OrderStatus.PartPicked.ToString()
                )
            {
                throw new BusinessException("订单状态不满足拣货完成条件");
            }


            if (!string.IsNullOrEmpty(shippingOrderDto.DISEASE_TYPE_SC))
            {
                var diseaseTypeData = CommonMethod.GetSysCodeDictonary("DiseaseType", unity);
                throw new BusinessException("当前订单是病单");
            }

            var processModel = _repo.GetByID<shipping_process>(shippingOrderDto.SHIPPING_ORDER_ID);
            // An order with no shipping_process row passes this check; only a row whose
            // IS_ORDER_REVIEW is not "Y" is rejected.
            if (processModel != null && processModel.IS_ORDER_REVIEW != "Y")
            {
                throw new BusinessException("订单不需要复核");
            }

            // Review options are set on the shared ReviewService before ExecSavePackDetail runs.
            var reviewOptions = new ReviewOptions();
            reviewOptions.IsNotFilterPerson = isNotFilterPerson;
            _reviewService.SetReviewOptions(reviewOptions);
            var shippingPackingDetail = _reviewService.ExecSavePackDetail(shippingOrderDto.SHIPPING_ORDER_ID, "", false, "", "");

            var reviewSummary = _reviewService.GetReivewOrderSummaryInfo(shippingOrderDto);

            // The "#" format turns 0 into an empty string, so 0 is written as "0" explicitly; 12.4
            // becomes "12". A null unreviewed quantity leaves SPD_UDF1 null.
            shippingPackingDetail.SPD_UDF1 = reviewSummary.UnReviewQty == 0 ? "0" : reviewSummary.UnReviewQty?.ToString("#");//未复核数量
            shippingPackingDetail.SPD_UDF2 = reviewSummary.ReviewedQty == 0 ? "0" : reviewSummary.ReviewedQty.ToString("#");//已复核数量
            shippingPackingDetail.SPD_UDF3 = shippingOrderDto.ADVISE_CARTON;
            return shippingPackingDetail;
        }

        /// <summary>
        /// Default passed as the last argument to ValidateShippingOrder; a derived class can
        /// override it to change that argument.
        /// </summary>
        protected virtual bool IsCheckExec()
        {
            return true;
        }

        /// <summary>
        /// Default data with IsPartFilterPerson false and an empty RejectReasonData; virtual so a
        /// derived class can supply its own.
        /// </summary>
        protected virtual object GetReviewedData(ShippingOrderEditDTO shippingOrderDto)
        {
            return new { IsPartFilterPerson = false, RejectReasonData = "" };
        }

        /// <summary>
        /// Records a scanned quantity of a SKU barcode into a carton through ReviewService. It
        /// returns the packing status set by that call and the order's reviewed total afterwards.
        /// </summary>
        public ReviewSkuEntity ScanMultiSku(string orderId, string packingId, string cartonNo, string skuBarCode, string rQty)
        {
            //初始化返回对象
            ReviewSkuEntity reviewSkuEntity = new ReviewSkuEntity();

            string packingStatus = string.Empty;//复核状态
            double qty = 0;
            try
            {
                //复核数量转换
                double.TryParse(rQty, out qty);
                //扫描数量小于等于0，抛出异常
                if (qty <= 0)
                {
                    throw new Exception(Quantum.FrameWorkCore.WebUI.C.R("OutReviewController_000002"));//数量不能小于0
                }

                var errorMessage = _reviewService.ScanSkuBarCode(orderId, packingId, cartonNo, skuBarCode, ref packingStatus, ref qty, Convert.ToDecimal(qty));

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    throw new Exception(errorMessage);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the two thrown above, leaves as a plain Exception
                // carrying only the message.
                throw new Exception(ex.Message);
            }

            // The summary is read after the scan, so reviewQty already includes this scan.
            reviewSkuEntity.packingStatus = packingStatus;
            var orderMode = _repo.GetByID<shipping_order>(orderId);
            var reviewSummary = _reviewService.GetReivewOrderSummaryInfo(orderMode);
            reviewSkuEntity.reviewQty = Convert.ToDouble(reviewSummary.ReviewedQty);

            return reviewSkuEntity;
        }

        /// <summary>
        /// Collects the wave's order ids from wave_detail and sums SIGN_QTY of their history rows.
        /// Nulls are skipped and no rows give 0. Example: orders O1 and O2 with sign quantities 3,
        /// null and 4 give 7.
        /// </summary>
        private static decimal? CalcWaveOrderTotalSignQty(wave p, List<wave_detail> wdModelList, List<shipping_detail_history> sdhModelList)
        {
            var orderIds = wdModelList.Where(t => t.WAVE_ID == p.WAVE_ID).Select(t => t.SHIPPING_ORDER_ID).ToList();
            return sdhModelList.Where(t => orderIds.Contains(t.SHIPPING_ORDER_ID)).Sum(t => t.SIGN_QTY);
        }

        /// <summary>
        /// One entry per history row of the order, with the vendor name looked up in
        /// vendorModelList; an unknown vendor gives a null name.
        /// </summary>
        private static List<object> BuildDetail(shipping_order p, List<shipping_detail_history> sdhModelList, List<vendor> vendorModelList)
        {
            return sdhModelList.Where(h => h.SHIPPING_ORDER_ID == p.SHIPPING_ORDER_ID)
                .Select(t => new { t.SHIPPING_HISTORY_ID, t.SKU_ID, t.SKU_NAME, t.VENDOR_ID, VENDOR_NAME = vendorModelList.FirstOrDefault(w => w.VENDOR_ID == t.VENDOR_ID)?.VENDOR_NAME, t.UOM_ID, t.SHIPPED_QTY, t.SIGN_QTY }).ToList<object>();
        }
        /// <summary>
        /// A null history list gives null; otherwise the order's SIGN_QTY values are summed, with 0
        /// when it has no rows.
        /// </summary>
        private static decimal? CalcShippingOrderTotalSignQty(shipping_order p, List<shipping_detail_history> sdhModelList)
        {
            return sdhModelList?.Where(t => t.SHIPPING_ORDER_ID == p.SHIPPING_ORDER_ID).Sum(t => t.SIGN_QTY);
        }
    }
}
