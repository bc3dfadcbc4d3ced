/*
 * Merges and filters available stock, builds and confirms stock moves, checks serials and receipt
 * steps, and updates shipping containers and location pallet counts. The move entry point,
 * CreatInvMoveAndConfirm, locks the source location and SKU and queries available rows. In the
 * non-serial case it deducts outstanding stockup through FilterStockQTY, then validates with
 * CheckInvQty, splits the quantity with GenInvMoveDetails and passes the result to InvInfoService.
 * Every write method first takes a named lock from QuantumLockManagerProxy.
 * CancelShippingContainer, ModifyContainerSize and WavePackingContainer run their changes inside
 * TranCommit, which commits or rolls back a transaction on the unit of work's DataContext;
 * CalculateLocLpnQty ends with this.Commit instead.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.DBContext;
using LayUISearch = Quantum.FrameWorkCore.CommonModels.SearchParameters;
using SearchParameters = Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters;
using System.Linq.Expressions;
using Quantum.Framework.Unity;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core.Extension;
using SCM.WMS7.Common;
using SCM.WMS7.Common.Utils;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.ServiceShippingContainer;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using 
    SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.DTO.Api;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using SCM.WMS7.Service.LocationManage;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.EFEx;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// 备货库存查询优化(只获取SKU进行合并,查询易耗品优化,查询全部可用批次后进行数量扣减减少数据库查询头)
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="skuStockupInv"></param>
        /// <returns></returns>
        public List<vinv_lot_loc_lpn_case> GetInvs(List<vinv_lot_loc_lpn_case> invs, ISkuStockupInv skuStockupInv)
        {
            // mergeInvs keeps the result in first-seen order, while mergeInvDic indexes the same
            // objects by SKU_ID and then by the key built from UniqueKeyFields, so later rows add
            // into an entry already in the list. A null SKU_ID makes the dictionary throw.
            List<vinv_lot_loc_lpn_case> mergeInvs = new List<vinv_lot_loc_lpn_case>();
            Dictionary<string, Dictionary<string, vinv_lot_loc_lpn_case>> mergeInvDic = new Dictionary<string, Dictionary<string, vinv_lot_loc_lpn_case>>();
            // One empty DTO is reused as the Extend source for every new merged row.
            StockupRuleDetailFieldDTO stockupRule = new StockupRuleDetailFieldDTO();
            foreach (var inv in invs)
            {
                // Rows of one SKU with equal values in the UniqueKeyFields collapse into a single
                // merged row.
                string invKey = CommonMethod.GenerateUniqueKey(inv, skuStockupInv.UniqueKeyFields);
                if (!mergeInvDic.ContainsKey(inv.SKU_ID))
                {
                    mergeInvDic.Add(inv.SKU_ID, new Dictionary<string, vinv_lot_loc_lpn_case>());
                }
                vinv_lot_loc_lpn_case mergeInv = null;
                // The stockup deduction is not repeated for later rows of a group; it was taken
                // once when the group was created, so these rows only add. Example: rows with 5
                // and 3 available and a stocked-up quantity of 6 give 5 - 6 = -1, then -1 + 3 = 2.
                if (mergeInvDic[inv.SKU_ID].ContainsKey(invKey))
                {
                    mergeInv = mergeInvDic[inv.SKU_ID][invKey];
                    mergeInv.INV_QTY += inv.INV_QTY;
                    // A null AVAILABLE_QTY on either row counts as 0.
                    mergeInv.AVAILABLE_QTY = (inv.AVAILABLE_QTY ?? 0) + (mergeInv.AVAILABLE_QTY ?? 0);
                }
                else
                {
                    //虚拟表映射赋值会导致类型转换,需要按照虚拟表转虚拟表赋值
                    mergeInv = inv.Map<vinv_lot_loc_lpn_case, vinv_lot_loc_lpn_case>();
                    // The key fields are copied back from the source row afterwards, so whatever
                    // this step sets, the key fields end up with the source row's values.
                    mergeInv.Extend(stockupRule, isNullSet: true);
                    // The merged row carries no single lot or location unless LOT or LOC are among
                    // the key fields copied back on the next step.
                    mergeInv.LOT = null;
                    mergeInv.LOC = null;
                    mergeInv.Extend(inv, includeFields: skuStockupInv.UniqueKeyFields);//赋值唯一键字段信息
                    mergeInvs.Add(mergeInv);
                    mergeInvDic[inv.SKU_ID].Add(invKey, mergeInv);
                    // Runs only for the first row of each group, so each group's stocked-up
                    // quantity is subtracted exactly once.
                    SubtractStockupedQty(inv.SKU_ID, invKey, mergeInv, skuStockupInv);
                }
            }
            // Groups whose net available quantity is zero, negative or null are dropped, since a
            // null compares false.
            return mergeInvs.Where(n => n.AVAILABLE_QTY > 0).ToList();
        }
        private void SubtractStockupedQty(string skuId, string invKey, vinv_lot_loc_lpn_case mergeInv, ISkuStockupInv skuStockupInv)
        {
            // A null AVAILABLE_QTY counts as 0 here, so the result can go negative; GetInvs
            // filters such rows out afterwards.
            mergeInv.AVAILABLE_QTY = mergeInv.AVAILABLE_QTY.GetValueOrDefault() - skuStockupInv.GetStockupQty(skuId, invKey);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="list"></param>
        /// <param name="locIds">根据库位过滤，传入null则不进行行过滤条件</param>
        /// <returns></returns>
        private List<vinv_lot_loc_lpn_case> FilterStockQTY(List<vinv_lot_loc_lpn_case> list, List<string> locIds = null)
        {
            // Owner and SKU sets limit which stockup rows can affect the list. The list objects
            // are changed in place below, so the caller's rows lose the deducted quantity as well.
            var ownerIds = list.Select(p => p.OWNER_ID).Distinct().ToList();
            var skuIds = list.Select(p => p.SKU_ID).Distinct().ToList();
            // Only lines still waiting for or partly through stockup count as outstanding demand.
            var stockupStatus = new int[] { (int)ShippingBillDetailStockupStatus.PartStockup, (int)ShippingBillDetailStockupStatus.WaitStockup };
            SearchParameters sp = new SearchParameters();
            sp.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(v_shipping_stockup_detail.OWNER_ID),
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn,
                Value = ownerIds,
            });
            sp.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(v_shipping_stockup_detail.SKU_ID),
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn,
                Value = skuIds,
            });
            sp.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(v_shipping_stockup_detail.STOCKUP_STATUS_SC),
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn,
                Value = stockupStatus,
            });
            // When locIds is null, stockup rows from every location are deducted from this list.
            if (locIds != null)
            {
                sp.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(v_shipping_stockup_detail.LOC),
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn,
                    Value = locIds,
                });
            }
            var osiList = unitofWork.DataContext.v_shipping_stockup_detail.AsNoTracking().Where(sp.QueryModel, "").ToList();
            // Rows with a null or zero STOCKUP_QTY are dropped before any deduction.
            osiList = osiList.Where(x => (x.STOCKUP_QTY ?? 0) > 0).ToList();
            if (osiList != null && osiList.Count > 0)
            {
                var shippingOrders = osiList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                var shippingLines = osiList.Select(x => x.ORDER_LINE_ID).Distinct().ToList();
                SearchParameters spDetail = new SearchParameters();
                spDetail.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(v_shipping_stockup_detail.SHIPPING_ORDER_ID),
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn,
                    Value = shippingOrders,
                });
                spDetail.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(v_shipping_stockup_detail.ORDER_LINE_ID),
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn,
                    Value = shippingLines,
                });

                // Order ids and line ids are filtered as two separate IN lists, so this query can
                // return order and line pairs that are not in osiList. The per-line Where below
                // matches both ids exactly.
                var pickQtyList = unitofWork.DataContext.shipping_pick_detail.AsNoTracking().Where(spDetail.QueryModel, "").ToList();
                if (pickQtyList.Count > 0)
                {
                    foreach (var item in osiList)
                    {
                        //根据拣货数量扣减
                        var pickListByLine = pickQtyList.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.ORDER_LINE_ID == item.ORDER_LINE_ID);
                        if (pickListByLine != null && pickListByLine.ToList().Count > 0)
                        {
                            // The picked quantity of that order line is taken off its STOCKUP_QTY
                            // through GetDecReduce, leaving what is reserved but not yet picked.
                            item.STOCKUP_QTY = CommonMethod.GetDecReduce(item.STOCKUP_QTY, pickListByLine.Sum(x => x.PICKED_QTY));
                        }
                    }
                }


                // Each remaining stockup quantity is consumed greedily from the inventory rows
                // with the same owner and SKU, in list order, moving on when a row is emptied.
                // Example: 7 outstanding against rows of 5 and 4 leaves 0 and 2.
                foreach (var item in osiList)
                {
                    var itemQty = item.STOCKUP_QTY;
                    var invlist = list.Where(x =>
                    x.OWNER_ID == item.OWNER_ID &&
                    x.SKU_ID == item.SKU_ID).ToList();
                    foreach (var inv in invlist)
                    {
                        if (inv.AVAILABLE_QTY >= itemQty)
                        {
                            inv.AVAILABLE_QTY -= itemQty;
                            itemQty = 0;
                        }
                        else
                        {
                            itemQty = itemQty - inv.AVAILABLE_QTY;
                            inv.AVAILABLE_QTY = 0;
                        }
                        // Stops once the demand is covered; demand beyond the total of the
                        // matching rows is simply left over.
                        if (itemQty <= 0) break;
                    }
                }

            }

            // Rows emptied by the deduction are removed and the rest are sorted by LOT_ATTR06,
            // which is the order GenInvMoveDetails consumes them in.
            return list.Where(p => p.AVAILABLE_QTY > 0).OrderBy(x => x.LOT_ATTR06).ToList();
        }

        /// <summary>
        /// 序列号校验
        /// </summary>
        /// <param name="invSerialNo"></param>
        /// <param name="invSerial"></param>
        public void CheckInvSerial(string invSerialNo, inv_serial invSerial)
        {
            // A serial passes only if it exists and its status is New; either failure throws a
            // plain Exception with the serial number.
            if (invSerial == null)
                throw new Exception($"序列号【{invSerialNo}】不在序列号库存表中,请检查");
            if (invSerial.SERIAL_STATUS != (int)InvSerialStatus.New)
                throw new Exception($"序列号【{invSerialNo}】状态不是正常状态,请检查");
        }


        /// <summary>
        /// 生成库存移动明细
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        public List<InvMoveDetailEditDTO> GenInvMoveDetails(List<vinv_lot_loc_lpn_case> inventorys, string toloc, decimal moveQty, string sericalNo = "", bool isSerial = false)
        {
            var invMoveDetails = new List<InvMoveDetailEditDTO>();
            // Inventories are consumed in the order given, each supplying as much as it can until
            // moveQty is covered. Example: 10 to move over rows of 6 and 8 gives details of 6 and
            // 4, and the loop stops before any third row.
            foreach (var inv in inventorys)
            {
                decimal shippedQty = 0;
                InvMoveDetailEditDTO invMoveDetail;

                //分配量 = 可用转 > 待转
                if (inv.AVAILABLE_QTY >= moveQty)
                {
                    shippedQty = moveQty;
                    moveQty = 0;
                }
                else// < 
                {
                    // A null AVAILABLE_QTY fails the comparison above and makes .Value throw here.
                    // The caller only passes rows queried with AVAILABLE_QTY > 0.
                    shippedQty = inv.AVAILABLE_QTY.Value;
                    moveQty = moveQty - inv.AVAILABLE_QTY.Value;
                }
                invMoveDetail = new InvMoveDetailEditDTO();
                // Extend copies the source row's fields onto the detail. TO_LPN_ID and TO_CASE_ID
                // then keep the same pallet and case, so only the location changes.
                invMoveDetail.Extend(inv);
                invMoveDetail.TO_LPN_ID = inv.LPN_ID;
                invMoveDetail.TO_CASE_ID = inv.CASE_ID;
                invMoveDetail.TO_LOC = toloc;
                invMoveDetail.MOVE_QTY = shippedQty;

                //循环赋值序列明细
                if (isSerial)
                {
                    invMoveDetail.IS_SERIAL = BoolEnum.Y.ToString();
                    // Every move line built in a serial move carries the same serial number, with
                    // the source and target lot, LPN and case taken from that line's inventory
                    // row.
                    invMoveDetail.SERIAL_DETAILS = new List<InvMoveSerialDetailEditDTO>()
                    {
                        new InvMoveSerialDetailEditDTO()
                        {
                                        SERIAL_NO = sericalNo,
                                        LOC = inv.LOC,
                                        TO_LOC = toloc,
                                        LOT = inv.LOT,
                                        LPN_ID = inv.LPN_ID,
                                        TO_LPN_ID = inv.LPN_ID,
                                        CASE_ID = inv.CASE_ID,
                                        TO_CASE_ID = inv.CASE_ID,
                                        SKU_ID = inv.SKU_ID,
                                        SKU_NAME = inv.SKU_ID,
                                        OWNER_ID = inv.OWNER_ID
                        }
                    };
                }


                invMoveDetails.Add(invMoveDetail);

                // If the rows run out first, the list comes back short of moveQty;
                // CreatInvMoveAndConfirm calls CheckInvQty beforehand to rule this out.
                if (moveQty <= 0)
                    break;
            }

            return invMoveDetails;
        }

       

        /// <summary>
        /// 库存校验
        /// </summary>
        /// <param name="invs"></param>
        public void CheckInvQty(List<vinv_lot_loc_lpn_case> invs, decimal qty)
        {
            // An empty list and a total below qty both throw. Sum skips null AVAILABLE_QTY values.
            if (!invs.Any())
                throw new Exception("未获取到可用库存,请检查");
            if (invs.Sum(x => x.AVAILABLE_QTY) < qty)
                throw new Exception("库存可转移量小于待转移量,请检查");

        }

        private void CheckWavePickDetails(List<shipping_pick_detail> pickdetails,string WaveId, decimal qty)
        {
            if (pickdetails == null || !pickdetails.Any())
                throw new Exception($"{WaveId}未查找到符合条件的拣货明细");
            // The quantity still open for packing is PICKED_QTY + SHIPPED_QTY - SOWING_QTY summed
            // over the SKU's pick lines. Asking to pack more throws, naming the first line's SKU.
            if (pickdetails.Sum(x => x.PICKED_QTY+x.SHIPPED_QTY-x.SOWING_QTY) < qty)
                throw new Exception($"波次单{WaveId}物料{pickdetails.FirstOrDefault().SKU_ID}待装箱量大于未装箱量");

        }


        /// <summary>
        /// 取消托运箱
        /// </summary>
        /// <param name="ShippingContainerId"></param>
        public void CancelShippingContainer(string ShippingContainerId, string isCancel, string isDelete, List<decimal> lineIds)
        {
            // The lock name and container id form the lock key. With no lineIds the container is
            // locked once; otherwise Init re-keys the manager to the container plus each line id
            // and locks each one.
            using (var QManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreatShippingContainer", ShippingContainerId))
            {
                QManager.SetWhId(CommonMethod.GetWhGid(unity));
                if (lineIds == null || !lineIds.Any())
                {
                    QManager.Lock();
                }
                else
                {
                    foreach (var item in lineIds)
                    {
                        QManager.Init(ShippingContainerId, item);
                        QManager.Lock();
                    }
                }
                //加锁
                TranCommit(() =>
                {
                    // Only the value "1" triggers cancel or delete. isCancel "1" cancels the
                    // unshipped container. isDelete "1" deletes the detail lines and skips
                    // FlagModify. Any non-empty isCancel without isDelete "1" also calls
                    // FlagModify, so isCancel "1" alone both cancels and flags.
                    if (!string.IsNullOrEmpty(isCancel) && isCancel.Equals("1"))
                    {
                        ServiceShippingContainerUtil shippingContainerService = new ServiceShippingContainerUtil(unity);
                        shippingContainerService.CancelNotShippedShippingContainer(ShippingContainerId);
                    }
                    if (!string.IsNullOrEmpty(isDelete) && isDelete.Equals("1"))
                    {
                        ServiceShippingContainerDetailUtil shippingContainerDetailService = new ServiceShippingContainerDetailUtil(unity);
                        // lineIds is passed on as given, including null or empty.
                        shippingContainerDetailService.DeleteShippingContainerDetail(ShippingContainerId, lineIds);
                    }
                    else if (!string.IsNullOrEmpty(isCancel))
                    {
                        new ServiceShippingContainerUtil(unity).FlagModify(ShippingContainerId);
                    }
                });
            }
        }

        /// <summary>
        /// 修改托运箱尺寸
        /// </summary>
        /// <param name="ShippingContainerId"></param>
        public void ModifyContainerSize(string shippingContainerId, decimal length, decimal width,
            decimal heigth, decimal totalNetWgt, decimal totalGrossWgt, string containerFlag)
        {

            // One lock per container id; the load, copy and update then run in a single
            // transaction.
            using (var QManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ModifyContainerSize", shippingContainerId))
            {
                QManager.SetWhId(CommonMethod.GetWhGid(unity));
                QManager.Lock();
                //加锁
                TranCommit(() =>
                {
                    var shippingContainer = repo.GetByKey<shipping_container>(shippingContainerId);
                    // The update is applied to a mapped copy of the loaded entity, not to the
                    // loaded instance.
                    var model = shippingContainer.MapTo<shipping_container, shipping_container>();
                    // Each dimension is divided by 1000 before multiplying. Example: 1000 × 500 ×
                    // 200 gives 1 × 0.5 × 0.2 = 0.1.
                    model.CONTAINER_CBM = (length / 1000) * (width / 1000) * (heigth / 1000);
                    model.CONTAINER_LENGHT = length;
                    model.CONTAINER_HEIGTH = heigth;
                    model.CONTAINER_WIDTH = width;
                    model.TOTAL_NET_WGT = totalNetWgt;
                    model.TOTAL_GROSS_WGT = totalGrossWgt;
                    model.TOTAL_NET_WGT = totalNetWgt;
                    model.TOTAL_GROSS_WGT = totalGrossWgt;
                    // Only an empty string leaves CONTAINER_FLG3 unchanged; null differs from ""
                    // and is written.
                    if (containerFlag != "")
                    {
                        model.CONTAINER_FLG3 = containerFlag;
                    }
                    
                    repo.Update(model);
                });
            }
        }

		/// <summary>
		/// Runs action inside one transaction on the unit of work's DataContext, at the given
		/// isolation level (ReadCommitted by default), and commits on success. On any exception it
		/// resets the unit of work, rolls back and rethrows the original exception.
		/// </summary>
		private void TranCommit(Action action, System.Data.IsolationLevel isolationLevel = System.Data.IsolationLevel.ReadCommitted)//action是一整个业务方法
        {
            using (var transaction = unitofWork.DataContext.Database.BeginTransaction(isolationLevel))
            {
                try
                {
                    action();
                    transaction.Commit();
                }
                catch (Exception exc)
                {
                    try
                    {
                        // Reset runs before Rollback. A failure in either is only logged at debug
                        // level, so the exception that reaches the caller is always the one thrown
                        // by action.
                        unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                    throw exc;
                }
            }
        }


        /// <summary>
        /// 收货流程前检查
        /// </summary>
        /// <param name="No"></param>
        public void ProcessExecutionBeforeCheck(string orderId,int status)
        {
            var processList = repo.GetByQuery<receipt_process_list>(x => x.RECEIPT_ID == orderId);
            // If the receipt has steps but none matches the given status, a business error is raised;
            // a receipt with no steps passes, as before.
            var Process = processList.FirstOrDefault(x=>x.EXECUTE_RPSTEP_SC== status);
            if (Process == null && processList.Any())
            {
                throw new BusinessException(C.R("未找到对应的收货流程"));
            }
            // Every step with a lower SEQ_NO must be Complete. Example: steps 1 Complete, 2
            // pending and 3 matching the status make step 2 block, and the error names step 3's
            // description.
            var ProcessListXX = processList.Where(x => x.SEQ_NO < Process.SEQ_NO && x.PROCESS_STATUS != ProcessStatus.Complete);
            if (ProcessListXX.Any())
            {
                throw new BusinessException(C.R($"{Process?.EXECUTE_RPSTEP_DESCR}" + "流程前存在未执行完的流程"));
            }
        }

        /// <summary>
        /// 检查工作站是否绑定
        /// </summary>
        private void CheckUserIsHavePickingStation()
        {
            // The check is on USERINFO_UDF1 of the logged-in user; null or empty throws.
            if (LoginUser.USERINFO_UDF1.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("当前登录用户未维护拣选站"));
            }
        }

        /// <summary>
        /// 从from到to转移lpn
        /// </summary>
        /// <param name="fromLocId"></param>
        /// <param name="toLocId"></param>
        /// <param name="lpnQty"></param>
        public void CalculateLocLpnQty(string fromLocId, string toLocId, int lpnQty)
        {
            // Both locations are locked one after another, from first and then to, each with the
            // RetyThreeTimes condition.
            var locids = new List<string> { fromLocId, toLocId };
            using (var qlm = QuantumLockManagerProxy.GetQuantumLockManager("CalculateLocLpnQty"))
            {
                //锁起点和终点货位
                foreach (var item in locids)
                {
                    qlm.Init(item, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    qlm.Lock();
                }
                var srv = unity.Resolve<LocationService>();
                //查询起点货位和终点货位信息
                foreach (var item in locids)
                {
                    // LocationService is re-initialised for each location, and CheckIsValidLoc
                    // runs on it before any count is read.
                    srv.Init(item);
                    srv.CheckIsValidLoc();
                }
                var locsrv = unity.Resolve<CacheLocInfo>();
                locsrv.SetLoc(locids);
                var fromloc = locsrv.GetLoc(fromLocId);
                // LOCATION_UDF7 is used as a number stored as text. The source count may not go
                // below zero and the target may not exceed MAX_LPN_QTY. Example: source "5",
                // target "2", MAX_LPN_QTY 4 and lpnQty 3 would leave the source at 2 but raise the
                // target to 5, which throws.
                var toloc = locsrv.GetLoc(toLocId);
                //检验货位
                if (fromloc.LOCATION_UDF7.ConvertString2Decimal() - lpnQty < 0)
                {
                    throw new BusinessException(("起点货位" + fromloc.LOC + "货位用途必须为【集货位】或【箱/件拣货货位】！").R());
                }
                if (toloc.LOCATION_UDF7.ConvertString2Decimal() + lpnQty > toloc.MAX_LPN_QTY)
                {
                    throw new BusinessException(("目标货位" + toloc.LOC + "空托盘已达上限，不可再选择！").R());
                }
                //批量修改货位空托盘数量
                UnitOfWorkWrap.BatchUpdate<location>(new QueryModel { Items = new List<ConditionItem> { new ConditionItem { Field = "LOC", Value = fromloc.LOC } } }, new location()
                {
                    LOCATION_UDF7 = (fromloc.LOCATION_UDF7.ConvertString2Decimal() - lpnQty).ToString(),
                });
                // Both rows are matched by LOC and get their new count written back as a string.
                // this.Commit then runs while both location locks are still held.
                UnitOfWorkWrap.BatchUpdate<location>(new QueryModel { Items = new List<ConditionItem> { new ConditionItem { Field = "LOC", Value = toloc.LOC } } }, new location()
                {
                    LOCATION_UDF7 = (toloc.LOCATION_UDF7.ConvertString2Decimal() + lpnQty).ToString(),
                });
                this.Commit();
            }
        }

        public void WavePackingContainer(string waveId, string shippingContainerId, string skuId, decimal packQTY)
        {
            // The lock is keyed by wave and SKU with the NoWait condition. The reads of the wave's
            // orders and pick lines run under this lock but outside the transaction.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("WavePackingContainer", waveId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(unity));//加锁前设置对应仓库
                qlm.Lock();//申请锁
                var Orderids = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();
                // Pick lines cover every order in the wave for this SKU, ordered by
                // SHIPPING_ORDER_ID, and reach GeneratePickDetails in that order.
                var pickdetails = repo.GetQueryableByQuery<shipping_pick_detail>(x => Orderids.Contains(x.SHIPPING_ORDER_ID) && x.SKU_ID == skuId).OrderBy(x => x.SHIPPING_ORDER_ID).ToList();
                CheckWavePickDetails(pickdetails, waveId, packQTY);
                //拆分装箱
                var pickDetailsDic = GeneratePickDetails(pickdetails, ref packQTY);
                // The dictionary keys are PICK_IDs, and only those pick lines go to the container
                // service. packQTY is passed by ref, so after the call its value is whatever
                // GeneratePickDetails left.
                var PickIds = pickDetailsDic.Keys.ToList();
                var pickDetails = pickdetails.Where(x => PickIds.Contains(x.PICK_ID)).ToList();
                TranCommit(() =>
                {
                    //装箱
                    var service = unity.Resolve<ShippingContainerService>();
                    // The container service is set up in this order: container, status checking,
                    // the pick quantities and the attached pick lines. The unit of work is then
                    // committed inside the transaction.
                    service.SetData(shippingContainerId);
                    service.IsCheckStatus = true;
                    service.SetPickDetails(pickDetailsDic);
                    service.Attached(pickDetails);
                    unitofWork.Commit(true);
                }, IsolationLevel.ReadCommitted);
            }
        }

        /// <summary>Creates the move with its details and confirms it (InvInfoService.CreateAndConfirm).</summary>
        private void CreateAndConfirm(InvMoveEditDTO invMove, List<InvMoveDetailEditDTO> details)
        {
            unity.Resolve<InvInfoService>().CreateAndConfirm(unity, invMove, details);
        }

        /// <summary>
        /// 库存移动并确认
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuid">商品ID</param>
        /// <param name="vendorId">供应商ID</param>
        /// <param name="loc">起始货位</param>
        /// <param name="toloc">目标货位</param>
        /// <param name="isSerival">是否序列号</param>
        /// <param name="serivalNo">序列号</param>
        /// <param name="moveQty">移动数量</param>
        /// <param name="invMoveEditDTO">库存移动</param>
        public void CreatInvMoveAndConfirm(string ownerId, string skuid, string vendorId, string loc, string toloc, bool isSerival, string serivalNo, decimal moveQty, InvMoveEditDTO invMoveEditDTO)
        {
            // The lock is keyed by source location and SKU with the NoWait condition.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreatInvMoveAndConfirm", loc, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuid))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(unity));//加锁前设置对应仓库
                qlm.Lock();//申请锁
                var vinv_lot_loc_lpn_cases = new List<vinv_lot_loc_lpn_case>();

                // default(int) is 0, so only rows with a positive available quantity at the source
                // location match. A non-empty vendorId further narrows by VENDOR_ID.
                var def = new DefaultLambdaExpression<vinv_lot_loc_lpn_case>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuid && x.LOC == loc && x.AVAILABLE_QTY > default(int));
                if (!string.IsNullOrEmpty(vendorId))
                {
                    def.Append("VENDOR_ID", vendorId);
                }
                var invMoveDetailEditDTOs = new List<InvMoveDetailEditDTO>();
                if (isSerival)
                {

                    var invSerialInfo = repo.Get<inv_serial>(x => x.SERIAL_NO == serivalNo && x.LOC == loc, false);
                    //校验序列号信息
                    CheckInvSerial(serivalNo, invSerialInfo);
                    if (!string.IsNullOrEmpty(invSerialInfo.LOT)) def.Append("LOT", invSerialInfo.LOT);
                    if (!string.IsNullOrEmpty(invSerialInfo.LPN_ID)) def.Append("LPN_ID", invSerialInfo.LPN_ID);
                    if (!string.IsNullOrEmpty(invSerialInfo.CASE_ID)) def.Append("CASE_ID", invSerialInfo.CASE_ID);
                    // Serial rows are sorted oldest RECEIPT_DATE first and do not go through
                    // FilterStockQTY, so no stockup deduction applies to serial moves.
                    vinv_lot_loc_lpn_cases = repo.GetQueryableByQuery(def.GetExpression(), false).AsNoTracking().OrderBy(x => x.RECEIPT_DATE).ToList();
                }
                else
                {
                    //查询可用量
                    //查询可用量
                    vinv_lot_loc_lpn_cases = repo.GetQueryableByQuery(def.GetExpression(), false).AsNoTracking().ToList();
                    // For non-serial moves, outstanding stockup at this location is deducted, and
                    // the rows come back sorted by LOT_ATTR06.
                    vinv_lot_loc_lpn_cases = FilterStockQTY(vinv_lot_loc_lpn_cases, new List<string> { loc });
                }
                // Check, split and create run in that order, all while the lock is held; the
                // create and confirm step runs outside TranCommit.
                CheckInvQty(vinv_lot_loc_lpn_cases, moveQty);
                invMoveDetailEditDTOs = GenInvMoveDetails(vinv_lot_loc_lpn_cases, toloc, moveQty, serivalNo, isSerival);
                CreateAndConfirm(invMoveEditDTO, invMoveDetailEditDTOs);

            }
        }
    }
}
