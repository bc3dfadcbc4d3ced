/*
 * Handles picking by SKU for a shipping order and reports the order's picking progress back to the
 * caller. RenOrderData reads the order, its lines and its pick rows in a child container scope.
 * From them it works out the picked total, the order and line statuses and the next location to
 * pick from. PickBySku runs inside one database transaction. It first applies the drive-in
 * location handling through DriveInLocMethod, then spreads the requested quantity over the open
 * pick rows line by line through PickProcessor, commits, records shipping operations, can build
 * shipping containers, and runs the processor's collected SQL in batches. After the transaction it
 * updates the order's wave status asynchronously when the order has a wave.
 */
using Quantum.Framework;
using Quantum.Framework.Identity;
using Quantum.Framework.WebApp.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataValidation.Validator;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Tool;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UIDataBinder;
using Quantum.FrameWorkCore.WebUI;
using Quantum.IO;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Extensions;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Data;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Middle;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Transform;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {
        #region 拣货相关(新)
        /// <summary>
        /// 获取订单数据
        /// </summary>
        public WebApiResult RenOrderData(ShippingPickDetailQueryDTO pickDto)
        {
            var orderId = pickDto.SHIPPING_ORDER_ID;
            var fromloc = pickDto.LOC;
            // Reads here go through a child container scope with its own repository, which is
            // disposed when the method returns; the later lookups through _repo and _unity use the
            // service's own context instead.
            using (var childScopeUnitity = _wh.GetCreateChildContainer())
            {
                var childUnity = childScopeUnitity.WorkContext as IWmsWorkContext;
                var childRepo = childUnity.Resolve<CrudRepositoryBase>();
                //取出未拣货量
                var pickList = childRepo.GetByQuery<shipping_pick_detail>(d => d.SHIPPING_ORDER_ID == orderId);
                //查询数据
                var param = new SearchParameters();
                // Builds dynamic conditions from the DTO's fields into param.QueryModel, which is
                // then applied in memory to the pick rows already loaded; the picked sum covers
                // only matching rows, while pickList itself stays unfiltered for choosing the next
                // location.
                CommonMethod.GetSqlWhereByModel<ShippingPickDetailQueryDTO, shipping_pick_detail>(param, pickDto);
                var filterPickList = pickList.AsQueryable().Where(param.QueryModel).ToList();
                //总数
                var qty = filterPickList.Sum(s => s.PICKED_QTY).Value;

                //获取订单数据
                var order = childRepo.GetByID<shipping_order>(orderId);
                //行数据
                var details = childRepo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderId);

                //如果传了下架库位，就按照下架库位去匹配库存
                var nextLoc = string.Empty;
                // Candidate rows for the scanned location come from the unfiltered pick list and
                // must still have allocated quantity; a location with nothing left to pick falls
                // through to the other rules.
                var rows = pickList.Where(w => w.LOC == fromloc && w.ALLOCATED_QTY > 0);
                if (!string.IsNullOrEmpty(fromloc) && rows.Any())
                {
                    nextLoc = rows.FirstOrDefault().LOC;
                }
                else
                {
                    // Without a usable scanned location, setting SYS-10051 may hold an ordering
                    // expression; when it has a value, that value sorts this order's pick-list
                    // view rows that still have allocated quantity, and the first row's location
                    // becomes the next one.
                    var setting = CacheMethod.GetSetting("SYS-10051", null, childUnity);
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                    {
                        //将拣货 id集合转为查询库位单据表中能匹配到的数据
                        var param2 = pickList.Select(n => n.PICK_ID).ToArray();

                        var loc = childRepo.GetQueryableByQuery<v_shipping_pick_list>(n => param2.Contains(n.PICK_ID) && n.ALLOCATED_QTY > 0).OrderBy(setting.VALUE).FirstOrDefault();
                        if (loc != null)
                        {
                            nextLoc = loc.LOC;
                        }
                    }
                    else
                    {
                        //按订单明细最小行号和未拣货数量逻辑排序
                        var pick = pickList.OrderBy(o => o.ORDER_LINE_ID).FirstOrDefault(f => f.ALLOCATED_QTY > 0);
                        if (pick != null)
                        {
                            nextLoc = pick.LOC;
                        }
                    }
                }
                //获取出库单状态配置，获取物理外部单号
                var status = CommonMethod.GetSysCodeDictonary("OrderStatus", _unity);
                // The trade partner record supplies the customer used to find the newest shipping
                // container for the target LPN when switch SYS-10167 is on; EXTERNAL_ORDER_ID is
                // then that container's id, or null when none is found or the switch is off.
                var tradeParterModel = _repo.Get<shipping_trade_partner>(p => p.SHIPPING_ORDER_ID == orderId);
                shipping_container container = null;
                if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10167"))
                {
                    container = _repo.GetQueryableByQuery<shipping_container>(p => p.CUSTOMER_ID == tradeParterModel.CUSTOMER_ID && p.LPN_NO == pickDto.TO_LPN_ID).OrderByDescending(d => d.CREATED_DATE).FirstOrDefault();
                }
                // STATUS carries the numeric order status, and CHN_STATUS carries the same code
                // translated through the OrderStatus dictionary when one exists. DETAIL_STATUS
                // lists each distinct line status once in ascending order, and IS_FINISHED is Y
                // once the order has no allocated quantity left.
                var ret = new WebApiResult
                {
                    EXEC_RESULT = "Y",
                    ID = orderId,
                    STATUS = ((int)order.ORDER_STATUS_SC).ToString(),
                    DETAIL_STATUS = details.Select(s => (int)s.ORDER_STATUS_SC).Distinct().OrderBy(o => o).Select(s => ((int)s).ToString()).ToList(),
                    CHN_STATUS = status == null ? ((int)order.ORDER_STATUS_SC).ToString() : (status[((int)order.ORDER_STATUS_SC).ToString()]),
                    QTY = qty.ToString(),
                    NEXT_LOC = nextLoc,
                    IS_FINISHED = order.TOTAL_ALLOCATED_QTY == 0 ? "Y" : "N",
                    EXTERNAL_ORDER_ID = container?.SHIPPING_CONTAINER_ID
                };

                return ret;
            }
        }

        /// <summary>
        /// 出库的侧位法 (drive-in location): on a DriveIn location the picks of the order are moved
        /// onto the pallet actually taken, as VasOrderService does for VAS picks.
        /// </summary>
        private void DriveInLocMethod(ShippingPickDetailQueryDTO pickDto)
        {
            // Nothing happens without a location; otherwise the scanned value is converted to its
            // stored form and written back into pickDto.LOC, so the caller's later pick-row
            // filtering uses the converted value too.
            if (string.IsNullOrEmpty(pickDto.LOC)) return;
            pickDto.LOC = CommonMethod.CoventLoc2DbValue(pickDto.LOC, _unity);
            var loc = _repo.GetByID<location>(pickDto.LOC);
            // Only locations of category DriveIn go on; a location that cannot be found is
            // ignored.
            if (loc == null || loc.LOC_CATEGORY_SC != "DriveIn") return;

            var innerController = _unity.Resolve<SCM.WMS7.Service.VAS.DriveInLocMethod.Class.Shipping>();
            // Inventory is matched by location, owner and SKU; the owner comes from the order,
            // which PickBySku copies into the DTO before calling.
            var invQuery = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
            {
                Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOC", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.LOC),
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("OWNER_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.OWNER_ID),
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("SKU_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.SKU_ID),
                }
            };
            innerController.SetInvQuery(invQuery);
            // The business query reuses the inventory conditions and adds the shipping order, so
            // only this order's pick rows at that location are considered.
            var businessQuery = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
            {
                Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>(invQuery.Items)
                {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("SHIPPING_ORDER_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.SHIPPING_ORDER_ID),
                }
            };
            innerController.SetBusinessQuery(businessQuery);
            // The pallet taken and the requested quantity are passed here; PickBySku calls this
            // before it clears PICKED_QTY, and a null quantity becomes 0.
            innerController.SerPickInfo(pickDto.LPN_ID, pickDto.PICKED_QTY.GetValueOrDefault());
            innerController.SetType<shipping_pick_detail>();
            innerController.Execute();
        }

        /// <summary>
        /// 根据SKU拣货
        /// </summary>
        /// <param name="pickDto">拣货对象</param>
        public void PickBySku(ShippingPickDetailQueryDTO pickDto)
        {
            if (string.IsNullOrEmpty(pickDto.SHIPPING_ORDER_ID))
            {
                throw new BusinessException(C.R("拣货单号不能为空"));
            }

            var pickProcessor = _unity.Resolve<PickProcessor>();
            var order = _repo.GetByID<shipping_order>(pickDto.SHIPPING_ORDER_ID);
            // CheckOrder validates the order before anything is changed, and the order's owner is
            // copied into the DTO so the drive-in step and the pick-row filter both use it.
            CheckOrder(order);
            pickDto.OWNER_ID = order.OWNER_ID;

            // canPickQty holds the quantity still to distribute; it shrinks as pick rows are
            // assigned, and both loops stop once it reaches zero.
            var canPickQty = pickDto.PICKED_QTY;
            // The raw SQL and the unit-of-work commits below run on this data context inside this
            // transaction, which is rolled back when any step throws.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                var sqlStrs = new List<string>();
                try
                {
                    DriveInLocMethod(pickDto);
                    var options = new ShippingOrderOptions { IsNotReloadDetail = false };

                    var totalPickQty = 0m;
                    //拣货行状态不包括拣货关闭的行
                    var lst = _repo.GetByQuery<v_shipping_pick_list>(s => s.SHIPPING_ORDER_ID == pickDto.SHIPPING_ORDER_ID && s.ORDER_STATUS_SC == CommonStatus.New);
                    //清空拣货数量
                    pickDto.PICKED_QTY = 0;
                    //条件过滤拣货行，用于算拣货来源数量
                    var param = new SearchParameters();
                    CommonMethod.GetSqlWhereByModel<ShippingPickDetailQueryDTO, shipping_pick_detail>(param, pickDto);
                    var pickLst = lst.AsQueryable().Where(param.QueryModel).ToList();
                    var sourceQty = pickLst.Sum(s => s.ALLOCATED_QTY);//拣货来源的数量
                    // The request may not exceed the allocated quantity of the matching open rows;
                    // for example, 12 requested against rows allocated 5 and 4 (9 in total) is
                    // rejected.
                    if (canPickQty > sourceQty)
                    {
                        throw new BusinessException(C.R("拣货数量大于可拣货数量"));
                    }

                    // Only order lines that have a matching open pick row are processed, in the
                    // order the repository returns them.
                    var lineIds = pickLst.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                    var details = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == pickDto.SHIPPING_ORDER_ID && lineIds.Contains(q.LINE_ID));
                    var pickList = _repo.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == pickDto.SHIPPING_ORDER_ID);
                    var pickDetail = new List<shipping_pick_detail>();
                    foreach (var detail in details)
                    {
                        // The processor is reset for each line with no wave or stock-up updates
                        // and no per-line order update, because the order totals are updated once
                        // after the loop.
                        pickProcessor.SetProcessData(detail, isUpdateOrder: false, order: order);
                        pickProcessor.UpdateWave = false;
                        pickProcessor.HasStockup = false;

                        pickProcessor.SetOptions(options);
                        //忽略拣货行的单据状态检查
                        pickProcessor.IgnoreStatus();
                        var pickIds = pickLst.Where(w => w.ORDER_LINE_ID == detail.LINE_ID).Select(s => s.PICK_ID).ToList();
                        /*获取可拣货的数据*/
                        var pickObjList = pickList.Where(w => pickIds.Contains(w.PICK_ID)).ToList();
                        // Allocation is greedy: each pick row takes its whole allocated quantity
                        // while more is still wanted, otherwise it takes the remainder. For
                        // example, 10 requested over rows allocated 4 and 8 gives 4, then 6, and
                        // canPickQty reaches 0.
                        var dic = new Dictionary<shipping_pick_detail, decimal>();
                        foreach (var pick in pickObjList)
                        {
                            if (canPickQty > pick.ALLOCATED_QTY)
                            {
                                canPickQty = CommonMethod.GetDecReduce(canPickQty, pick.ALLOCATED_QTY);
                                dic.Add(pick, pick.ALLOCATED_QTY.Value);
                            }
                            else
                            {
                                dic.Add(pick, canPickQty ?? 0);
                                canPickQty = 0;
                            }

                            if (canPickQty == decimal.Zero)
                            {
                                break;
                            }
                        }

                        pickProcessor.SetPickDetails(dic);
                        // The target LPN, case and location are set on the same entity instances
                        // already handed to SetPickDetails, before ManualExceute runs.
                        if (!string.IsNullOrEmpty(pickDto.TO_LPN_ID))
                        {
                            dic.Keys.ToList().ForEach(f => f.TO_LPN_ID = pickDto.TO_LPN_ID);
                        }
                        if (!string.IsNullOrEmpty(pickDto.TO_CASE_ID))
                        {
                            dic.Keys.ToList().ForEach(f => f.TO_CASE_ID = pickDto.TO_CASE_ID);
                        }
                        if (!string.IsNullOrEmpty(pickDto.TO_LOC))
                        {
                            dic.Keys.ToList().ForEach(f => f.TO_LOC = pickDto.TO_LOC);
                        }
                        pickProcessor.ManualExceute(dic.Keys.ToList());
                        // The picked quantities the processor reports are summed across lines for
                        // the single UpdateOrderInfo call below, and the processed rows are kept
                        // for container generation.
                        totalPickQty += pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).Value;
                        pickDetail.AddRange(pickProcessor.PickDetails);
                        if (canPickQty == decimal.Zero)
                        {
                            break;
                        }
                    }
                    // UpdateOrderInfo runs on the processor as it was set up for the last line
                    // handled; any SQL it collected is kept to run after the entity changes are
                    // committed.
                    pickProcessor.UpdateOrderInfo(totalPickQty);
                    if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                    {
                        sqlStrs.Add(pickProcessor.ExecSqlStr);
                    }

                    // The first commit saves the pick changes before UpdateOrderStatus runs, and
                    // the operations it produces are then saved by the second commit.
                    _unitofWork.Commit(true);
                    pickProcessor.UpdateOrderStatus();
                    if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                    {
                        _unitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                    }
                    _unitofWork.Commit(true);
                    //系统开关控制是否自动生成出库容器
                    if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10167") && pickDetail.Any())
                    {
                        // Containers are built from this call's pick rows and the target LPN only
                        // when the switch is on and something was picked.
                        AutoGenerateShippingContainer(pickDetail, pickDto.TO_LPN_ID);
                    }
                    pickProcessor.SendMessageToOMS();
                    if (sqlStrs.Any())
                    {
                        var dataBaseType = _wh.WH_DATABASE_TYPE.ToUpper();
                        var batchSql = new List<string>();
                        var updateData = new List<string>();
                        // The collected SQL strings are split into single statements at ';' and
                        // regrouped into batches of at most 200. For example, 450 statements give
                        // batches of 200, 200 and 50; exactly 400 give two batches, and the loop
                        // ends on the empty third slice.
                        sqlStrs.ForEach(f => updateData.AddRange(f.Split(";", StringSplitOptions.RemoveEmptyEntries)));

                        if (updateData.Count > 200)
                        {
                            var i = 0;
                            while (true)
                            {
                                var strList = updateData.Skip(i * 200).Take(200).ToList();
                                if (strList.Count == 0)
                                {
                                    break;
                                }

                                var str = string.Join(";", strList.ToArray());
                                batchSql.Add(str);
                                if (strList.Count < 200)
                                {
                                    break;
                                }

                                i++;
                            }
                        }
                        else
                        {
                            batchSql.Add(string.Join(";", updateData.ToArray()));
                        }

                        // Oracle batches are split again and each statement is executed on its
                        // own; other database types run each batch as one command.
                        if (dataBaseType == ResolveName.ExecuteSql_Oracle)
                        {
                            foreach (var sex in batchSql)
                            {
                                foreach (var s in sex.Split(";", StringSplitOptions.RemoveEmptyEntries))
                                {
                                    _unitofWork.DataContext.Database.ExecuteSqlRaw(s);
                                }
                            }
                        }
                        else
                        {
                            batchSql.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                        }
                    }
                    // A final commit saves any remaining tracked changes before the transaction
                    // commits.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    //回滚事务
                    try
                    {
                        // A failing rollback is only logged, so the exception that is rethrown is
                        // the original one.
                        trans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }

            // The wave status update runs after the transaction, and only for orders that belong
            // to a wave.
            if (!string.IsNullOrEmpty(order.WAVE_ID))
            {
                _outboundCommonMethod.AsyncUpdateWaveStatus(order.WAVE_ID, _wh);
            }
        }

        #endregion
    }
}
