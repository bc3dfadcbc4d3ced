/*
 * Suggests a putaway location for a pallet and lists stock-up detail rows for a shipping order.
 * GetSuggestLoc takes a per-pallet lock and finds the newest matching receipt with a raw SQL query
 * run through ExecuteScalarWithParameters. If putaway tasks already exist, it reuses their single
 * suggested location. Otherwise it asks the inbound function for a location, writes the tasks in a
 * transaction, and then refreshes the receipt status. SearchStockDetails filters and maps stock-up
 * rows, optionally groups and sorts them through CalcOrderBy, and can narrow the result to one
 * location through ProcessNextLoc.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Data;
using AutoMapper;
using System.Security;
using SCM.WMS7.Service.Receipt;
using SCM.WMS7.Service.Outbound.Compute;
using System.Security.Cryptography;
using System.Reflection.Metadata.Ecma335;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// 上架功能-获取建议货位
        /// </summary>
        public List<object> GetSuggestLoc(string lpnId, string receiptType)
        {
            List<object> returnResult = new List<object>();
            // The lock is keyed by the "GeneralPutawayTask" name and the pallet id. It is tied to
            // the current warehouse before Lock is called. The using block disposes it when the
            // method leaves, whether by return or by exception.
            using (var quantumLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneralPutawayTask", lpnId))
            {
                quantumLocker.SetWhId(_whModel.WH_GID);
                quantumLocker.Lock();

                // Only the single most recent putaway line from the last 14 days counts, limited
                // to the receipt and putaway status codes listed. Both values are bound as
                // parameters rather than spliced into the SQL text.
                string receiptSql = @"SELECT PT.RECEIPT_ID FROM putaway_detail pt
                                            JOIN receipt r
                                            ON pt.`RECEIPT_ID`=r.RECEIPT_ID
                                            WHERE  r.`RECEIPT_TYPE_SC`=@receiptType
                                            AND  r.`RECEIPT_STATUS_SC` IN (35,40,150)
                                            AND pt.`PT_STATUS_SC` IN (10,20)
                                            AND pt.`LPN_ID`=@lpnId
                                            AND pt.`CREATED_DATE`> DATE_SUB(CURDATE(), INTERVAL 14 DAY)
                                            ORDER BY pt.CREATED_DATE DESC
                                            LIMIT 1;";
                var putQueryResult = ExecuteScalarWithParameters(receiptSql, ("@receiptType", receiptType), ("@lpnId", lpnId));

                // ExecuteScalar returns null when no row matches, which is reported as missing
                // receipt data.
                if (putQueryResult == null)
                {
                    throw new BusinessException("无当前托盘对应入库订单数据，请检查");
                }

                // A row whose RECEIPT_ID column is SQL NULL comes back as DBNull. That case
                // becomes a null receiptId rather than the string form of DBNull.
                string receiptId = putQueryResult == DBNull.Value ? null : Convert.ToString(putQueryResult);
           
                var queryResults = _repo.GetByQuery<v_receipt_detail_history>(x => x.RECEIPT_ID == receiptId && x.LPN_ID == lpnId);
                string suggestLoc = string.Empty;
                if (!queryResults.Any())
                {
                    throw new BusinessException("当前托盘非预配托盘，请联系管理人员");
                }

                // Existing tasks are matched on TO_LPN_ID, the target pallet, rather than the
                // source pallet.
                var ptResults = _repo.GetByQuery<v_putaway_task_detail>(x => x.RECEIPT_ID == receiptId && x.TO_LPN_ID == lpnId);
                //如果有上架信息
                if (ptResults.Any())
                {
                    // If even one existing task row has a status other than 20, the whole request
                    // is rejected.
                    if (ptResults.Any(x => x.PT_STATUS_SC != 20))
                        throw new BusinessException("该托盘已上架");

                    // Tasks must agree on one location. For example, rows suggesting A and A give
                    // a count of 1 and pass, but rows suggesting A and B give 2 and are rejected.
                    if (ptResults.Select(x => x.SUGGEST_LOC).Distinct().ToList().Count > 1)
                        throw new BusinessException("该托盘存在多个建议货位，不允许上架");

                    suggestLoc = ptResults.FirstOrDefault()?.SUGGEST_LOC;
                }
                else
                {
                    var putawayDetailList = _repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == receiptId && x.LPN_ID == lpnId);

                    var whModel = _unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();

                    SCM.WMS7.Service.Common.PutawayTaskInfo po = new Common.PutawayTaskInfo
                    {
                        UnityContainer = UnityTool.GetUnityContainer(),
                        WH = whModel,
                        Receipt_Id = receiptId,
                        PutawayDetailList = putawayDetailList,
                        PutawayTaskList = new List<putaway_task_detail>(),
                        GenerateType = "putaway_task_detail",
                        AllowPartPutaway = true,
                        IsGenerateTask = false,
                        IsMustHasSkuRep = false,
                        IsSameSkuLpnToSameLoc = false
                    };

                    // IsGenerateTask is false, so only the results are read here. The tasks
                    // themselves are built and saved further down.
                    var results = _inboundFunction.GeneratePutawayTask(po);

                    if (results.Any(f => f.IS_OK == "Y"))
                    {
                        var suggestLocResult = results.FirstOrDefault(f => f.IS_OK == "Y");
                        if (suggestLocResult != null)
                        {
                            // The location comes from the OTHER_INFO of the first result with
                            // IS_OK "Y".
                            suggestLoc = suggestLocResult.OTHER_INFO;

                            //生成上架任务
                            putawayDetailList.ForEach(x =>
                            {
                                // The quantity must be set before mapping, so each task copies the
                                // full received quantity.
                                x.PUTAWAY_QTY = x.RECEIVED_QTY;
                            });

                            var putawayTaskDetail = WmsAutoMapper.Mapper.Map<List<putaway_detail>, List<putaway_task_detail>>(putawayDetailList);

                            putawayTaskDetail.ForEach(x =>
                            {
                                x.SUGGEST_LOC = suggestLoc;
                                x.GUID = Guid.NewGuid().ToString("N");
                                x.TO_LOC = suggestLoc;
                                // The .Value call throws if a detail line has no RECEIPT_LINE_ID.
                                x.PT_LINE_ID = x.RECEIPT_LINE_ID!.Value;
                                x.TO_LOT = x.LOT;
                                x.TO_KEY_LOT = x.KEY_LOT;
                                x.TO_LPN_ID = x.LPN_ID;
                                x.TO_CASE_ID = x.CASE_ID;
                            });

                            // This runs after the mapping, so resetting the quantity to 0 and
                            // setting status 20 affects only the detail rows. The tasks already
                            // hold their copied values.
                            putawayDetailList.ForEach(x =>
                            {
                                x.PT_STATUS_SC = 20;
                                x.PUTAWAY_QTY = 0;
                            });

                            using (var putTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                            {
                                try
                                {
                                    List<putaway_task_detail> ptResult = new List<putaway_task_detail>();
                                    foreach (var item in putawayDetailList)
                                    {
                                        // Tasks are picked for this detail line by receipt id,
                                        // receipt line id, and PT_LINE_ID equal to the detail's
                                        // LINE_ID.
                                        var detailPt = putawayTaskDetail.Where(w => w.RECEIPT_ID == item.RECEIPT_ID && w.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && w.PT_LINE_ID == item.LINE_ID).ToList();

                                        //生成上架任务
                                        var result = _inboundFunction.ExecutePutawayTask(_unity, _unitofWork, item, item, detailPt, LoginUser.UserID, whModel);
                                        // Only the first task returned for each detail line is
                                        // kept for the batch insert.
                                        ptResult.Add(result.FirstOrDefault());
                                    }
                                    _repo.BatchInsert(ptResult.ToArray());

                                    // The unit of work saves the tracked detail changes inside the
                                    // open transaction, and the transaction commit then makes them
                                    // durable.
                                    _unitofWork.Commit();
                                    putTransaction.Commit();

                                    //更新上架状态
                                    var commonMethod = _unity.Resolve<InboundCommonMethod>();
                                    var dm = _repo.GetByID<receipt>(receiptId);
                                    _inboundFunction.UpdateReceiptPTStatus(receiptId, whModel);

                                    dm.RECEIPT_STATUS_SC = commonMethod.GetReceiptStatus(receiptId, _unity);
                                    commonMethod.UpdateReceiptStatus(receiptId, ReceiptStep.Putaway, false, UserSession.UserContext.GetLoginUser(),
                           UserSession.UserContext.GetUserSessionID(), whModel, false);
                                }
                                catch (Exception)
                                {
                                    // Discards the pending tracked changes, then rolls back if not
                                    // yet committed and rethrows. The caller sees the original error.
                                    _unitofWork.Reset();
                                    if (_unitofWork.DataContext.Database.CurrentTransaction != null)
                                        putTransaction.Rollback();
                                    throw;
                                }
                            }
                        }

                    }
                    else
                    {
                        // The error text comes from the first result marked "N".
                        throw new BusinessException(results.FirstOrDefault(f => f.IS_OK == "N")!.ERROR_MSG);
                    }
                }

                // A single entry is returned, holding the receipt-detail rows and the chosen
                // location.
                returnResult.Add(new { records = queryResults, suggestLoc = suggestLoc });
            }

            return returnResult;
        }

        /// <summary>
        /// Runs a parameterized SQL statement and returns the first column of the first row. The
        /// command joins the context's current transaction when one is open.
        /// </summary>
        private object ExecuteScalarWithParameters(string sql, params (string Name, object Value)[] parameters)
        {
            var database = _unitofWork.DataContext.Database;
            database.OpenConnection();
            try
            {
                using (var command = database.GetDbConnection().CreateCommand())
                {
                    command.CommandText = sql;
                    // Without this, a command run while a transaction is open would not be
                    // enlisted in it.
                    command.Transaction = database.CurrentTransaction?.GetDbTransaction();
                    foreach (var (name, value) in parameters)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = name;
                        // ADO.NET does not accept a C# null as a parameter value, so null is sent
                        // as DBNull.
                        parameter.Value = value ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    return command.ExecuteScalar();
                }
            }
            finally
            {
                // The connection is closed in finally so it is released even when the command
                // throws.
                database.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the current page of stock-up rows as DTOs, optionally hiding completed lines,
        /// grouping by order line, or keeping only the rows at the next location.
        /// </summary>
        public List<ShippingStockupDetailQueryDTO> SearchStockDetails(
            SearchParameters searchParameters,
            List<string> groupFiledIds,
            string shippingOrderId,
            string loc,
            string nextVal,
            bool isShowCompleted)
        {
            var data = _repo.GetByPage<v_shipping_stockup_detail>(searchParameters);

            List<v_shipping_stockup_detail> baseData = data.ToList();
            if (!isShowCompleted)
            {
                // A line counts as complete once the picked quantity reaches the stock-up
                // quantity. For example, 10 stocked up and 10 picked is dropped, while 10 and 6 is
                // kept.
                baseData = baseData.Where(p => p.STOCKUP_QTY > p.PICKED_QTY).ToList();
            }

            if (baseData == null || !baseData.Any())
            {
                return new List<ShippingStockupDetailQueryDTO>();
            }

            // The .Value call throws for any row without an ORDER_LINE_ID.
            var lineIds = baseData!.Select(p => p.ORDER_LINE_ID!.Value).Distinct().ToList();
            //根据待备拣记录的子表表单行ID获取预备拣转入库存的相关分组统计
            var detailList = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId
                                    && lineIds.Contains(p.LINE_ID));

            List<ShippingStockupDetailQueryDTO> returnResult = new List<ShippingStockupDetailQueryDTO>();

            if (groupFiledIds != null && groupFiledIds.Any())
            {
                var skuIds = detailList.Select(p => p.SKU_ID).Distinct().ToList();
                var inventorys = _repo.GetByQuery<vinventory_std>(p => p.OWNER_ID == detailList.First().OWNER_ID
                                    && skuIds.Contains(p.SKU_ID) && p.INV_QTY > 0);
                // 根据另一张表的子表单行（相同的LOC,SKU_ID,状态，属性，日期）取得另一张表对应的数据
                List<string> invFields = groupFiledIds.Where(p => p != "SSD_UDF1").ToList();
                Dictionary<string, decimal?> availableQtyDic = inventorys.GroupBy(JALROTORSkuStoreQuery.GetDGroupByKey(invFields)).ToDictionary(k => k.Key, v => v.Sum(s => s.AVAILABLE_QTY));
                // Only the first row of each order line is kept. Rows are sorted by SSD_UDF1 with
                // "LPN" first and "CASE" second, then by logical pick location, location and SKU.
                returnResult = baseData
                  .GroupBy(o => o.ORDER_LINE_ID)
                  .Select(n => WmsAutoMapper.Mapper.Map<v_shipping_stockup_detail, ShippingStockupDetailQueryDTO>(n.FirstOrDefault()!))
                  .OrderBy(o => CalcOrderBy(o.SSD_UDF1))
                  .ThenBy(o => o.PK_LOGICAL_LOC)
                  .ThenBy(o => o.LOC)
                  .ThenBy(o => o.SKU_ID)
              .ToList();
            }
            else
            {
                // Without grouping fields, every row is mapped one-to-one with no reordering.
                returnResult = WmsAutoMapper.Mapper.Map<List<v_shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(baseData, returnResult);
            }
            // Rows are narrowed to the next location only when a direction value is supplied.
            if (!string.IsNullOrWhiteSpace(nextVal))
            {
                returnResult = ProcessNextLoc(returnResult, nextVal, loc);
            }
            return returnResult;
        }
        private List<ShippingStockupDetailQueryDTO> ProcessNextLoc(List<ShippingStockupDetailQueryDTO> detailList, string? nextVal, string? loc)
        {
            if (detailList == null || !detailList.Any())
            {
                return detailList;
            }
            var locs = detailList.Select(n => n.LOC).Distinct().ToList();
            var locationService = _unity.Resolve<ILocationService>();
            // Enum.Parse is case-sensitive and throws ArgumentException when nextVal is not a
            // LocDirection name.
            var direction = (LocDirection)Enum.Parse(typeof(LocDirection), nextVal!);
            var nextLoc = locationService.CalcNextLoc(locs, loc, direction);
            // Only rows at the computed location are kept, so the result is empty when no row is
            // there.
            return detailList.Where(n => n.LOC == nextLoc)!.ToList();
        }

        /// <summary>
        /// Gives the sort rank for SSD_UDF1: "LPN" is 0, "CASE" is 1, and anything else, including
        /// null or a different letter case, is Int32.MaxValue.
        /// </summary>
        private int CalcOrderBy(string orderFieldVal)
        {
            if ("LPN" == orderFieldVal)
            {
                return 0;
            }

            if ("CASE" == orderFieldVal)
            {
                return 1;
            }

            return Int32.MaxValue;
        }
    }
}
