/*
 * Confirms picked transfer lines by hand and moves their stock into the target lots and locations.
 * Input picks are grouped by detail line. For each pick it works out the target lot attributes,
 * computes a new lot and key lot in a child container, and runs inventory execution. Raw SQL is
 * collected along the way and run in batches before the first commit. Order header fields and the
 * operation log are saved in a second commit, and after that a message is sent. If any line fails,
 * the method resets the unit of work and returns at once.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Exp;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 调拨
    /// </summary>
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        #region 手动确认
        /// <summary>
        /// 手动确认
        /// </summary>
        /// <param name="pickList"></param>
        /// <returns></returns>
        public List<SyncResult> ManualConfirm(List<InvTransferPickDetailQueryDTO> pickList)
        {
            // Holds per-line failures and, on success, one final "Y" entry for the order. The
            // caller can get a mix of "N" and "Y" entries when some lines were skipped but the
            // rest went through.
            List<SyncResult> result = new List<SyncResult>();
            // The target status is always Confirmed. It is passed to the flow check and to
            // UpdateOrderStatus even when some lines end up only part confirmed.
            int transferStatus = InvTransferStatus.Confirmed;
            // These order-level checks run before any pick data is read. They also run when the
            // input list is empty.
            CheckExist();
            var commonMethods = _unity.Resolve<InvCommonMethod>();
            //检查单据状态
            CheckOrderStatus(new int[] { InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed });
            //检查流程
            CheckFlow(transferStatus, false);

            // pickModelList holds the stored pick rows, which are the ones updated and executed.
            // pickList2 is a mapped copy of the caller's input, used for grouping and for the
            // requested quantities and locations.
            var guids = pickList.Select(n => n.GUID).ToList();
            List<inv_transfer_pick_detail> pickModelList = _repo.GetByQuery<inv_transfer_pick_detail>(q => guids.Contains(q.GUID));
            var pickList2 = WmsAutoMapper.Mapper.Map(pickList, new List<inv_transfer_pick_detail>());

            #region 构建数据

            // Empty input returns an empty result. Nothing is committed and no order status is
            // changed.
            if (pickList2.Count == 0)
            {
                return result;
            }

            // Each group holds every pick for one transfer detail line, so the detail's status and
            // quantity are updated once per line.
            var lnGroup = pickList2.GroupBy(n => n.LINE_ID);
            decimal[] lineIds = lnGroup.Select(n => n.Key).ToArray();
            var updateDetails = Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList();

            //LOT属性
            var lotIds = pickList2.Select(n => n.LOT).Distinct().ToArray();
            // Lot attributes of the source lots, used below to fill target attributes the detail
            // leaves blank.
            var lotAttrModels = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));

            // Collects detail-update SQL from InvTransferPickUpdateInvTransferDetail. It is split
            // and executed after all lines are processed.
            StringBuilder strReduceSql = new StringBuilder();

            //to loc的数据确认过了，不要判断from loc
            var toLocs = pickList2.Select(s => s.TO_LOC).Distinct().ToList();
            var toLocs2 = _repo.GetByQuery<location>(q => toLocs.Contains(q.LOC));

            var invSp = _unity.Resolve<InvTransRecord>();
            var locSer = _unity.Resolve<ILocationService>();
            var whc = _unity.Resolve<WHConfigQueryDTO>();
            //组织ID
            string orgId = whc.WH_DATABASE_TYPE.ToUpper();
            List<inv_trans> invTransList = new List<inv_trans>();
            // Collects SQL produced by ExecuteSpInventory. It is executed after the loop,
            // separately from strReduceSql.
            var _rdsAction = new StringBuilder();

            //修改可配置状态
            int[] detailStatus = new[] { InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed };
            // New pick rows created when a pick is confirmed for less than its stored quantity.
            // They are inserted in one batch after the loop.
            List<inv_transfer_pick_detail> newPickList = new List<inv_transfer_pick_detail>();
            #endregion

            //修改detail状态
            foreach (var t in lnGroup)
            {
                decimal lineId = t.Key;
                // A line with no matching detail is reported as "N", and the remaining lines still
                // run.
                var detail = updateDetails.FirstOrDefault(n => n.LINE_ID == lineId);
                if (detail == null)
                {
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = _order.TRANSFER_ID, DATA_LINE_ID = lineId.ToString(), ERROR_MSG = CRes.R("Inv_000150") });
                    continue;
                }
                try
                {
                    // A status check that returns "N" skips the line without throwing. Exceptions
                    // from the two checks after it fall into the catch and end the whole call.
                    SyncResult sync = CheckDetailStatus(detail, detailStatus);
                    if (sync.IS_OK == "N")
                    {
                        result.Add(sync);
                        continue;
                    }
                    CheckDetailAllocatedQty(detail);
                    CheckDetailAllocatedStatus(detail);
                    decimal confirmedAmount = 0; // 已确认数量
                    foreach (var pick in t)
                    {

                        #region 业务逻辑
                        // Matches the input pick to its stored row by GUID.
                        var pickModel = pickModelList.First(n => n.GUID == pick.GUID);
                        if (pickModel == null)
                        {
                            continue;
                        }
                        // Works on a copy of the detail, so filling target attributes here does
                        // not change the detail row itself.
                        var updateDetail = detail.MapData(new inv_transfer_detail());

                        // If no lot attribute row matches the pick's lot, First throws. The catch
                        // below then ends the call with an "N" result for this line.
                        var lotAttrModel = lotAttrModels.First(n => n.LOT == pick.LOT);
                        // A target attribute comes from the source lot only when both the TO and
                        // FROM values on the detail are empty. If only FROM is set, the empty TO
                        // value is kept, so FROM "A" with TO "" stays "".
                        updateDetail.TO_LOT_ATTR01 = string.IsNullOrEmpty(detail.TO_LOT_ATTR01) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR01) ? lotAttrModel.LOT_ATTR01 : detail.TO_LOT_ATTR01;
                        updateDetail.TO_LOT_ATTR02 = string.IsNullOrEmpty(detail.TO_LOT_ATTR02) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR02) ? lotAttrModel.LOT_ATTR02 : detail.TO_LOT_ATTR02;
                        updateDetail.TO_LOT_ATTR03 = string.IsNullOrEmpty(detail.TO_LOT_ATTR03) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR03) ? lotAttrModel.LOT_ATTR03 : detail.TO_LOT_ATTR03;
                        updateDetail.TO_LOT_ATTR04 = string.IsNullOrEmpty(detail.TO_LOT_ATTR04) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR04) ? lotAttrModel.LOT_ATTR04 : detail.TO_LOT_ATTR04;
                        updateDetail.TO_LOT_ATTR05 = string.IsNullOrEmpty(detail.TO_LOT_ATTR05) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR05) ? lotAttrModel.LOT_ATTR05 : detail.TO_LOT_ATTR05;
                        updateDetail.TO_LOT_ATTR06 = string.IsNullOrEmpty(detail.TO_LOT_ATTR06) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR06) ? lotAttrModel.LOT_ATTR06 : detail.TO_LOT_ATTR06;
                        updateDetail.TO_LOT_ATTR07 = string.IsNullOrEmpty(detail.TO_LOT_ATTR07) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR07) ? lotAttrModel.LOT_ATTR07 : detail.TO_LOT_ATTR07;
                        updateDetail.TO_LOT_ATTR08 = string.IsNullOrEmpty(detail.TO_LOT_ATTR08) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR08) ? lotAttrModel.LOT_ATTR08 : detail.TO_LOT_ATTR08;
                        updateDetail.TO_LOT_ATTR09 = string.IsNullOrEmpty(detail.TO_LOT_ATTR09) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR09) ? lotAttrModel.LOT_ATTR09 : detail.TO_LOT_ATTR09;
                        updateDetail.TO_LOT_ATTR10 = string.IsNullOrEmpty(detail.TO_LOT_ATTR10) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR10) ? lotAttrModel.LOT_ATTR10 : detail.TO_LOT_ATTR10;
                        updateDetail.TO_LOT_ATTR11 = string.IsNullOrEmpty(detail.TO_LOT_ATTR11) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR11) ? lotAttrModel.LOT_ATTR11 : detail.TO_LOT_ATTR11;
                        updateDetail.TO_LOT_ATTR12 = string.IsNullOrEmpty(detail.TO_LOT_ATTR12) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR12) ? lotAttrModel.LOT_ATTR12 : detail.TO_LOT_ATTR12;
                        updateDetail.TO_LOT_ATTR13 = string.IsNullOrEmpty(detail.TO_LOT_ATTR13) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR13) ? lotAttrModel.LOT_ATTR13 : detail.TO_LOT_ATTR13;
                        updateDetail.TO_LOT_ATTR14 = string.IsNullOrEmpty(detail.TO_LOT_ATTR14) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR14) ? lotAttrModel.LOT_ATTR14 : detail.TO_LOT_ATTR14;
                        updateDetail.TO_LOT_ATTR15 = string.IsNullOrEmpty(detail.TO_LOT_ATTR15) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR15) ? lotAttrModel.LOT_ATTR15 : detail.TO_LOT_ATTR15;
                        updateDetail.TO_LOT_ATTR16 = string.IsNullOrEmpty(detail.TO_LOT_ATTR16) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR16) ? lotAttrModel.LOT_ATTR16 : detail.TO_LOT_ATTR16;
                        updateDetail.TO_LOT_ATTR17 = string.IsNullOrEmpty(detail.TO_LOT_ATTR17) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR17) ? lotAttrModel.LOT_ATTR17 : detail.TO_LOT_ATTR17;
                        updateDetail.TO_LOT_ATTR18 = string.IsNullOrEmpty(detail.TO_LOT_ATTR18) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR18) ? lotAttrModel.LOT_ATTR18 : detail.TO_LOT_ATTR18;
                        updateDetail.TO_LOT_ATTR19 = string.IsNullOrEmpty(detail.TO_LOT_ATTR19) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR19) ? lotAttrModel.LOT_ATTR19 : detail.TO_LOT_ATTR19;
                        updateDetail.TO_LOT_ATTR20 = string.IsNullOrEmpty(detail.TO_LOT_ATTR20) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR20) ? lotAttrModel.LOT_ATTR20 : detail.TO_LOT_ATTR20;
                        updateDetail.TO_LOT_ATTR21 = string.IsNullOrEmpty(detail.TO_LOT_ATTR21) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR21) ? lotAttrModel.LOT_ATTR21 : detail.TO_LOT_ATTR21;
                        updateDetail.TO_LOT_ATTR22 = string.IsNullOrEmpty(detail.TO_LOT_ATTR22) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR22) ? lotAttrModel.LOT_ATTR22 : detail.TO_LOT_ATTR22;
                        updateDetail.TO_LOT_ATTR23 = string.IsNullOrEmpty(detail.TO_LOT_ATTR23) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR23) ? lotAttrModel.LOT_ATTR23 : detail.TO_LOT_ATTR23;
                        updateDetail.TO_LOT_ATTR24 = string.IsNullOrEmpty(detail.TO_LOT_ATTR24) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR24) ? lotAttrModel.LOT_ATTR24 : detail.TO_LOT_ATTR24;
                        updateDetail.TO_LOT_ATTR25 = string.IsNullOrEmpty(detail.TO_LOT_ATTR25) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR25) ? lotAttrModel.LOT_ATTR25 : detail.TO_LOT_ATTR25;
                        // Attributes 26 to 30 are compared only against null, not against
                        // emptiness.
                        updateDetail.TO_LOT_ATTR26 = detail.TO_LOT_ATTR26 == null && detail.FROM_LOT_ATTR26 == null ? lotAttrModel.LOT_ATTR26 : detail.TO_LOT_ATTR26;
                        updateDetail.TO_LOT_ATTR27 = detail.TO_LOT_ATTR27 == null && detail.FROM_LOT_ATTR27 == null ? lotAttrModel.LOT_ATTR27 : detail.TO_LOT_ATTR27;
                        updateDetail.TO_LOT_ATTR28 = detail.TO_LOT_ATTR28 == null && detail.FROM_LOT_ATTR28 == null ? lotAttrModel.LOT_ATTR28 : detail.TO_LOT_ATTR28;
                        updateDetail.TO_LOT_ATTR29 = detail.TO_LOT_ATTR29 == null && detail.FROM_LOT_ATTR29 == null ? lotAttrModel.LOT_ATTR29 : detail.TO_LOT_ATTR29;
                        updateDetail.TO_LOT_ATTR30 = detail.TO_LOT_ATTR30 == null && detail.FROM_LOT_ATTR30 == null ? lotAttrModel.LOT_ATTR30 : detail.TO_LOT_ATTR30;
                        updateDetail.TO_FACTORY_CODE = string.IsNullOrEmpty(detail.TO_FACTORY_CODE) && string.IsNullOrEmpty(detail.FROM_FACTORY_CODE) ? lotAttrModel.FACTORY_CODE : detail.TO_FACTORY_CODE;
                        updateDetail.TO_STORAGE_LOCATION = string.IsNullOrEmpty(detail.TO_STORAGE_LOCATION) && string.IsNullOrEmpty(detail.FROM_STORAGE_LOCATION) ? lotAttrModel.STORAGE_LOCATION : detail.TO_STORAGE_LOCATION;
                        updateDetail.TO_EXTERNAL_LOT = string.IsNullOrEmpty(detail.TO_EXTERNAL_LOT) && string.IsNullOrEmpty(detail.FROM_EXTERNAL_LOT) ? lotAttrModel.EXTERNAL_LOT : detail.TO_EXTERNAL_LOT;
                        updateDetail.TO_SKU_PROPERTY = string.IsNullOrEmpty(detail.TO_SKU_PROPERTY) && string.IsNullOrEmpty(detail.FROM_SKU_PROPERTY) ? lotAttrModel.SKU_PROPERTY : detail.TO_SKU_PROPERTY;
                        // The detail's TO date is kept when either the TO or FROM date is set,
                        // meaning non-null and not DateTime.MinValue. Only when both are unset is
                        // the source lot's date used.
                        updateDetail.TO_PRODUCE_DATE = (detail.TO_PRODUCE_DATE != null && detail.TO_PRODUCE_DATE != DateTime.MinValue) || (detail.FROM_PRODUCE_DATE != null && detail.FROM_PRODUCE_DATE != DateTime.MinValue) ? detail.TO_PRODUCE_DATE : lotAttrModel.PRODUCE_DATE;
                        updateDetail.TO_EXPIRE_DATE = (detail.TO_EXPIRE_DATE != null && detail.TO_EXPIRE_DATE != DateTime.MinValue) || (detail.FROM_EXPIRE_DATE != null && detail.FROM_EXPIRE_DATE != DateTime.MinValue) ? detail.TO_EXPIRE_DATE : lotAttrModel.EXPIRE_DATE;
                        updateDetail.TO_RECEIPT_DATE = (detail.TO_RECEIPT_DATE != null && detail.TO_RECEIPT_DATE != DateTime.MinValue) || (detail.FROM_RECEIPT_DATE != null && detail.FROM_RECEIPT_DATE != DateTime.MinValue) ? detail.TO_RECEIPT_DATE : lotAttrModel.RECEIPT_DATE;
                        // The pack id fallback checks the detail's PACK_ID rather than a FROM
                        // field.
                        updateDetail.TO_PACK_ID = string.IsNullOrEmpty(detail.TO_PACK_ID) && string.IsNullOrEmpty(detail.PACK_ID) ? lotAttrModel.PACK_ID : detail.TO_PACK_ID;
                        //其他

                        updateDetail.OWNER_ID = detail.OWNER_ID;
                        updateDetail.SKU_OWNER_ID = detail.SKU_OWNER_ID;
                        updateDetail.SKU_ID = detail.SKU_ID;

                        // The source lot and key lot come from the pick itself, not from the
                        // detail.
                        updateDetail.FROM_LOT = pick.LOT;
                        updateDetail.FROM_KEY_LOT = pick.KEY_LOT;

                        //计算LOT和KEYLOT
                        lot_attribute newLotAttrModel = null;
                        // The lot and key lot are computed in a child container. If that
                        // computation throws, the child's unit of work is reset and the error is passed on.
                        using (var childScop = UnityTool.GetCreateChildContainer(whc))
                        {
                            // The lot computation uses the child container's work context, not the
                            // outer _unitofWork.
                            var eleObj = childScop.WorkContext as IWmsWorkContext;
                            try
                            {
                                newLotAttrModel = CommonMethod.GetCheckLotAndKeyLot(updateDetail, TransType.TR, "TO_", whc, eleObj);
                            }
                            catch (Exception)
                            {
                                // Clears the child's pending changes before rethrowing. The outer
                                // catch then resets the main unit of work and returns.
                                eleObj.Resolve<UnitOfWork<scmwmsContext>>().Reset();
                                throw;
                            }

                            #region 1.更新inv_pick_detail的LOT和KEYLOT
                            // Writes the computed target lot onto the stored pick row before it is
                            // executed and logged as an inventory transaction.
                            pickModel.TO_KEY_LOT = newLotAttrModel.KEY_LOT;
                            pickModel.TO_LOT = newLotAttrModel.LOT;

                            //FROM表数据
                            var logModel = pickList.First(n => n.GUID == pickModel.GUID);
                            logModel.TO_KEY_LOT = newLotAttrModel.KEY_LOT;
                            logModel.TO_LOT = newLotAttrModel.LOT;
                            #endregion

                            //底层数量变更时 拆分成新的一行 以LINE_ID插入数据
                            if (pick.TRANSFER_QTY != pickModel.TRANSFER_QTY)
                            {
                                var newPickDetail = new inv_transfer_pick_detail();
                                newPickDetail.Extend(pickModel);
                                newPickDetail.GUID = CommonMethod.GenerateGUID();
                                newPickDetail.TRANSFER_QTY = CommonMethod.GetDecReduce(pickModel.TRANSFER_QTY - pick.TRANSFER_QTY);
                                newPickList.Add(newPickDetail);
                                pickModel.TRANSFER_QTY = pick.TRANSFER_QTY;
                            }

                            //库存执行
                            pickModel.TO_LOC = pick.TO_LOC;
                            // Executes inventory for the confirmed quantity only. Its SQL is
                            // appended to _rdsAction instead of running here.
                            invSp.ExecuteSpInventory(_unitofWork, pickModel, "inv_transfer_pick_detail", "Y", InvOperationType.TransferConfirm,
                       CommonMethod.GetDecValue(pickModel.TRANSFER_QTY), updateSql: _rdsAction);
                            //生成一条明细库存事务
                            invSp.SaveTransferInvTrans(_unity, _unitofWork, pickModel, newLotAttrModel, inlist: invTransList);

                            // Marks the stored pick row as confirmed once its inventory has been
                            // executed.
                            pickModel.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;

                            //增加位置可操作性整改
                            locSer.LocValidateCheck(pickModel.TO_LOC, LocStrategyOperationType.Transfer, LocStrategyBusinessType.Transfer, new LocStrategyData()
                            {
                                Qty = pickModel.TRANSFER_QTY,
                                LpnId = pickModel.TO_LPN_ID,
                                CaseId = pickModel.TO_CASE_ID,
                                SkuId = pickModel.SKU_ID,
                                OwnerId = pickModel.OWNER_ID,
                                Loc = pickModel.TO_LOC,
                                KeyLot = pickModel.TO_KEY_LOT,
                                OrderId = pickModel.TRANSFER_ID
                            });

                            // Sums the quantities confirmed in this call for the line, after any
                            // split.
                            confirmedAmount += pickModel.TRANSFER_QTY.Value;
                        }
                        #endregion
                    }

                    // For example, with a transfer quantity of 10 and 4 already confirmed,
                    // confirming 6 gives Confirmed, while confirming 3 gives PartConfirmed.
                    detail.TRANSFER_STATUS_SC = detail.TRANSFER_CONFIRM_QTY + confirmedAmount == detail.TRANSFER_QTY ? InvTransferStatus.Confirmed : InvTransferStatus.PartConfirmed;

                    // The update must report exactly one affected row. Any other count throws,
                    // which resets the work and returns an error for this line.
                    if (WorkContextExtensions.Resolve<IOutboundSql>(_unity, orgId).InvTransferPickUpdateInvTransferDetail(detail, confirmedAmount, strReduceSql) != 1)
                    {
                        throw new BusinessException(CRes.R("Inv_000098"));
                    }
                }
                catch (Exception ex)
                {
                    // Reloads the detail and resets the unit of work, then returns at once. Later
                    // lines are not processed, and neither commit below is reached.
                    _repo.Reload(detail);
                    _unitofWork.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = _order.TRANSFER_ID, DATA_LINE_ID = lineId.ToString(), ERROR_MSG = ex.Message });
                    return result;
                }
            }
            //保存底层部分下架的情况下 才会出现新数据需要新增
            if (newPickList.Any())
                _repo.BatchInsert(newPickList.ToArray());

            #region 生成一条明细库存事物

            //新建既要兼容prdouct 又要兼容sql 所以批量执行sql暂时放在这 后续需要映射到表映射中执行
            if (invTransList.Any())
            {
                // Inventory transactions are added to the context here and saved by the first
                // commit below. Notify is called before that commit.
                _unitofWork.DataContext.inv_trans.AddRange(invTransList);

                invSp.Notify(_unity, invTransList.ToArray());
            }
            #endregion

            // Statements are split on ";" and run in batches of 500. For example, 1,200 statements
            // give batches of 500, 500 and 200. With exactly 1,000, the third pass finds an empty
            // slice and stops.
            if (strReduceSql.Length > 0)
            {
                string reduceSql;
                List<string> reduceSqlList = new List<string>();
                var reduceList = strReduceSql.ToString().Trim(';').Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();

                // At 500 or fewer, the whole string is passed through SpecStrMethod once rather
                // than statement by statement.
                if (reduceList.Count > 500)
                {
                    for (int i = 0; true; i++)
                    {
                        var list = reduceList.Skip(i * 500).Take(500).ToList();
                        if (list.Count == 0) break;
                        reduceSql = string.Join(";", list.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                        // On Oracle, each batch is wrapped in ORACLE_TRANS_FORMAT so the batch
                        // runs as one command.
                        if (orgId == ResolveName.ExecuteSql_Oracle)
                        {
                            reduceSql = string.Format(ORACLE_TRANS_FORMAT, reduceSql);
                        }
                        reduceSqlList.Add(reduceSql);
                        if (list.Count < 500) break;
                    }
                }
                else
                {
                    reduceSql = CommonMethod.SpecStrMethod(strReduceSql.ToString());
                    if (orgId == ResolveName.ExecuteSql_Oracle)
                    {
                        reduceSql = string.Format(ORACLE_TRANS_FORMAT, reduceSql);
                    }
                    reduceSqlList.Add(reduceSql);
                }
                // Batches run in order through the same context as the unit of work, before the
                // commit.
                reduceSqlList.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
            }

            // Inventory SQL is batched the same way, 500 statements per batch, but it is not
            // wrapped for Oracle.
            if (_rdsAction.Length > 0)
            {
                var rdsList = new List<string>();
                List<string> excList = _rdsAction.ToString().Trim(';').Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                if (excList.Count > 500)
                {
                    for (int i = 0; true; i++)
                    {
                        var list = excList.Skip(i * 500).Take(500).ToList();
                        if (list.Count == 0)
                            break;
                        string rdsStr = string.Join(";", list.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                        rdsList.Add(rdsStr);
                        if (list.Count < 500)
                            break;
                    }
                }
                else
                {
                    string rdsStr = CommonMethod.SpecStrMethod(_rdsAction.ToString());
                    rdsList.Add(rdsStr);
                }

                //Oracle 执行存储过程要每个分号执行一次
                if (orgId == ResolveName.ExecuteSql_Oracle)
                {
                    // On Oracle, each batch is split again and every statement runs on its own.
                    foreach (var v in rdsList)
                    {
                        foreach (var item in v.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(item);
                        }
                    }
                }
                else
                {
                    rdsList.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                }
            }

            // The first commit saves the line updates, inserted picks and inventory transactions
            // before the order header is changed.
            _unitofWork.Commit(true);

            // 修改单据状态
            UpdateOrderStatus(transferStatus);

            _order.TRANSFER_CONFIRM_BY = loginUser.UserID;
            _order.TRANSFER_CONFIRM_DATE = DateTime.Now;
            // The total is taken from the Details collection after the per-line updates.
            _order.TOTAL_CONFIRM_QTY = Details.Sum(s => s.TRANSFER_CONFIRM_QTY);
            _repo.Update(_order);

            var status = _sysCode.GetDetailName(transferStatus.ToString());
            // Logs the confirmed status name for the order. It is saved together with the header
            // in the second commit.
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = _order.TRANSFER_ID,
                OperationModule = OperationModule.TRANSFER,
                OperationLog = "#" + status + "#"
            });
            _unitofWork.Commit(true);
            // Sent only after the second commit has succeeded.
            SendOMSMessage();

            // The success entry is added after any "N" entries from skipped lines.
            result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = _order.TRANSFER_ID });
            return result;

        }
        #endregion
    }
}
