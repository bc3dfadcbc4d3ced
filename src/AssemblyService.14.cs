/*
 * Allocates inventory to an assembly order's BOM component lines, records serial-number scans
 * against picked main components, and offers batch entry points that return one SyncResult per
 * order. Allocation splits SKUs into those with an allocation rule and those without. Rule SKUs
 * draw candidate stock from the rule engine, and the rest draw from all available inventory of the
 * order's owner. Both paths then match stock per BOM line, reserve one run of pick numbers, and
 * hand each line a consecutive slice before creating and applying its pick lines. Most methods
 * read the shared _assemblyOrder, so it must already be loaded, and they persist through
 * _unitofWork.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using FluentFTP.Helpers;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using Quantum.Applications.Contract.KeyValue.Interface;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Misc;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Serialize;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor.Lot;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.FunctionLock;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Stockup;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.WH.Tools;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service
{
	public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        #region 普通分配私有方法
        /// <summary>
        /// 检查是否有备货单，有的话就提示不允许分配
        /// </summary>
        private void CheckExistStockup()
        {
            // Any stockup returned by relatedData blocks allocation, so this must run before stock
            // is reserved.
            if (!StringHelper.IsEmpty(this.relatedData.GetStockups()))
            {
                throw new BusinessException(C.R("已存在备货明细不允许进行分配"));
            }
        }
        /// <summary>
        /// 整理库存
        /// </summary>
        /// <param name="invList"></param>
        private List<vinventory> OrganizationInvList(List<vinventory> invList, ref decimal? totalNeedAllocateQty, List<string> usedInvList)
        {
            // Rows whose LPN/case/lot/location key is in usedInvList were already taken by an
            // earlier rule detail of the same SKU, so they are dropped to avoid counting one stock
            // row twice.
            var _result = invList.Where(p => !usedInvList.Contains(CommonMethod.GenerateUniqueKey(new[] { p.LPN_ID, p.CASE_ID, p.LOT, p.LOC }))).ToList();
            if (_result == null || !_result.Any())
                return _result;
            List<vinventory> _invList = new List<vinventory>();

            // Greedy take in the given order: each kept row is added whole and its available
            // quantity is subtracted from the caller's remaining need (passed by ref). Example:
            // need 10 and rows of 4, 5, 8 give 6, then 1, then the 8 exceeds 1 so the need becomes
            // 0, and all three rows are returned. A null need makes both comparisons false, so
            // every remaining row is returned and the need stays null.
            foreach (var item in _result)
            {
                if (item.AVAILABLE_QTY > totalNeedAllocateQty)
                    totalNeedAllocateQty = 0;
                else
                {
                    totalNeedAllocateQty = (totalNeedAllocateQty - item.AVAILABLE_QTY);
                }

                _invList.Add(item);

                if (totalNeedAllocateQty <= 0)
                    break;
            }
            return _invList;
        }
        /// <summary>
        /// 获取货品规则
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetSkuRuleDictionary(string ownerId, List<string> skuIds)
        {
            // All SKUs of the owner are added to the cache before the loop that looks up each
            // SKU's rule.
            _cacheOwnerInfo.AddSkus(ownerId, skuIds.ToArray());
            Dictionary<string, string> _ruleDictionary = new Dictionary<string, string>();

            foreach (string skuId in skuIds)
            {
                string _ruleId = GetAllocateRuleId(ownerId, skuId);
                // A SKU with no rule at order, SKU or owner level is left out of the dictionary. A
                // duplicate id in skuIds would make Add throw.
                if (!string.IsNullOrEmpty(_ruleId))
                    _ruleDictionary.Add(skuId, _ruleId);
            }
            return _ruleDictionary;
        }
        /// <summary>
        /// 按组装拣货明细分配库存
        /// </summary>
        /// <param name="assemblyPickDetailList"></param>
        private void ProcessAllocateInv(List<assembly_pick_detail> assemblyPickDetailList)
        {
            // Applies an inventory Allocate operation for each assembly pick line, using its
            // ALLOCATED_QTY, inside the current unit of work.
            if (assemblyPickDetailList == null || !assemblyPickDetailList.Any())
                return;
            foreach (var assemblyPickDetaill in assemblyPickDetailList)
            {
                // The pick line's owner, SKU, lot, location and container fields are copied into a
                // shipping_pick_detail, which is passed to the inventory call together with the
                // table name "shipping_pick_detail".
                shipping_pick_detail orig = new shipping_pick_detail();
                //组装贸易企业
                orig.OWNER_ID = assemblyPickDetaill.OWNER_ID;
                orig.SKU_OWNER_ID = assemblyPickDetaill.SKU_OWNER_ID;
                orig.SKU_ID = assemblyPickDetaill.SKU_ID;
                orig.LOT = assemblyPickDetaill.LOT;
                orig.KEY_LOT = assemblyPickDetaill.KEY_LOT;
                orig.LOC = assemblyPickDetaill.LOC;
                orig.LPN_ID = assemblyPickDetaill.LPN_ID;
                orig.CASE_ID = assemblyPickDetaill.CASE_ID;
                orig.TO_LOC = assemblyPickDetaill.TO_LOC;
                orig.TO_LPN_ID = assemblyPickDetaill.TO_LPN_ID;
                orig.TO_CASE_ID = assemblyPickDetaill.TO_CASE_ID;
                orig.UPDATED_BY = _user.UserID;

                _invTransRecord.ExecuteSpInventory(_unitofWork, orig, "shipping_pick_detail", "N", InvOperationType.Allocate,
                    Convert.ToDecimal(assemblyPickDetaill.ALLOCATED_QTY), null, false, null, null, InventoryExecuteType.None, null, null, null, null);

            }

        }
        /// <summary>
        /// 获取分配规则
        /// </summary>
        /// <returns></returns>
        private string GetAllocateRuleId(string ownerId, string skuId)
        {
            //单据
            if (!string.IsNullOrEmpty(_assemblyOrder.ALLOCATE_RULE_ID))
            {
                // Precedence is order, then SKU, then owner. For example, an order with no rule, a
                // SKU rule "R1" and an owner rule "R2" returns "R1". Null is returned when none is
                // set.
                return _assemblyOrder.ALLOCATE_RULE_ID;
            }
            //优先级 货品->货主
            var _skuRule = _cacheOwnerInfo.GetSkuRule(ownerId, skuId);

            if (!string.IsNullOrEmpty(_skuRule?.ALLOCATE_RULE_ID))
                return _skuRule?.ALLOCATE_RULE_ID;

            return _cacheOwnerInfo.GetOwner(ownerId)?.ALLOCATE_RULE_ID;
        }
        /// <summary>
        /// 检查组装单信息分配明细
        /// </summary>
        /// <param name="bomDetailList"></param>
        private void CheckAvailableDetail(List<assembly_bom_detail> bomDetailList)
        {
            // Throws when there are no BOM lines left to allocate, so allocation never runs on an
            // empty set.
            if (bomDetailList == null || !bomDetailList.Any())
            {
                throw new BusinessException(C.R("无符合条件可分配的数据,请检查!"));
            }
        }
        /// <summary>
        /// 取消关闭组装
        /// </summary>
        /// <param name="assemblyIdList"></param>
        /// <returns></returns>
        public List<SyncResult> CancelCloseOrder(List<string> assemblyIdList)
        {
            // Each id is handled on its own. A failure is recorded in that id's result and does
            // not stop the others.
            List<SyncResult> result = new List<SyncResult>();
            foreach (string assemblyId in assemblyIdList)
            {
                var syncResult = new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = assemblyId
                };
                try
                {
                    // Loads the order into the shared state that the following checks and updates
                    // read.
                    Init(assemblyId);
                    CheckExist();
                    _isCheckStatusLegal = false;
                    CheckOrderStatus(AssemblyOrderStatus.Closed);
                    // The order goes back to Putaway only if a Putaway status record has a real
                    // end date (neither null nor DateTime.MinValue). Otherwise it goes back to the
                    // assembly status.
                    var statusRecord = AssemblyStatusList.FirstOrDefault(p => p.STATUS == AssemblyOrderStatus.Putaway && p.EXECUTE_E_DATE != null && p.EXECUTE_E_DATE != DateTime.MinValue);
                    if (statusRecord != null)
                        UpdateOrderStatus(AssemblyOrderStatus.Putaway, true);
                    else
                        UpdateOrderStatus(AssemblyOrderStatus.Assemlby, true);
                    // The Closed status record keeps its row, but its begin and end dates are
                    // cleared, so the order no longer carries a close time.
                    statusRecord = AssemblyStatusList.FirstOrDefault(p => p.STATUS == AssemblyOrderStatus.Closed);
                    statusRecord.EXECUTE_B_DATE = null;
                    statusRecord.EXECUTE_E_DATE = null;
                    AutoFillModelData(statusRecord);
                    _repo.Update(statusRecord);
                    // Commits per order, so orders that succeed stay saved even when a later one
                    // fails.
                    _unitofWork.Commit();
                    syncResult.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    // Discards pending changes from the failed order so they are not committed
                    // along with the next order.
                    _unitofWork.Reset();
                    syncResult.ERROR_MSG = ex.Message;
                }
                result.Add(syncResult);
            }
            return result;
        }
        /// <summary>
        /// 自动分配
        /// </summary>
        /// <param name="assemblyIdList"></param>
        /// <returns></returns>
        public List<SyncResult> AssemblyAutoAllocate(List<string> assemblyIdList)
        {
            // Returns one result per id, with IS_OK "Y" only when AutoAllocate completed and its
            // transaction committed.
            List<SyncResult> result = new List<SyncResult>();
            foreach (string assemblyId in assemblyIdList)
            {
                var syncResult = new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = assemblyId
                };
                // A separate ReadCommitted transaction per order keeps each order's allocation
                // all-or-nothing without affecting the others.
                using (var tx = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        AutoAllocate(assemblyId);
                        tx.Commit();
                        syncResult.IS_OK = "Y";
                    }
                    catch (Exception ex)
                    {
                        // The unit of work is reset before the rollback, so tracked changes from
                        // the failed order do not leak into the next order's transaction.
                        _unitofWork.Reset();
                        tx.Rollback();
                        syncResult.ERROR_MSG = ex.Message;
                    }
                }
                result.Add(syncResult);
            }
            return result;
        }
        #endregion

        #region 保存SerialNo
        /// <summary>
        /// 设置Lot属性数据
        /// </summary>
        /// <param name="lotAttr"></param>
        public void SetLotAttribute(LotAttributeEditDTO lotAttr)
        {
            // A null argument leaves any previously set lot attributes in place.
            if (lotAttr == null)
                return;
            LotAttributeEditDTO lotAttrDto = new LotAttributeEditDTO();
            // The stored value is a new DTO filled from the argument by Extend, not the caller's
            // object itself.
            lotAttrDto.Extend<LotAttributeEditDTO, LotAttributeEditDTO>(lotAttr, string.Empty);
            this._lotAttributeDto = lotAttrDto;
        }
        /// <summary>
        /// 设置SKU是否要收货
        /// </summary>
        /// <param name="isNoReceiving"></param>
        public void SetSkuIsNoReceiving(bool isNoReceiving)
        {
            this._isNoReceiving = isNoReceiving;
        }

        /// <summary>
        /// 批量保存组装序列号
        /// </summary>
        public void BatchSaveAssemblySerial(List<AssemblySerialDetailEditDTO> datas)
        {
            // An empty batch is rejected before any lock is taken.
            if (datas == null || !datas.Any())
                throw new BusinessException(C.R("组装序列号信息不能为空"));
            // One lock manager is scoped to the current warehouse. Each serial number plus SKU is
            // locked before the transaction starts, so two requests cannot save the same serial at
            // once. Disposing the manager at the end of the using block ends its use.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblySerialSave", "", null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var item in datas)
                {
                    lockManager.Init(item.SERIAL_NO, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, item.SKU_ID);
                    lockManager.Lock();
                }
                // All serials of the batch share one transaction. The first failure rolls back
                // every row saved earlier in the batch.
                using (var tx = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        foreach (var item in datas)
                        {
                            SaveAssemblySerial(item);
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failure while rolling back is only logged at debug level, so the
                        // original exception is the one that reaches the caller.
                        try
                        {
                            _unitofWork.Reset();
                            tx.Rollback();
                        }
                        catch (Exception rollex)
                        {
                            rollex.StackTrace.LogDebug();
                        }
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// 存储组装信息数据验证
        /// <param name="data"></param>
        /// </summary>
        /// <returns></returns>
        private void CheckSaveAssemblySerial(AssemblySerialDetailEditDTO data)
        {
            // Order, owner, SKU and serial number are all required before any database read.
            if (data == null)
                throw new BusinessException(C.R("ASSEMBLY_SERIAL_DETAIL") + C.R("不能为空"));
            if (string.IsNullOrEmpty(data.ASSEMBLY_ID))
                throw new BusinessException(C.R("ASSEMBLY_ID") + C.R("不能为空"));
            if (string.IsNullOrEmpty(data.OWNER_ID))
                throw new BusinessException(C.R("OWNER_ID") + C.R("不能为空"));
            if (string.IsNullOrEmpty(data.SKU_ID))
                throw new BusinessException(C.R("SKU_ID") + C.R("不能为空"));
            if (string.IsNullOrEmpty(data.SERIAL_NO))
                throw new BusinessException(C.R("SERIAL_NO") + C.R("不能为空"));
        }
        /// <summary>
        /// 保存组装信息
        /// <param name="data"></param>
        /// </summary>
        /// <returns></returns>
        public void SaveAssemblySerial(AssemblySerialDetailEditDTO data)
        {
            // Each scan counts as one unit against the picked quantity.
            int packQty = 1;
            this.CheckSaveAssemblySerial(data);
            // Loads the order into shared state here, so this method can be called without Init.
            this._assemblyOrder = _repo.GetByID<assembly_order>(data.ASSEMBLY_ID);
            this.CheckExist();
            //获取组装BOM明细
            var assemblyBomDetail = _repo.Get<assembly_bom_detail>(q => q.ASSEMBLY_ID == data.ASSEMBLY_ID && q.OWNER_ID == data.OWNER_ID && q.SKU_ID == data.SKU_ID);
            if (assemblyBomDetail == null)
                throw new BusinessException(C.R("当前货品在组装BOM明细中不存在"));
            // Only a BOM line marked as a main component accepts serial scans.
            if (assemblyBomDetail.IS_MAIN_CONPONENT != "Y")
                throw new BusinessException(C.R("当前货品在组装单中非主要子件"));
            var assemblySerialDetail = _repo.Get<assembly_serial_detail>(q => q.ASSEMBLY_ID == data.ASSEMBLY_ID
                                                        && q.OWNER_ID == data.OWNER_ID
                                                        && q.SKU_ID == data.SKU_ID
                                                        && q.SERIAL_NO == data.SERIAL_NO);
            // A serial already recorded for the same order, owner and SKU is rejected in the else
            // branch below.
            if (assemblySerialDetail == null)
            {
                assemblySerialDetail = new assembly_serial_detail();
                //已扫描的数量
                decimal? packSum = _repo.GetByQuery<assembly_serial_detail>(q => q.ASSEMBLY_ID == data.ASSEMBLY_ID
                                                        && q.OWNER_ID == data.OWNER_ID
                                                        && q.SKU_ID == data.SKU_ID)
                                                        .Sum(s => s.PACK_QTY);
                //拣货明细
                var assemblyPickDetailList = _repo.GetByQuery<assembly_pick_detail>(q => q.ASSEMBLY_ID == data.ASSEMBLY_ID
                                                        && q.OWNER_ID == data.OWNER_ID
                                                        && q.SKU_ID == data.SKU_ID);
                // Serials can only be recorded once this SKU has pick lines.
                if (!assemblyPickDetailList.Any())
                {
                    throw new BusinessException(C.R("当前组装信息还未拣货"));
                }
                //lots
                List<string> lots = assemblyPickDetailList.Select(s => s.LOT).Distinct().ToList();
                List<lot_attribute> lot_attribute = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT));

                //序列号服务
                var svc = _unity.Resolve<InvSerialService>();
                //获取序列号的库存
                svc.SetSerialsProcessData(new List<string> { data.SERIAL_NO }, data.OWNER_ID, data.SKU_ID);
                // Only an inventory serial in New status is used as a data source. Otherwise the
                // row is built from the pick line.
                var invSerial = svc.InvSerials.FirstOrDefault(n => n.SERIAL_STATUS == InvSerialStatus.New);
                decimal packNum = CommonMethod.GetDecPlus(packSum, packQty);

                //保证不超上限
                var paiCount = assemblyPickDetailList.Sum(n =>
                {
                    return n.ALLOCATED_QTY + n.PICKED_QTY + n.ASSEMBLED_QTY;
                });
                if (packNum > paiCount)
                {
                    throw new BusinessException(C.R("序列号已扫描"));
                }

                // Only the first pick line is used, because the loop always ends with break after
                // one insert.
                foreach (var item in assemblyPickDetailList)
                {
                    if (invSerial != null)
                    {
                        // The serial found in inventory must belong to the same owner and SKU as
                        // the pick line.
                        if (invSerial.OWNER_ID != item.OWNER_ID || invSerial.SKU_ID != item.SKU_ID)
                        {
                            throw new BusinessException(C.R("SERIAL_NO") + C.R("不是当前货品的序列号"));
                        }
                        // Inventory serial fields are applied first and the request data last, so
                        // the request's values win where both set a field. In this branch PACK_QTY
                        // is not set here.
                        assemblySerialDetail.Extend<assembly_serial_detail, inv_serial>(invSerial);
                        //子任务的数据
                        assemblySerialDetail.Extend<assembly_serial_detail, AssemblySerialDetailEditDTO>(data);
                    }
                    else
                    {
                        assemblySerialDetail.Extend<assembly_serial_detail, assembly_pick_detail>(item);

                        // First throws if the pick line's lot has no lot_attribute row.
                        assemblySerialDetail.Extend<assembly_serial_detail, lot_attribute>(lot_attribute.First(f => f.LOT == item.LOT));

                        assemblySerialDetail.Extend<assembly_serial_detail, AssemblySerialDetailEditDTO>(data);

                        //装箱数
                        assemblySerialDetail.PACK_QTY = packQty;
                    }
                    // The suit code is the order's finished-goods SKU, which ties the component
                    // serial to the assembled product.
                    assemblySerialDetail.SUIT_CODE = _assemblyOrder.SKU_ID;
                    //配套状态10
                    assemblySerialDetail.SERIAL_STATUS = 10;
                    // A new GUID is set for the serial row. These GUIDs are the keys used by
                    // DelAssemblySerialDetail.
                    assemblySerialDetail.GUID = Guid.NewGuid().ToString("N");
                    //子表Id
                    assemblySerialDetail.ASSEMBLY_LINE_ID = item.LINE_ID.Value;
                    // 拣货明细id
                    assemblySerialDetail.ASSEMBLY_PICK_ID = item.ASSEMBLY_PICK_ID;
                    AutoFillModelData(assemblySerialDetail);
                    _repo.Insert(assemblySerialDetail);
                    break;
                }
            }
            else
            {
                throw new BusinessException(C.R("SERIAL_NO") + C.R("已扫描，不能再次扫描"));
            }
            // Commits right away. Inside BatchSaveAssemblySerial this commit runs within the outer
            // transaction, which still decides the final outcome.
            _unitofWork.Commit();
        }
        #endregion

        #region 删除
        /// <summary>
        /// 删除组装配套明细
        /// </summary>
        /// <param name="guids"></param>
        public void DelAssemblySerialDetail(List<string> guids)
        {
            // Rows are selected by the GUIDs assigned when serials were saved. An empty list is
            // rejected.
            if (guids == null || !guids.Any())
                throw new BusinessException(C.R("没有可删除的数据"));
            _repo.BatchDelete<assembly_serial_detail>(d => guids.Contains(d.GUID));
            _unitofWork.Commit();
        }
        #endregion

        #region 更新UDF
        /// <summary>
        /// 自定义字段
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="udf"></param>
        /// <returns></returns>
        public void UpdateUdf(List<string> orderIds, UDFSettingDTO udf)
        {
            // Only orders whose ids are found get the UDF values. The commit below runs even when
            // udf is null or no order matched.
            List<assembly_order> orders = this.SearchOrderByIds(orderIds);

            if (udf != null && orders.Any())
            {
                foreach (var order in orders)
                {
                    // UDF values are applied to each order with the "ASSEMBLY_" prefix passed to
                    // Extend.
                    order.Extend(udf, "ASSEMBLY_");
                }
            }
            _unitofWorkWrap.Commit();
        }
        /// <summary>
        /// SearchOrderByIds
        /// </summary>
        /// <param name="orderIds"></param>
        public List<assembly_order> SearchOrderByIds(List<string> orderIds)
        {
            // Ids with no matching order are simply absent from the result.
            return this._repo.GetByQuery<assembly_order>(n => orderIds.Contains(n.ASSEMBLY_ID));
        }

        #endregion
        #region 发送组装消息
        /// <summary>
        /// 发送组装信息
        /// </summary>
        private void SendAssemblyMessage()
        {
            // User and session are read on the calling thread. The payload is serialized before
            // the task starts, so later changes to _assemblyOrder do not change what is logged.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            string data = JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<AssemblyOrderEditDTO>(_assemblyOrder), false);
            // The event log write runs in a separate scoped task, and the warehouse is taken from
            // that task's own container.
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS", C.R("组装确认"), data, user, userssid, wh: taskUnity.GetWh());
            });
        }
        /// <summary>
        /// 发送组装取消信息
        /// </summary>
        private void SendCancelAssemblyMessage()
        {
            // Same capture order as the confirm message, logged under the cancel event name.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            string data = JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<AssemblyOrderEditDTO>(_assemblyOrder), false);
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS", C.R("组装取消"), data, user, userssid, wh: taskUnity.GetWh());
            });
        }
        #endregion

        /// <summary>
        /// Allocates SKUs that have no rule by matching their BOM lines against all available stock
        /// of the order's owner. The dictionary keys are SKU ids.
        /// </summary>
        private void ProcessNoRuleAllocate(Dictionary<string, List<assembly_bom_detail>> skuNoRuleGrps)
        {
            if (skuNoRuleGrps == null || !skuNoRuleGrps.Any())
                return;
            // Read without tracking, because these rows are only used for matching and are never
            // saved.
            var vinvList = _unitofWork.DataContext.vinventory.AsNoTracking();

            // Only rows with AVAILABLE_QTY above 0 for the order's owner are considered, grouped
            // per SKU. A SKU with no such stock is skipped below and its lines stay unallocated.
            var skuInvDic = vinvList.Where(n => n.OWNER_ID == _assemblyOrder.OWNER_ID && skuNoRuleGrps.Keys.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

            Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>> skuAllocateDic = new Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>>();
            // The total number of matched inventory entries decides how many pick numbers are
            // requested in one call.
            var pickCnt = 0;//记录生成的拣货批次，给拣货批次获取生成分配批次号的表达式
            foreach (var skuGrp in skuNoRuleGrps)
            {
                if (!skuInvDic.TryGetValue(skuGrp.Key, out var invList))
                    continue;

                foreach (var item in skuGrp.Value)
                {
                    //该配件剩余需要分配的数量
                    decimal needAllocateSkuQty = CommonMethod.GetDecReduce(item.ASSEMBLY_BOM_QTY, item.ALLOCATED_QTY, item.PICKED_QTY, item.ASSEMBLED_QTY);

                    // Every BOM line of the same SKU is matched against the same invList.
                    Dictionary<InvKey, decimal> dicInvs = MatchInventory(needAllocateSkuQty, invList);
                    pickCnt += dicInvs.Count;
                    skuAllocateDic.Add(item, dicInvs);
                }
            }

            // 组拣货批次号
            var pickNum = _unity.Resolve<NextNumGenService>().GenNextNumStr("ASSEMBLY_PICK_DETAIL", pickCnt, null, CommonMethod.GetCurrentWhConfig(_unity));

            var skuNum = 0;//记录sku的批次数量
            foreach (var item in skuAllocateDic)
            {
                var bomDetail = item.Key;
                var skuInvDicAll = item.Value;

                //获取配单信息
                var shippingPickDetail = GeneratePickDetails(bomDetail, skuInvDicAll);

                //生成配单信息
                var pickDetailList = Allocate(bomDetail, shippingPickDetail, pickNum.Skip(skuNum).Take(skuInvDicAll.Count).ToList());

                skuNum += skuInvDicAll.Count;
                //更新单据信息
                UpdateDetail(bomDetail, pickDetailList);
            }
        }
        /// <summary>
        /// Allocates SKUs that have a rule. The rule engine supplies candidate stock per rule
        /// detail, and the collected rows are then split among that SKU's BOM lines.
        /// </summary>
        private void ProcessRuleAllocate(Dictionary<string, List<assembly_bom_detail>> skuHasRuleGrps, Dictionary<string, string> skuRuleDic)
        {
            if (skuHasRuleGrps == null || !skuHasRuleGrps.Any())
                return;

            Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>> skuAllocateDic = new Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>>();
            var pickCnt = 0;//记录生成的拣货批次数量
            foreach (var skuGrp in skuHasRuleGrps)
            {
                // Every key must have an entry in skuRuleDic, or the indexer throws
                // KeyNotFoundException.
                var ruleId = skuRuleDic[skuGrp.Key];
                // The rule engine is called with the group's first BOM line. A result of any other
                // type casts to null and the SKU is skipped.
                var successAllocateDic = _outboundcommonMethod.PublicAllocateFunc(ruleId, skuGrp.Value.First(), 0, _unity, _unitofWork, LoginUser.UserID, null, null, string.Empty, "Allocate") as Dictionary<allocate_rule_detail, string>;
                if (successAllocateDic == null || !successAllocateDic.Any())
                    continue;

                // Need for the whole SKU group. A line with any null quantity gives a null term,
                // which Sum ignores.
                decimal? needAllocateQty = skuGrp.Value.Sum(p => p.ASSEMBLY_BOM_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.ASSEMBLED_QTY);

                List<vinventory> vinvList = new List<vinventory>();
                // Rule details are tried in the order the engine returned them, until the group's
                // need is covered.
                foreach (var ruleDetailAndInvList in successAllocateDic)
                {
                    // Each rule detail's string value is turned into a list of vinventory rows
                    // through the data context.
                    var invList = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, ruleDetailAndInvList.Value);

                    if (invList == null || !invList.Any())
                        continue;

                    // Keys of rows already collected from earlier rule details are passed on, so a
                    // later detail cannot offer the same stock again.
                    List<string> usedInvList = vinvList.Select(p => CommonMethod.GenerateUniqueKey(p.LPN_ID, p.CASE_ID, p.LOT, p.LOC)).Distinct().ToList();

                    // needAllocateQty is reduced by ref, so the next rule detail only has to cover
                    // what is still missing.
                    var detailInvList = OrganizationInvList(invList, ref needAllocateQty, usedInvList);

                    vinvList.AddRange(detailInvList);

                    if (needAllocateQty <= 0)
                        break;
                }

                if (vinvList == null || !vinvList.Any())
                    continue;

                foreach (var item in skuGrp.Value)
                {
                    //该配件剩余需要分配的数量
                    decimal needAllocateSkuQty = CommonMethod.GetDecReduce(item.ASSEMBLY_BOM_QTY, item.ALLOCATED_QTY, item.PICKED_QTY, item.ASSEMBLED_QTY);

                    // Each line is matched against the combined rows from all rule details of its
                    // SKU.
                    Dictionary<InvKey, decimal> dicInvs = MatchInventory(needAllocateSkuQty, vinvList);
                    pickCnt += dicInvs.Count;
                    skuAllocateDic.Add(item, dicInvs);
                }
            }

            // 组拣货批次号
            var pickNum = _unity.Resolve<NextNumGenService>().GenNextNumStr("ASSEMBLY_PICK_DETAIL", pickCnt, null, CommonMethod.GetCurrentWhConfig(_unity));

            var skuNum = 0;//记录sku的批次数量
            foreach (var item in skuAllocateDic)
            {
                var bomDetail = item.Key;
                var skuInvDicAll = item.Value;

                //获取配单信息
                var shippingPickDetail = GeneratePickDetails(bomDetail, skuInvDicAll);

                //生成配单信息
                var pickDetailList = Allocate(bomDetail, shippingPickDetail, pickNum.Skip(skuNum).Take(skuInvDicAll.Count).ToList());

                skuNum += skuInvDicAll.Count;
                //更新单据信息
                UpdateDetail(bomDetail, pickDetailList);
            }
        }
        /// <summary>
        /// 查询装配明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AssemblySerialDetailQueryDTO> SearchAssemblySerialDetails(SearchParameters seachParameters)
        {
            // Delegates paging and filtering to the shared query service, mapping
            // assembly_serial_detail rows to query DTOs with the "PC" argument.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<assembly_serial_detail, AssemblySerialDetailQueryDTO>(seachParameters, "", null, "PC");
        }
    }
}
