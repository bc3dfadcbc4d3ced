/*
 * Turns shipped wave lines into a receipt and finds or creates the putaway location for a pallet.
 * BuildReceiptInfoByShippingHistory fills a ReceiptEditDTO from shipping history and pick rows,
 * either starting a new receipt or adding lines to an existing one. GetSuggestLoc locks on the LPN
 * and finds its most recent matching receipt. It then either reuses an existing putaway task
 * location or generates one, executes the tasks in a transaction and refreshes the receipt status.
 * CalcOrderBy maps an order field value to a sort rank.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using Microsoft.EntityFrameworkCore;
    using Quantum.Framework;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.ClientProxy;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Extensions;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Interface;
    using SCM.CommonDataServer;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Model;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.DTO.Search;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.Inbound;
    using SCM.WMS7.Service.Tools;
    using SCM.WMS7.Service.Tools.ExportEx;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// 根据波次信息构建入库订单信息
        /// </summary>
        private ReceiptEditDTO BuildReceiptInfoByShippingHistory(receipt receiptModel, List<shipping_detail_history> sdhs, List<v_shipping_pick_list> orderPickDetails, string receiptType, string WaveID, string whID, string OwnerID)
        {
            decimal maxLineID = 0;
            ReceiptEditDTO receiptInfo = new();
            if (receiptModel == null) //判断订单是否存在
            {
                receiptInfo.EXTERNAL_RECEIPT_ID = WaveID;
                // A null or empty receiptType falls back to "10".
                receiptInfo.RECEIPT_TYPE_SC = !string.IsNullOrEmpty(receiptType) ? receiptType : "10";
                receiptInfo.WH_ID = _whModel.WH_GID;
                receiptInfo.OWNER_ID = OwnerID;
            }
            else
            {
                // The existing detail lines are loaded only to find the highest LINE_ID.
                List<receipt_detail> existReceiptDetailList = _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptModel.RECEIPT_ID).ToList();
                if (existReceiptDetailList.Any())
                {
                    maxLineID = existReceiptDetailList.Max(n => n.LINE_ID);
                }
                // The header is replaced by a mapped copy of the stored receipt, so the header
                // fields set in the new-receipt branch are not applied here.
                receiptInfo = WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(receiptModel);
            }

            // A single query loads the UDF rows for all distinct orders in the wave, instead of
            // one query per history line.
            List<string> orderIDs = sdhs.Select(d => d.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_udf> shippingUdfList = _repo.GetByQuery<shipping_udf>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID)).ToList();

            foreach (shipping_detail_history orderDetail in sdhs)
            {
                // Each history line needs a pick row with the same PICK_ID. When none matches,
                // pickInfo is null and the following property reads throw.
                v_shipping_pick_list pickInfo = orderPickDetails.FirstOrDefault(d => d.PICK_ID == orderDetail.PICK_ID);
                ReceiptDetailEditDTO receiptDetail = new();
                receiptDetail = WmsAutoMapper.Mapper.Map<shipping_detail_history, ReceiptDetailEditDTO>(orderDetail);
                receiptDetail.EXTERNAL_RECEIPT_ID = WaveID;
                receiptDetail.LOT_ATTR06 = pickInfo.PICK_UDF6;
                receiptDetail.LPN_ID = pickInfo.TO_LPN_ID;
                receiptDetail.CASE_ID = pickInfo.TO_CASE_ID;
                receiptDetail.LOC = orderDetail.TO_LOC;

                receiptDetail.RD_UDF1 = orderDetail.SHIPPING_ORDER_ID;
                receiptDetail.RD_UDF2 = orderDetail.SDH_UDF2;
                receiptDetail.RD_UDF3 = orderDetail.SDH_UDF3;
                receiptDetail.RD_UDF4 = orderDetail.SDH_UDF4;
                receiptDetail.RD_UDF5 = orderDetail.SDH_UDF5;
                receiptDetail.RD_UDF6 = orderDetail.SDH_UDF6;
                receiptDetail.RD_UDF7 = orderDetail.SDH_UDF7;
                receiptDetail.RD_UDF8 = orderDetail.SDH_UDF8;
                receiptDetail.RD_UDF9 = orderDetail.SDH_UDF9;
                receiptDetail.RD_UDF10 = orderDetail.SDH_UDF10;



                // A null SHIPPED_QTY becomes 0 for EXPECTED_QTY, while ORIGINAL_QTY keeps the
                // null.
                receiptDetail.EXPECTED_QTY = orderDetail.SHIPPED_QTY.GetValueOrDefault();
                receiptDetail.ORIGINAL_QTY = orderDetail.SHIPPED_QTY;

                // Takes SO_UDF13 from the first UDF row of the same order, or null when the order
                // has no UDF row.
                receiptDetail.LOT_ATTR13 = shippingUdfList.FirstOrDefault(d => d.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID)?.SO_UDF13;

                // The counter is incremented before it is assigned, so each line gets the next
                // number after the previous maximum.
                maxLineID += 1;
                receiptDetail.LINE_ID = maxLineID;

                receiptInfo.ReceiptDetailList.Add(receiptDetail);
            }
            return receiptInfo;
        }

        /// <summary>
        /// 获取建议货位信息
        /// </summary>
        public List<object> GetSuggestLoc(string lpnId, string receiptType)
        {
            List<object> repos = new();
            // The lock is keyed on the LPN, so concurrent calls for the same pallet run one at a
            // time. It is released when the using block disposes it.
            using (var tmp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(FunctionStatusProxyService.QuantumLockManagerProxy.LockFunctionCode.GeneralPutawayTask), lpnId))
            {
                tmp.SetWhId(_whModel.WH_GID);
                tmp.Lock();
                // Selects the newest putaway detail for this LPN created in the last 14 days. Its
                // receipt must have the given type and one of the listed receipt statuses, and the
                // detail must have one of the listed putaway statuses.
                var mysql = @"SELECT PT.RECEIPT_ID FROM putaway_detail pt
                                            JOIN receipt r
                                            ON pt.`RECEIPT_ID`=r.RECEIPT_ID
                                            WHERE  r.`RECEIPT_TYPE_SC`=@receiptType
                                            AND  r.`RECEIPT_STATUS_SC` IN (35,40,150)
                                            AND pt.`PT_STATUS_SC` IN (10,20)
                                            AND pt.`LPN_ID`=@lpnId
                                            AND pt.`CREATED_DATE`> DATE_SUB(CURDATE(), INTERVAL 14 DAY)
                                            ORDER BY pt.CREATED_DATE DESC
                                            LIMIT 1;";
                var repoList = _repo.SqlQuery<PutawayDetailQueryDTO>(mysql, new { receiptType, lpnId });

                // With no such putaway detail the call stops with a business error before anything
                // is written.
                if (!repoList.Any())
                {
                    throw new BusinessException("无当前托盘对应入库订单数据，请检查");
                }
                var repoId = repoList.First().RECEIPT_ID;

                // These history lines for the receipt and pallet are also returned to the caller
                // together with the location.
                var receiptDetail = _repo.GetByQuery<v_receipt_detail_history>(x => x.RECEIPT_ID == repoId && x.LPN_ID == lpnId);
                string suggestLoc = string.Empty;
                if (receiptDetail.Any())
                {
                    //再判断预配托盘是否已经存在【断点续传功能】
                    var putawayTaskList = _repo.GetByQuery<v_putaway_task_detail>(x => x.RECEIPT_ID == repoId && x.TO_LPN_ID == lpnId);
                    // Tasks already exist for this pallet, so the earlier suggestion is reused and
                    // nothing new is generated.
                    if (putawayTaskList.Any())
                    {
                        //如果存在则取已有的建议货位即可【断点续传功能】
                        if (putawayTaskList.Any(x => x.PT_STATUS_SC != 20))
                        {
                            throw new BusinessException("该托盘已上架");
                        }
                        else if (putawayTaskList.Select(x => x.SUGGEST_LOC).Distinct().ToList().Count > 1)
                        {
                            throw new BusinessException("该托盘存在多个建议货位，不允许上架");
                        }
                        else
                        {
                            suggestLoc = putawayTaskList.FirstOrDefault().SUGGEST_LOC;
                        }
                    }
                    else
                    {
                        //1、生成建议货位，预配货位
                        var putawayList = _repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == repoId && x.LPN_ID == lpnId);

                        // The warehouse configuration is resolved once and reused for task
                        // generation, task execution and the receipt status updates.
                        WHConfigQueryDTO dtoWH = _unity.Resolve<WHConfigQueryDTO>();

                        PutawayTaskInfo taskInfo = new()
                        {
                            UnityContainer = UnityTool.GetUnityContainer(),
                            WH = dtoWH,
                            Receipt_Id = repoId,
                            PutawayDetailList = putawayList,
                            PutawayTaskList = new List<putaway_task_detail>(),
                            GenerateType = nameof(putaway_task_detail),
                            AllowPartPutaway = true,
                            IsGenerateTask = false,
                            IsMustHasSkuRep = false,
                            IsSameSkuLpnToSameLoc = false
                        };

                        // Run with IsGenerateTask false and partial putaway allowed, the result
                        // only supplies the location. The task rows are built by hand below.
                        var taskResult = _inboundFunction.GeneratePutawayTask(taskInfo, false);
                        // Any single Y result counts as success, and the location is read from
                        // the first Y entry.
                        if (taskResult.Any(f => f.IS_OK == SyncStatus.Y.ToString()))
                        {
                            // The suggested location is carried in OTHER_INFO of the first
                            // successful entry.
                            var suggestLocInfo = taskResult.FirstOrDefault(f => f.IS_OK == SyncStatus.Y.ToString());
                            if (suggestLocInfo != null)
                            {
                                suggestLoc = suggestLocInfo.OTHER_INFO;
                                // PUTAWAY_QTY is set to RECEIVED_QTY before mapping, so each
                                // copied task carries the full received quantity. The detail
                                // itself is reset to 0 further down.
                                putawayList.ForEach(x => x.PUTAWAY_QTY = x.RECEIVED_QTY);
                                var putawayTaskList1 = WmsAutoMapper.Mapper.Map<List<putaway_detail>, List<putaway_task_detail>>(putawayList);
                                putawayTaskList1.ForEach(x =>
                                {
                                    x.SUGGEST_LOC = suggestLoc;
                                    x.GUID = Guid.NewGuid().ToString("N");
                                    x.TO_LOC = suggestLoc;
                                    // PT_LINE_ID copies RECEIPT_LINE_ID, so a detail without a
                                    // receipt line id throws here.
                                    x.PT_LINE_ID = x.RECEIPT_LINE_ID.Value;
                                    x.TO_LOT = x.LOT;
                                    x.TO_KEY_LOT = x.KEY_LOT;
                                    x.TO_LPN_ID = x.LPN_ID;
                                    x.TO_CASE_ID = x.CASE_ID;
                                });

                                //2、要更改预配托盘
                                putawayList.ForEach(x =>
                                {
                                    // This runs after the task copies were mapped, so it changes
                                    // only the details: they are marked 预配 with zero put away.
                                    // Their tasks keep the full quantity.
                                    x.PT_STATUS_SC = (int)PutawayStatus.预配;
                                    x.PUTAWAY_QTY = 0;
                                });
                                // The task execution, the batch insert and both commits share one
                                // read-committed transaction.
                                using (var dbTran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                                {
                                    try
                                    {

                                        List<putaway_task_detail> PTDList = new();
                                        foreach (var item in putawayList)
                                        {
                                            // Tasks are matched to a detail by receipt id, receipt
                                            // line id and PT_LINE_ID equal to the detail's
                                            // LINE_ID.
                                            var taskList = putawayTaskList1.Where(w => w.RECEIPT_ID == item.RECEIPT_ID && w.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && w.PT_LINE_ID == item.LINE_ID).ToList();
                                            var list = _inboundFunction.ExecutePutawayTask(_unity, _unitofWork, item, item, taskList, LoginUser.UserID, dtoWH);
                                            // Only the first task returned for each detail is
                                            // kept. When none is returned, a null is added to the
                                            // insert list.
                                            PTDList.Add(list.FirstOrDefault());
                                        }
                                        _repo.BatchInsert(PTDList.ToArray());
                                        // The unit of work is committed first, then the database
                                        // transaction.
                                        _unitofWork.Commit(true);
                                        dbTran.Commit();

                                        // The receipt putaway status and receipt status are
                                        // refreshed only after the commit, but still inside the
                                        // try block.
                                        InboundCommonMethod inboundCommonMethod = _unity.Resolve<InboundCommonMethod>();
                                        receipt receipt = _repo.GetByID<receipt>(repoId);
                                        _inboundFunction.UpdateReceiptPTStatus(repoId, dtoWH);
                                        receipt.RECEIPT_STATUS_SC = inboundCommonMethod.GetReceiptStatus(repoId, _unity, null);
                                        inboundCommonMethod.UpdateReceiptStatus(repoId, ReceiptStep.Putaway, false, UserSession.UserContext.GetLoginUser(), UserSession.UserContext.GetUserSessionID(), dtoWH);

                                    }
                                    catch (Exception)
                                    {
                                        // On any failure, pending unit-of-work changes are
                                        // discarded, the transaction is rolled back and the
                                        // exception is rethrown to the caller.
                                        UnitOfWorkExtension.Reset(_unitofWork);
                                        dbTran.Rollback();
                                        throw;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without any Y entry the first N entry's ERROR_MSG becomes the error.
                            // This needs at least one N entry, or the lookup returns null and
                            // throws.
                            throw new BusinessException(taskResult.FirstOrDefault(f => f.IS_OK == SyncStatus.N.ToString()).ERROR_MSG);
                        }
                    }
                }
                else
                {
                    // The pallet has a putaway detail but no receipt history line on that receipt,
                    // so it cannot be put away here.
                    throw new BusinessException("当前托盘非预配托盘，请联系管理人员");
                }
                // The result always holds exactly one object, pairing the history lines with the
                // location.
                repos.Add(new { receiptDetail, suggestLoc });
            }
            return repos;
        }

        /// <summary>
        /// 计算OrderBy
        /// </summary>
        private int CalcOrderBy(string orderFieldVal)
        {
            // Ranks are LPN 0, CASE 1, and int.MaxValue for anything else, including null. The
            // comparison is exact and case-sensitive, so "lpn" ranks last.
            if ("LPN" == orderFieldVal)
                return 0;
            if ("CASE" == orderFieldVal)
                return 1;
            return int.MaxValue;
        }
    }
}
