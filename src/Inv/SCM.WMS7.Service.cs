/*
 * Confirms and allocates warehouse move orders. BDDetailsConfirmMain checks the order, picks the
 * pick details that match a query and an optional target location, and runs ConfirmMain inside one
 * read-committed database transaction. ConfirmMain groups pick details by line and posts inventory
 * and transaction records for each one. It collects the line and inventory updates as SQL text in
 * a shared StringBuilder, runs that SQL in chunks, then updates the order totals, status and
 * operation log. Allocate wraps AllocateMain in the same transaction pattern. The methods share
 * instance state: _order, _pickConfirmDetails, locationOptions and _tempOrgDetail.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库内移动 移动单公共类
    /// </summary>
    public partial class InvMoveService : IInvMoveService
    {
        #region 主表确认（货位传任意货位可转移)
        /// <summary>
        /// The caller gets back one list of results. Any exception, or any failed entry returned by
        /// ConfirmMain, rolls back the whole confirmation, so the lines are confirmed together or
        /// not at all.
        /// </summary>
        public List<SyncResult> BDDetailsConfirmMain(InvMovePickDetailQueryDTO pickDto)
        {
            List<SyncResult> result = new List<SyncResult>();

            // 更新的目标状态
            var targetStatus = SCM.WMS7.DTO.Enum.InvOtransferStatus.Confirmed;
            // The order checks run before the transaction opens. A rejected order therefore
            // returns only its message, with no DATA_ID, and never touches the database.
            try
            {
                CheckExist();
                CheckOrderStatus(InvMoveStatus.PartAllocated, InvMoveStatus.Allocated, InvMoveStatus.PartConfirmed);
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                return result;
            }

            IDbContextTransaction transaction = null;
            transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // 根据查询条件查出来 拣货单 
                var whereModel = new SearchParameters();
                // Builds whereModel.QueryModel from pickDto, and that expression then filters the
                // pick-detail table.
                CommonMethod.GetSqlWhereByModel<InvMovePickDetailQueryDTO, inv_move_pick_detail>(whereModel, pickDto);
                List<inv_move_pick_detail> pickDetails = _unitofWork.DataContext.inv_move_pick_detail.Where(whereModel.QueryModel).ToList();

                if (!pickDetails.Any())
                {
                    throw new BusinessException(C.R("Inv_000146"));
                }

                // 根据拣货单的货位查询货位是否存在 获取子分组
                if (!string.IsNullOrEmpty(pickDto.TO_LOC))
                {
                    location locData = _repo.GetByID<location>(pickDto.TO_LOC);
                    if (locData == null)
                    {
                        throw new BusinessException(C.R("Inv_000148"));
                    }

                    // 出现一对一情况(输入什么货位就直接转移到 什么位置)
                    // 出现一对多情况（找到输入的货位在所在分组内可放入的所有货位)
                    if (pickDetails.Any(a => a.TO_LOC == locData.LOC))
                    {
                        pickDetails = pickDetails.Where(w => w.TO_LOC == locData.LOC).ToList();
                    }
                    else
                    {
                        List<string> locs = new List<string>();
                        if (!string.IsNullOrEmpty(locData.LOC_GROUP))
                        {
                            var locList = _repo.GetByQuery<location>(q => q.LOC_GROUP == locData.LOC_GROUP);
                            if (locList.Any())
                            {
                                locs.AddRange(locList.Select(s => s.LOC).ToList());
                            }
                            var newPickDetails = pickDetails.Where(w => locs.Contains(w.TO_LOC)).ToList();
                            if (!newPickDetails.Any())
                            {
                                throw new BusinessException(C.R("Inv_000146"));
                            }
                            else
                            {
                                pickDetails = newPickDetails;
                                // Changes TO_LOC on the loaded entities, so inventory is posted to
                                // the location the user entered and not to the planned one.
                                pickDetails.ForEach(f => f.TO_LOC = locData.LOC);
                            }
                        }
                        else
                        {
                            throw new BusinessException(string.Format(C.R("Inv_000149"), locData.LOC));
                        }

                    }
                }

                SetPickDetails(pickDetails);
                // ConfirmMain reads _pickConfirmDetails. When that list is empty, it falls back to
                // every pick detail of the order whose status value is 10.
                var res = ConfirmMain();
                // ConfirmMain reports line failures as entries, not as exceptions. Turning the
                // first failed entry into an exception sends control to the catch block, so the
                // transaction rolls back even when other lines succeeded.
                CheckProcessReuslt(res);
                transaction.Commit();
                return res;
            }
            catch (Exception ex)
            {
                // Errors from Reset or Rollback are only logged at debug level, so the caller
                // receives the message of the original exception.
                try
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception exp)
                {
                    LogEx.LogDebug(exp.Message);
                }

                LogEx.LogInfo(C.R("Inv_000144") + ex.Message);
                result.Add(new SyncResult { IS_OK = "N", DATA_ID = _order.MOVE_ID, ERROR_MSG = ex.Message });
                return result;
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }


        }


        /// <summary>
        /// Throws a BusinessException carrying the message of the first entry with IS_OK "N". An
        /// empty list, or one where every entry is "Y", passes silently.
        /// </summary>
        public void CheckProcessReuslt(List<SyncResult> res)
        {
            if (res.Any(n => n.IS_OK == "N"))
            {
                var item = res.FirstOrDefault(r => r.IS_OK == "N");
                if (item != null)
                    throw new BusinessException(item.ERROR_MSG);
            }
        }


        /// <summary>
        /// ConfirmMain passes these options to ILocationService before each location check. That
        /// check only runs for moves with no destination warehouse.
        /// </summary>
        public void SetLocationOptions(LocationOptions locationOptions)
        {
            this.locationOptions = locationOptions;
        }

        /// <summary>
        /// 备单子类约定执行方法注意（不包含删除）
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> ConfirmMain()
        {
            var targetStatus = SCM.WMS7.DTO.Enum.InvMoveStatus.Confirmed;
            List<SyncResult> result = new List<SyncResult>();
            var calService = _unity.Resolve<InvCommonMethod>();
            List<inv_move_pick_detail> pickConfirmDetails = _pickConfirmDetails;
            if (pickConfirmDetails == null || !pickConfirmDetails.Any())
            {
                pickConfirmDetails = _repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == this._order.MOVE_ID && q.MOVE_STATUS_SC == 10);
            }

            // An empty selection returns a list with no entries at all, not even a "Y".
            // CheckProcessReuslt treats such a list as success.
            if (pickConfirmDetails.Count == 0) return result;
            _pickConfirmDetailStagings = pickConfirmDetails;

            var groups = pickConfirmDetails.GroupBy(n => n.LINE_ID);
            var lineIds = groups.Select(n => n.Key).ToArray();
            // A line id that has no matching entry in Details produces a failed entry inside the
            // loop below.
            var details = Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList();
            var lotIds = pickConfirmDetails.Select(n => n.LOT).Distinct().ToArray();

            _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));

            var toLocs = pickConfirmDetails.Select(s => s.TO_LOC).Distinct().ToList();
            _repo.GetByQuery<location>(q => toLocs.Contains(q.LOC));

            var transRecord = _unity.Resolve<InvTransRecord>();
            var locationService = _unity.Resolve<ILocationService>();

            // 库存操作批次化
            var batchSql = new StringBuilder();
            var status = new[] { SCM.WMS7.DTO.Enum.InvMoveStatus.PartAllocated, SCM.WMS7.DTO.Enum.InvMoveStatus.Allocated, SCM.WMS7.DTO.Enum.InvMoveStatus.PartConfirmed };

            // 库存数据库按区分
            string db = _wh.WH_DATABASE_TYPE.ToUpper();
            // The IOutboundSql implementation is chosen by the upper-cased WH_DATABASE_TYPE of the
            // warehouse. This makes the appended SQL text fit that database.
            IOutboundSql _outSql = this._unity.Resolve<IOutboundSql>(db);
            string trans_type = null;
            InventoryExecuteType executeType = 0;
            // A destination warehouse makes this a transfer out, with trans_type TRMV and
            // TransferOut. Without one, trans_type stays null, executeType stays 0, and the
            // location check below runs.
            if (!string.IsNullOrEmpty(Order.DEST_WH_GID))
            {
                trans_type = TransType.TRMV;
                executeType = InventoryExecuteType.TransferOut;
            }

            decimal allTotal = 0;
            // A missing detail or a rejected status adds a failed entry and moves on to the next
            // line. An exception inside the try adds a failed entry and returns at once, so later
            // lines, the batch SQL and the order update are all skipped.
            foreach (var ggroup in groups)
            {
                var lineId = ggroup.Key;
                var detail = details.FirstOrDefault(n => n.LINE_ID == lineId);
                if (detail == null)
                {
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = _order.MOVE_ID, DATA_LINE_ID = lineId.ToString(), ERROR_MSG = C.R("Inv_000150") });
                    continue;
                }

                try
                {
                    var tempResult = CheckDetailStatus(detail, status);
                    if (tempResult.IS_OK == "N")
                    {
                        result.Add(tempResult);
                        continue;
                    }
                    // CheckDetailAllocatedStatus is called here with no statuses, so it accepts
                    // any status. Only the allocated-quantity check can throw at this point.
                    CheckDetailAllocatedQty(detail);
                    CheckDetailAllocatedStatus(detail);
                    // 设置明细状态
                    decimal total = 0;
                    foreach (var pickdetail in ggroup)
                    {
                        CommonMethod.MapData(detail, new inv_move_detail());
                        // batchSql is passed in as updateSql. Inventory changes therefore build up
                        // as SQL text and run only after every line has passed.
                        transRecord.ExecuteSpInventory(_unitofWork, pickdetail, "inv_move_pick_detail", "Y", SCM.WMS7.DTO.Enum.InvOperationType.MoveConfirm, CommonMethod.GetDecValue(pickdetail.MOVE_QTY), updateSql: batchSql, inventoryExecuteType: executeType, unity: _unity);

                        transRecord.SaveMoveInvTrans(_unity, _unitofWork, pickdetail, pickdetail.MOVE_QTY ?? 0, transType: trans_type, inventoryExecuteType: executeType);

                        pickdetail.MOVE_STATUS_SC = SCM.WMS7.DTO.Enum.InvMoveStatus.Confirmed;
                        if (string.IsNullOrEmpty(Order.DEST_WH_GID))
                        {
                            locationService.SetParam(locationOptions);
                            locationService.LocValidateCheck(pickdetail.TO_LOC, LocStrategyOperationType.Move, LocStrategyBusinessType.Move, new LocStrategyData
                            {
                                Qty = pickdetail.MOVE_QTY,
                                LpnId = pickdetail.TO_LPN_ID,
                                CaseId = pickdetail.TO_CASE_ID,
                                SkuId = pickdetail.SKU_ID,
                                OwnerId = pickdetail.OWNER_ID,
                                Loc = pickdetail.TO_LOC,
                                KeyLot = pickdetail.KEY_LOT,
                                OrderId = pickdetail.MOVE_ID
                            });
                        }

                        // A null MOVE_QTY throws here. The catch block then records the failure
                        // for this line and ends the run.
                        total += pickdetail.MOVE_QTY.Value;

                        _invFucntion.SendInvMoveConfirmMessage(pickdetail, _unity, true);
                    }

                    // Example: MOVE_QTY 10 with MOVE_CONFIRM_QTY 4 gives Confirmed when total is 6
                    // and PartConfirmed when total is 5. A null MOVE_CONFIRM_QTY makes the sum
                    // null, so the line stays PartConfirmed unless MOVE_QTY is null too.
                    detail.MOVE_STATUS_SC = detail.MOVE_QTY == detail.MOVE_CONFIRM_QTY + total ? InvMoveStatus.Confirmed : InvMoveStatus.PartConfirmed;

                    // 批次化修改明细状态
                    if (_outSql.InvMovePickUpdateInvMoveDetail(detail, total, batchSql) != 1)
                    {
                        throw new BusinessException(C.R("Inv_000098"));
                    }
                    allTotal += total;
                }
                catch (Exception ex)
                {
                    // Reload puts the detail back to its stored values, dropping the status set
                    // above. Reset clears the changes still pending in the unit of work.
                    _repo.Reload(detail);
                    _unitofWork.Reset();
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = _order.MOVE_ID, DATA_LINE_ID = lineId.ToString(), ERROR_MSG = ex.Message });
                    return result;
                }
            }

            try
            {
                // 批量拼接SQL执行提高效率
                if (batchSql.Length == 0) throw new BusinessException(C.R("InvMoveService_00005"));
                // 如果sql长度或数组长度大于500 以内进行分批执行
                var lis = new List<string>();
                // Example: 1203 statements are run as chunks of 500, 500 and 203. Each chunk is
                // joined back together with ';'.
                var sqlarray = batchSql.ToString().Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                if (sqlarray.Count > 500)
                {
                    var loopIndex = 0;
                    while (true)
                    {
                        var listArray = sqlarray.Skip(loopIndex * 500).Take(500).ToList();
                        if (listArray.Count == 0)
                            break;
                        var _sql = string.Join(";", listArray.ToArray());
                        lis.Add(_sql);
                        // When the count is an exact multiple of 500, the next Skip/Take returns
                        // an empty chunk and the loop ends there.
                        if (listArray.Count < 500)
                            break;
                        loopIndex++;
                    }
                }
                else
                {
                    // At 500 statements or fewer, the original text runs as it is, in a single
                    // call.
                    var _sql = batchSql.ToString();
                    lis.Add(_sql);
                }

                lis.ForEach(f =>
                {
                    // ExecuteSqlRaw runs on the same DataContext whose transaction
                    // BDDetailsConfirmMain opened. A rollback there also undoes these statements.
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                });
                _unitofWork.Commit();

                _order.MOVE_CONFIRM_BY = loginUser.UserID;
                _order.MOVE_CONFIRM_DATE = DateTime.Now;
                // allTotal is the sum of MOVE_QTY over every line processed in this run.
                _order.TOTAL_CONFIRM_QTY = _order.TOTAL_CONFIRM_QTY + allTotal;

                // 修改主表数据

                _repo.Update(_order);
                // Line statuses were set on the lines above (and written through SQL), so the
                // order status is recalculated from the lines.
                UpdateOrderStatus(targetStatus);

                // The status name only feeds the operation log text, which is written as "#name#".
                var operateStatusName = _sysCode.GetDetailName(targetStatus.ToString());
                operationLog.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = _order.MOVE_ID,
                    Status = OperationStatus.Success,
                    OperationModule = OperationModule.MOVE,
                    OperationLog = "#" + operateStatusName + "#"
                });

                _unitofWork.Commit();

                // This "Y" can follow "N" entries from lines that were skipped.
                // BDDetailsConfirmMain still rolls back because those failed entries are in the
                // list.
                result.Add(new SyncResult { IS_OK = "Y", DATA_ID = _order.MOVE_ID });
            }
            catch (Exception ex)
            {
                // By this point the batch SQL may already have run. Reset only clears the unit of
                // work, and undoing the SQL is left to the caller's transaction.
                _unitofWork.Reset();
                LogEx.LogInfo(C.R("Inv_000151") + ex.Message);
                result.Add(new SyncResult { IS_OK = "N", DATA_ID = _order.MOVE_ID, ERROR_MSG = ex.Message });
                return result;
            }
            return result;
        }

        /// <summary>
        /// Compares every inv_move_detail property whose name starts with "TO_" and returns false
        /// at the first difference. Nulls are first mapped to type defaults, so a null TO_LOC
        /// equals "" and a null decimal equals 0.
        /// </summary>
        private bool CheckToLotAttr(inv_move_detail from, inv_move_detail to)
        {
            IEnumerable<PropertyInfo> propertys = ReflectionTool.GetPropertyInfosFromCache(typeof(inv_move_detail));
            foreach (var pro in propertys.Where(w => w.Name.StartsWith("TO_")).ToList())
            {
                if (!Equals(IsNull(pro.GetValue(from), pro.PropertyType), IsNull(pro.GetValue(to), pro.PropertyType)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null string becomes "", decimal becomes 0m, int becomes 0 and DateTime becomes MinValue.
        /// For any other type a null stays null, so null against a value compares as different.
        /// </summary>
        private object IsNull(object obj, Type type)
        {
            if (obj == null)
            {
                if (type == typeof(string))
                    return "";
                else if (type == typeof(decimal) || type == typeof(decimal?))
                    return decimal.Zero;
                else if (type == typeof(int) || type == typeof(int?))
                    return 0;
                if (type == typeof(DateTime) || type == typeof(DateTime?))
                    return DateTime.MinValue;
            }
            return obj;
        }
        #endregion


        #region 其他方法
        /// <summary>
        /// 保存明细数据
        /// </summary>
        /// <param name="detail"></param>
        private void SaveOrgDetailInfo(inv_move_detail detail)
        {
            // Holds one snapshot at a time, and calling this again overwrites it. Only the status
            // and the two quantities are kept, because those are the only fields
            // RollbackToOrginalInfo restores.
            this._tempOrgDetail = new inv_move_detail
            {
                MOVE_ID = detail.MOVE_ID,
                LINE_ID = detail.LINE_ID,
                MOVE_STATUS_SC = detail.MOVE_STATUS_SC,
                MOVE_ALLOCATED_QTY = detail.MOVE_ALLOCATED_QTY,
                MOVE_CONFIRM_QTY = detail.MOVE_CONFIRM_QTY
            };
        }

        /// <summary>
        /// 执行失败 还原备单明细
        /// </summary>
        /// <param name="detail"></param>
        private void RollbackToOrginalInfo(inv_move_detail detail)
        {
            // The values are restored only when the snapshot belongs to the same MOVE_ID and
            // LINE_ID. Otherwise the detail is left unchanged.
            if (this._tempOrgDetail != null && this._tempOrgDetail.MOVE_ID == detail.MOVE_ID && this._tempOrgDetail.LINE_ID == detail.LINE_ID)
            {
                detail.MOVE_STATUS_SC = this._tempOrgDetail.MOVE_STATUS_SC;
                detail.MOVE_ALLOCATED_QTY = this._tempOrgDetail.MOVE_ALLOCATED_QTY;
                detail.MOVE_CONFIRM_QTY = this._tempOrgDetail.MOVE_CONFIRM_QTY;
            }
        }

        private void CheckDetailAllocatedQty(inv_move_detail detail)
        {
            // A null or zero allocated quantity is rejected, but a negative value passes.
            if (detail.MOVE_ALLOCATED_QTY.GetValueOrDefault() == 0)
            {
                throw new BusinessException(C.R("Inv_000103"));
            }
        }

        private void CheckDetailAllocatedStatus(inv_move_detail detail, params int[] status)
        {
            // An empty status list skips the check. The error message lists the allowed statuses
            // by their _sysCode names.
            if (status.Length > 0 && !status.Contains(detail.MOVE_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000152"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        private void CheckDetailQty(inv_move_detail detail)
        {
            // Example: MOVE_QTY 10, allocated 6 and confirmed 4 leave 0 and throw. Allocated 5
            // leaves 1 and passes.
            if (SCM.WMS7.Service.Common.CommonMethod.GetDecValue(detail.MOVE_QTY) - SCM.WMS7.Service.Common.CommonMethod.GetDecValue(detail.MOVE_ALLOCATED_QTY) - SCM.WMS7.Service.Common.CommonMethod.GetDecValue(detail.MOVE_CONFIRM_QTY) <= 0)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }
        }
        #endregion

        #region 分配
        /// <summary>
        /// Failures in the pre-checks or exceptions come back as a single entry without DATA_ID.
        /// Whatever AllocateMain returns is committed as it is, even if it contains failed entries;
        /// only an exception rolls back.
        /// </summary>
        public List<SyncResult> Allocate()
        {
            try
            {
                this.CheckExist();
                var status = new[] { SCM.WMS7.DTO.Enum.InvMoveStatus.New, SCM.WMS7.DTO.Enum.InvMoveStatus.PartAllocated, SCM.WMS7.DTO.Enum.InvMoveStatus.PartConfirmed };
                this.CheckOrderStatus(status);
                // 至移动单明细至少存在一行有分配数量
                this.CheckMoveDetail();
            }
            catch (Exception exp)
            {
                return new List<SyncResult> { new SyncResult { IS_OK = "N", ERROR_MSG = exp.Message } };
            }

            IDbContextTransaction transaction = null;
            transaction = this._unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                List<SyncResult> result = AllocateMain();
                transaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                try
                {
                    this._unitofWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception exp)
                {
                    LogEx.LogDebug(exp.Message);
                }

                LogEx.LogInfo(C.R("Inv_000153") + ex.Message);
                return new List<SyncResult> { new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message } };
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }
        }
        #endregion
    }
}
