/*
 * Serves railway-platform picking and shipping, forklift LPN move dispatch and IQC putaway
 * creation. GetRailwayPlatformPickDatas fills a SQL template with optional filters, limits it to
 * the order types in setting SYS-Solnoren-10006, and groups the rows. RailwayPlatformShip
 * validates the request and spreads the shipped quantity over the requested pick lines. It then
 * drives _shippingProcess inside one ReadCommitted transaction: SetOrderData first, then per order
 * line SetDetailData, SetPickDetails and Exceute, and finally UpdateOrderInfo and
 * UpdateOrderStatus. CheckReturnLpnIsShipComplete answers "Y" or "N" from the same setting,
 * LpnMoveTask sends one device task per move, and CreateAndAutoPutaway creates putaway details and
 * then puts each one away.
 */
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.RF;
using SCM.WMS7.DTO.Api.SolnoRen;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Allocate;
using SCM.WMS7.Service.Bll;
using SCM.WMS7.Service.CustomsDeclaration.YGY;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Shipping;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        #region 私有方法
        #endregion
        #region 铁路平台拣货/发货
        /// <summary>
        /// 获取铁路平台拣货数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<RailwayPlatformPickDataDTO> GetRailwayPlatformPickDatas(RailwayPlatformPickDTO search)
        {
            // The filter fragments built below are inserted into this template through
            // string.Format, so they land in its {0} slot.
            string sql = VALVATRASql.SearchRailwayPlatformPickSql;
            // Each filter is appended only when its value is non-empty, so an empty search value
            // leaves that column unrestricted.
            string where = string.Empty;
            if (!string.IsNullOrEmpty(search.LPN_ID))
            {
                where += " AND a.LPN_ID=@LPN_ID";
            }
            if (!string.IsNullOrEmpty(search.SKU_ID))
            {
                where += " AND a.SKU_ID=@SKU_ID";
            }
            if (!string.IsNullOrEmpty(search.SHIPPING_ORDER_ID))
            {
                where += " AND a.SHIPPING_ORDER_ID=@SHIPPING_ORDER_ID";
            }
            //出库类型
            var types = CacheMethod.GetSetting("SYS-Solnoren-10006", null, this.unity);
            List<string> orderTypeList = new List<string>();
            // If the setting is missing or blank, no order-type condition is added, and the empty
            // list is still passed as a parameter.
            if (types != null && !string.IsNullOrEmpty(types.VALUE))
            {
                // Empty entries are dropped, so a value such as "A,,B" yields the two types A and
                // B.
                orderTypeList.AddRange(types.VALUE.Split(',', StringSplitOptions.RemoveEmptyEntries));
                where += " AND b.ORDER_TYPE_SC IN @ORDER_TYPES";
            }
            //查出拣货与出库行数据
            var list = this.repo.SqlQuery<RailwayPlatformPickDataDTO>(string.Format(sql, where), new { search.LPN_ID, search.SKU_ID, search.SHIPPING_ORDER_ID, ORDER_TYPES = orderTypeList });
            if (list.Any())
            {
                //获取SKU组合包细信息
                SysCodeSetting orderTypes = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, this.unity);
                List<string> skuIds = list.Select(s => s.SKU_ID).Distinct().ToList();
                List<inv_lot_loc_lpn_case> invDatas = repo.GetByQuery<inv_lot_loc_lpn_case>(q => q.LPN_ID == search.LPN_ID && q.INV_QTY > 0 && skuIds.Contains(q.SKU_ID), true, true);

                //根据订单、库存、SKU、重量，汇总
                list = list
                .GroupBy(g => new { g.SHIPPING_ORDER_ID, g.LPN_ID, g.OWNER_ID, g.SKU_ID, g.PACK_QTY })
                .Select(g => new RailwayPlatformPickDataDTO()
                {
                    SHIPPING_ORDER_ID = g.Key.SHIPPING_ORDER_ID,
                    LPN_ID = g.Key.LPN_ID,
                    OWNER_ID = g.Key.OWNER_ID,
                    SKU_ID = g.Key.SKU_ID,
                    SHIPPED_QTY = g.Key.PACK_QTY
                }).ToList();
            }
            // When the query finds nothing, the empty list is returned unchanged.
            return list;
        }
        #region 铁路平台发货
        /// <summary>
        /// 铁路平台发货校验
        /// </summary>
        /// <param name="pickData"></param>
        private void CheckRailwayPlatformShip(RailwayPlatformPickDTO pickData)
        {
            // The checks run in a fixed order and the first missing value throws, so the caller
            // sees only one error at a time.
            if (string.IsNullOrEmpty(pickData.LPN_ID))
            {
                throw new BusinessException(C.R("LPN_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(pickData.SKU_ID))
            {
                throw new BusinessException(C.R("SKU_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(pickData.SHIPPING_ORDER_ID))
            {
                throw new BusinessException(C.R("SHIPPING_ORDER_ID") + C.R("IS_NOT_NULL"));
            }
            if (pickData.PICK_IDS == null || !pickData.PICK_IDS.Any())
            {
                throw new BusinessException(C.R("PICK_ID") + C.R("IS_NOT_NULL"));
            }
            // Zero or negative amounts are rejected, so the allocation loop in RailwayPlatformShip
            // always starts with a positive quantity.
            if (pickData.SHIPPED_QTY <= 0)
            {
                throw new BusinessException(C.R("SHIPPED_QTY") + C.R("必须大于0"));
            }
        }
        /// <summary>
        /// 铁路平台发货
        /// 1、修改拣货行（PICK_QTY）
        /// 2、修改库存（退非计划用途库存）
        /// 3、修改拣货单头（已拣货数量）
        /// </summary>
        /// <param name="pickData"></param>
        public void RailwayPlatformShip(RailwayPlatformPickDTO pickData)
        {
            CheckRailwayPlatformShip(pickData);
            //获取拣货数据
            List<shipping_pick_detail> pickInfos = repo.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == pickData.SHIPPING_ORDER_ID && pickData.PICK_IDS.Contains(q.PICK_ID), true, false);
            Dictionary<shipping_pick_detail, decimal> dicPayPick = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var pick in pickInfos)
            {
                // The shipped quantity is spread over the lines in the order they were loaded.
                // With SHIPPED_QTY 10 and PICKED_QTY 4 then 8, the first line takes 4 (6 left) and
                // the second takes 6 (0 left), then the loop stops. A null PICKED_QTY counts as 0,
                // and that line is still recorded with 0.
                decimal payQty = pick.PICKED_QTY.GetValueOrDefault();
                if (pickData.SHIPPED_QTY >= payQty)
                {
                    pickData.SHIPPED_QTY = CommonMethod.GetDecReduce(pickData.SHIPPED_QTY, payQty);
                }
                else
                {
                    payQty = (decimal)pickData.SHIPPED_QTY;
                    pickData.SHIPPED_QTY = 0;
                }
                // Keys are the entity instances, so each loaded pick line is recorded at most
                // once.
                dicPayPick.Add(pick, payQty);
                if (pickData.SHIPPED_QTY == 0)
                {
                    break;
                }
            }
            //按行汇总
            var groupDatas = dicPayPick.GroupBy(g => g.Key.ORDER_LINE_ID);
            //处理
            var tran = this.unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                // The order must be set before the per-line calls below, which operate on it.
                this._shippingProcess.SetOrderData(pickData.SHIPPING_ORDER_ID);
                //修改发运单头与行数量
                decimal orderShippQty = 0;
                foreach (var group in groupDatas)
                {
                    // A null ORDER_LINE_ID is passed as 0.
                    this._shippingProcess.SetDetailData(pickData.SHIPPING_ORDER_ID, group.First().Key.ORDER_LINE_ID.GetValueOrDefault());
                    this._shippingProcess.SetPickDetails(group.ToDictionary(k=>k.Key, v=>v.Value));
                    this._shippingProcess.Exceute();
                    // This is an assignment, not an addition, so after the loop it holds the
                    // PickInfos total left by the last Exceute call.
                    orderShippQty = this._shippingProcess.PickInfos.Sum(s => s.Value);
                }
                this._shippingProcess.UpdateOrderInfo(orderShippQty);
                this._shippingProcess.UpdateOrderStatus();
                // Pending unit-of-work changes are saved before the transaction is committed.
                this.unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed rollback is only logged, so the original exception is still the one
                    // rethrown.
                    tran.Rollback();
                }
                catch (Exception exrollback)
                {
                    LogEx.LogDebug(exrollback.Message);
                }
                throw ex;
            }
            finally
            {
                tran.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// 验证发运单是否可以退库
        /// 判断订单对应的是否是铁路平台领料
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public string CheckReturnLpnIsShipComplete(RailwayPlatformPickDTO search)
        {
            //订单类型
            var types = CacheMethod.GetSetting("SYS-Solnoren-10006", null, this.unity);
            List<string> typeList = new List<string>();
            if (types != null && !string.IsNullOrEmpty(types.VALUE))
            {
                typeList.AddRange(types.VALUE.Split(',', StringSplitOptions.RemoveEmptyEntries));
            }
            // Only pick lines on this LPN that have a positive picked quantity count.
            var pickInfos = repo.GetByQuery<shipping_pick_detail>(q => q.LPN_ID == search.LPN_ID && q.PICKED_QTY > 0, true, true);
            if (pickInfos.Any())
            {
                // If no order types are configured, any LPN that has picks answers "N".
                if (typeList.Any())
                {
                    List<string> orderIds = pickInfos.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // "Y" when none of the orders behind the picks has a configured type;
                    // otherwise execution falls through to "N".
                    if (!repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && typeList.Contains(q.ORDER_TYPE_SC), true, true).Any())
                    {
                        return "Y";
                    }
                }
                return "N";
            }
            //如果发生数不大于0，则不属于铁路平台领料
            return "Y";
        }
        #endregion

        #region 叉车货格搬货
        public void LpnMoveTask(List<ApiLpnMoveTaskDTO> apiLpnMoves)
        {
            // One request object, with operation "LpnMove", is shared by every move in the list.
            var taskRq = new DeviceInteractiveTaskRequestDTO
            {
                Operation = "LpnMove",
                Options = new DeviceInteractiveTaskOptions()
            };
            // A separate unit of work comes from the container and is committed after each task,
            // while the transaction is opened on this.unitofWork's context.
            var tmpUnitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            using (var tran = this.unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (ApiLpnMoveTaskDTO lpnMove in apiLpnMoves)
                    {
                        // A fresh task handler, resolved under the Module.SolnoRenFork name, is
                        // used for each move.
                        var deviceInteractiveTaskBase = unity.Resolve<DeviceInteractiveTaskBase>(Module.SolnoRenFork.ToString());
                        deviceInteractiveTaskBase.RegisterTaskInfo(taskRq.Operation, taskRq.Options);

                        //创建任务
                        var dataRs = new List<ApiLpnMoveTaskDTO> { lpnMove };
                        deviceInteractiveTaskBase.SendTask<ApiLpnMoveTaskDTO, List<ApiLpnMoveTaskDTO>>("LpnMove", lpnMove, dataRs);
                        // The handler is reset and its changes committed before the next move is
                        // sent.
                        deviceInteractiveTaskBase.ResetToForNewTask();
                        tmpUnitOfWork.Commit();                       
                    }
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Pending changes of the per-task unit of work are discarded before the
                        // transaction is rolled back.
                        tmpUnitOfWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception exrollback)
                    {
                        LogEx.LogDebug(exrollback.Message);
                    }
                    // The message carries both the original message and its stack trace.
                    throw new BusinessException("任务下发时出现错误:" + ex.Message + " " + ex.StackTrace);
                }                
            }
        }
        #endregion
        #region IQC
        /// <summary>
        /// 创建并上架
        /// </summary>
        /// <param name="guid"></param>
        public void CreateAndAutoPutaway(string guid)
        {
            // The received history record is loaded by its id, and its putaway details are built
            // from it alone.
            var rcptDetailHis = this.repo.GetByID<receipt_detail_history>(guid);

            var inboundImpl = unity.Resolve<InboundFunction>();
            var inboundService = unity.Resolve<InboundInfoService>();
            using (var tran = this.unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The putaway details are created and committed before any putaway runs.
                    var putawayDetails = inboundImpl.CreatePutawayDetail(new List<receipt_detail_history> { rcptDetailHis }, this.unity, this.unitofWork);
                    this.unitofWork.Commit();
                    tran.Commit();

                    //进行上架
                    foreach (var pwd in putawayDetails)
                    {
                        // One AutoPutaway call is made per created detail, passing its line id as
                        // a string.
                        inboundService.AutoPutaway(pwd.RECEIPT_ID, pwd.LINE_ID.ToString());
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception exrollback)
                    {
                        LogEx.LogDebug(exrollback.Message);
                    }
                    throw new BusinessException("出现错误:" + ex.Message + " " + ex.StackTrace);
                }
                finally
                {
                    // This runs on success and failure alike, sending the event log from a scoped
                    // task with its own resolved container.
                    ScopedTask.Run((taskUnity) =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                }

            }
        }
        #endregion
    }
}
