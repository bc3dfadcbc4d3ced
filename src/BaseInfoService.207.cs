/*
 * Moves stock by pallet (LPN). It loads the available stock on the requested pallets, rejects
 * stock that still waits for putaway, and subtracts quantities already allocated. Then, in one
 * ReadCommitted transaction, it opens one confirmed move order per owner found on those pallets
 * and splits each request line over that owner's stock rows. A dictionary of remaining quantity
 * per request line is shared by all owner groups, and any remainder left after the last group
 * rolls back every order. After commit, a system setting decides whether out-lock tasks are
 * created for the moved pick details, and each resolved user is sent one notice per SKU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Data;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Domain.Repository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Messaging;
using SCM.WMS7.Service.Common.MiddleWare;
using SCM.WMS7.Service.Common.MQ.MQModel.Base;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.RedisCache;
using SCM.WMS7.Service.WebApi;
using SCM.WMS7.Service.WebApi.ServicePointModel;
using SCM.WMS7.Service.WebApi.ServicePointStore;
using SCM.WMS7.Service.WCS;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service.AsnImport;
using SCM.WMS7.Service.Sync;
using SCM.WMS7.DTO.SerialControl;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SysModule = SCM.WMS7.DTO.Enum.SysModule;

// ReSharper disable CheckNamespace
namespace SCM.WMS7.Service
{
    /// <summary>
    /// IInternalBaseInfoService 实现类
    /// </summary>
    public partial class BaseInfoService
    {
        #region MoveByLpnList
        public void MoveByLpnList(List<InvMoveDetailEditDTO> datas, List<string> userIDs = null)
        {
            var userinfoList = new List<DTOQueryUserInfo>();

            // JudgeUserIDS fills userinfoList through ref; when it returns false, the call fails
            // before any stock is read and the message carries the requested IDs.
            if (!JudgeUserIDS(userIDs, ref userinfoList))
            {
                throw new BusinessException($"{"WebApiService_000276:".R()}{userIDs.JsonSerializer()}");
            }

            // The move service keeps the current order as state: each SetData call below opens a
            // new order, and later calls read its MOVE_ID and owners from service.Order.
            var service = unity.Resolve<InvMoveService>();
            // 当前登录信息
            WHConfigQueryDTO curryDto = unity.Resolve<WHConfigQueryDTO>();

            // 获取关联LPN所属货主的sku
            var _repository = unity.Resolve<CrudRepositoryBase>();

            var lpnids = datas.Select(s => s.LPN_ID).Distinct().ToList();

            // 获取商品库存
            var invs = _repository.GetByQuery<vinventory>(d => lpnids.Contains(d.LPN_ID) && d.AVAILABLE_QTY > 0, true, true);

            // Without any stock on the requested pallets, no order is opened and nothing is
            // changed.
            if (!invs.Any())
            {
                throw new BusinessException("InvInfoService_000408".R());

            }

            // 作业前是否允许分配数据校验
            CheckCanMoveBeforePutaway(invs);

            // The allocation adjustment is called with the owner of the first stock row only, and
            // changes AVAILABLE_QTY on the rows in place.
            var ownerId = invs[0].OWNER_ID;
            // 处理库存货主 扣除已被分配出去的数量
            unity.Resolve<InvFunction>().ProcessStockupVinventory(invs, ownerId,
                ProcessStockupFunctionEnum.AllocateUpdateAvailableQtyNoTask.ToString(), unity, "AVAILABLE_QTY");

            // 大于0的库存数据
            invs = invs.Where(n => n.AVAILABLE_QTY > 0).ToList();

            // 对库存按货主分组
            var ownerGroup = invs.GroupBy(g => g.OWNER_ID);
            var ownerids = ownerGroup.Select(s => s.Key).ToList();

            // Owners are loaded only to copy each owner's SERIAL_CONTROL flag into its move order.
            IList<owner> owners = _repository.GetByQuery<owner>(q => ownerids.Contains(q.OWNER_ID), true, false);

            // Quantity still to be moved for each request line, shared across owner groups.
            var remainQty = datas.Distinct().ToDictionary(d => d, d => d.MOVE_QTY);

            // 事物创建
            IDbContextTransaction transaction = this._unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

            try
            {
                foreach (var item in ownerGroup)
                {         
                    // A group whose pallets earlier groups already moved in full opens no order.
                    if (!datas.Any(d => item.Any(i => i.LPN_ID == d.LPN_ID) && remainQty[d] > 0)) continue;

                    // Passing true with a new header opens a fresh order for this owner, so the
                    // detail lines added below belong to it.
                    service.SetData(new InvMoveEditDTO
                    {
                        WH_ID = curryDto.WH_ID,
                        OWNER_ID = item.Key,
                        MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                        MOVE_MODE_SC = "RFMove",
                        MOVE_TYPE_SC = "Normal",
                        MOVE_REASON_SC = "Optimize",
                        MOVE_DATE = DateTime.Now,
                        SERIAL_CONTROL = owners.FirstOrDefault(p => p.OWNER_ID == item.Key)?.SERIAL_CONTROL,
                        SKU_OWNER_ID = item.First().SKU_OWNER_ID //要修改关联真实货主的SKU
                    }, true);

                    var itemInvs = item.ToList();

                    var invLpnIds = itemInvs.Select(s => s.LPN_ID).Distinct().ToList();

                    // A request line is only handled in the group whose stock holds its pallet. A
                    // pallet that holds stock for two owners is handled in both groups, each taking
                    // only what is still left of the request.
                    var ditems = datas.Where(d => invLpnIds.Contains(d.LPN_ID) && remainQty[d] > 0).ToList();

                    var addDetailList = new List<InvMoveDetailEditDTO>();

                    foreach (var ditem in ditems)
                    {
                        // AVAILABLE_QTY is lowered in place as rows are used, so a second request
                        // line for the same pallet only sees what earlier lines left.
                        var thisinvs = itemInvs.Where(w => w.LPN_ID == ditem.LPN_ID && w.AVAILABLE_QTY > 0)
                                                                    .ToList();
                        // This can happen when earlier request lines on the same pallet have
                        // already used every row of this group.
                        if (!thisinvs.Any())
                        {
                            throw new BusinessException($"{"LPN_ID".R()}:{ditem.LPN_ID},{"未查询到可用的库存".R()}");
                        }

                        // 使用明细数据的作业单号
                        ditem.MOVE_ID = service.Order.MOVE_ID;
                        // Every detail takes the owner and SKU owner of the current order rather
                        // than what the request line carried.
                        ditem.OWNER_ID = service.Order.OWNER_ID;
                        ditem.SKU_OWNER_ID = service.Order.SKU_OWNER_ID;

                        var curqty = remainQty[ditem];

                        foreach (var t in thisinvs)
                        {
                            // The request line is extended with this stock row before it is
                            // copied, so each new detail starts from the row's data while MOVE_QTY
                            // and empty targets are set per copy.
                            ditem.Extend(t);

                            var newditem = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, InvMoveDetailEditDTO>(ditem);

                            // Example: a request of 10 over rows holding 6 and 8 gives a detail of
                            // 6 (the row drops to 0, 4 remain) and then a detail of 4 (the row
                            // keeps 4, nothing remains), after which the loop stops.
                            if (curqty > t.AVAILABLE_QTY)
                            {
                                newditem.MOVE_QTY = t.AVAILABLE_QTY;
                                curqty = CommonMethod.GetDecReduce(curqty, t.AVAILABLE_QTY);
                                t.AVAILABLE_QTY = 0;
                            }
                            else
                            {
                                newditem.MOVE_QTY = curqty;
                                t.AVAILABLE_QTY = CommonMethod.GetDecReduce(t.AVAILABLE_QTY, curqty);
                                curqty = 0;
                            }

                            // An empty target location, pallet or case means the goods stay where
                            // the stock row is.
                            if (string.IsNullOrEmpty(newditem.TO_LOC))
                            {
                                newditem.TO_LOC = t.LOC;
                            }
                            if (string.IsNullOrEmpty(newditem.TO_LPN_ID))
                            {
                                newditem.TO_LPN_ID = t.LPN_ID;
                            }
                            if (string.IsNullOrEmpty(newditem.TO_CASE_ID))
                            {
                                newditem.TO_CASE_ID = t.CASE_ID;
                            }

                            addDetailList.Add(newditem);
                            // Stop once the request is covered. If every row runs out first, the
                            // remainder is left for other owner groups and checked after them.
                            if (curqty == 0)
                            {
                                break;
                            }
                        }

                        // Whatever this owner's rows could not cover is written back, so a later
                        // group, or the final check, sees it.
                        remainQty[ditem] = curqty;

                    }

                    // A single failed line aborts everything: its error is thrown and the catch
                    // rolls back all orders opened so far.
                    var resultList = service.AddDetails(addDetailList);

                    if (resultList.Any(a => a.IS_OK == "N"))
                    {
                        throw new BusinessException(resultList.First(f => f.IS_OK == "N")
                            .ERROR_MSG);
                    }


                    // 保存互移明细的序列号
                    service.SaveInvMoveSerialDetal(addDetailList, unity, _unitofWork);  
                    
                    service.AddComplatedDetails(false);

                    // Notices are sent only when user IDs were resolved; moves without users end
                    // each group here.
                    if (userinfoList.Count <= 0) continue;

                    // Notice failures are only logged and never undo the move.
                    try
                    {
                        // One notice per SKU: it sums the moved quantity and takes the locations
                        // and target pallet of the first detail for that SKU.
                        addDetailList.GroupBy(g => g.SKU_ID).ForEach(m =>
                        {
                            var skuid = m.Key;

                            var transModel = new WMS7NoticeModel
                            {
                                orderNo = service.Order.MOVE_ID,
                                noticePath = TaskModeType.Move,
                                fromLoc = m.First().FROM_LOC,
                                skuId = skuid,
                                toLoc = m.First().TO_LOC,
                                containerId = m.First().TO_LPN_ID,
                                transQty = m.Sum(d => d.MOVE_QTY)
                            };

                            TransWmsNoticModel(transModel, userinfoList, unity, true);
                        });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogInfo($"{"WebApiService_000143:".R()}{ex.Message}");
                    }

                }

                // Example: a request of 10 on a pallet holding 7 leaves 3 after every group, so
                // the whole transaction is rolled back with that pallet named.
                if (remainQty.Any(r => r.Value > 0))
                {
                    var lackItem = remainQty.First(r => r.Value > 0).Key;
                    throw new BusinessException($"{"LPN_ID".R()}:{lackItem.LPN_ID},{"未查询到可用的库存".R()}");
                }

                // Out-lock tasks are created only after the moves are committed, and only when the
                // optimize-list setting enables the automatic change.
                transaction.Commit();

                // 根据是否是自动更换物料配置提示
                if (!CommonMethod.IsChangeSkuPropertyBySysSetting(SysModule.Module.OptimizeList, unity))
                    return;

                var toLpnIds = datas.Select(d => d.TO_LPN_ID).ToList();

                var locIDs = datas.Select(d => d.TO_LOC);

                // The pick details are matched on the target pallet and location values as given
                // in the request lines.
                var moves = _repository.GetByQuery<inv_move_pick_detail>(q => toLpnIds.Contains(q.TO_LPN_ID) && locIDs.Contains(q.TO_LOC),
                true, false);

                var invInfoService = unity.Resolve<InvInfoService>();

                moves.ForEach(m =>
                {
                    invInfoService.AddOutLockTask(m);
                });
            }
            catch (Exception ex)
            {
                // The unit of work is reset before rollback so no pending changes survive. A
                // failure while rolling back is only logged, so the original exception is the one
                // rethrown.
                try
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }

                throw ex;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// 拣货补货作业提示 生成
        /// </summary>
        public IDataProcessor<inv_move_pick_detail> InvMovePickAdditionalProcessor { get; set; }

        /// <summary>
        /// 配置参数
        /// </summary>
        public InvMoveOptions Options { get; set; }

        /// <summary>
        /// Checks, before stock is moved, that none of it still waits for putaway: a row whose receipt
        /// (RECEIPT_ID) has an open putaway line (New or Processing) on the same LPN and lot cannot move.
        /// </summary>
        private void CheckCanMoveBeforePutaway(List<vinventory> invs)
        {
            // Rows without RECEIPT_ID cannot be checked against putaway lines and are ignored.
            var receiptIds = invs.Where(i => !string.IsNullOrEmpty(i.RECEIPT_ID)).Select(i => i.RECEIPT_ID).Distinct().ToList();
            // With no receipts, the putaway table is not queried.
            if (receiptIds.Count == 0)
            {
                return;
            }
            var openPutaways = unity.Resolve<CrudRepositoryBase>().GetByQuery<putaway_detail>(p => receiptIds.Contains(p.RECEIPT_ID)
                && (p.PT_STATUS_SC == PutawayStatus.New || p.PT_STATUS_SC == PutawayStatus.Processing));
            // A match needs the same receipt, LPN and lot, so other pallets from the same receipt
            // may still move. Only the first waiting row is reported.
            var waiting = invs.FirstOrDefault(i => openPutaways.Any(p => p.RECEIPT_ID == i.RECEIPT_ID && p.LPN_ID == i.LPN_ID && p.LOT == i.LOT));
            if (waiting != null)
            {
                throw new BusinessException(C.R("RECEIPT_ID") + ":" + waiting.RECEIPT_ID + "," + C.R("LPN_ID") + ":" + waiting.LPN_ID + "," + C.R("PT_STATUS_SC"));
            }
        }

        /// <summary>Fills RECEIPT_ID of the given stock rows from their lot (lot_attribute.RECEIPT_ID) and returns them.</summary>
        private List<vinventory> AddVinventoryReceiptId(List<vinventory> invs)
        {
            var lots = invs.Select(i => i.LOT).Distinct().ToList();
            // When a lot has several attribute rows, the RECEIPT_ID of the first one is used.
            var lotReceipts = unity.Resolve<CrudRepositoryBase>().GetByQuery<lot_attribute>(l => lots.Contains(l.LOT))
                .GroupBy(l => l.LOT).ToDictionary(g => g.Key, g => g.First().RECEIPT_ID);
            // Rows whose lot has no attribute row get a null RECEIPT_ID, which the putaway check
            // then skips.
            invs.ForEach(i => i.RECEIPT_ID = lotReceipts.TryGetValue(i.LOT, out var receiptId) ? receiptId : null);
            return invs;
        }

        /// <summary>
        /// Sends the stock notice to each of the given users: an event of the notice's path (task
        /// mode) carrying the notice, for the order it names, addressed (group) to the user.
        /// </summary>
        private void TransWmsNoticModel(WMS7NoticeModel notice, List<DTOQueryUserInfo> users, IWmsWorkContext unity, bool isSync)
        {
            // The login user and session are read once and shared by every event log written
            // below.
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var ssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            var wh = unity.Resolve<WHConfigQueryDTO>();
            foreach (var user in users)
            {
                // Each user gets a separate event log entry, with the serialized notice as its
                // content and the user as recipient.
                SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", notice.noticePath.ToString(), notice.JsonSerializer(), loginUser, ssid,
                    loginUser.TTID, loginUser.UserID, user.UserID, notice.orderNo, wh, isSync);
            }
        }
    }


}
