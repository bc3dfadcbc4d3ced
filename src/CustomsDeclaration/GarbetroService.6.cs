/*
 * Turns the pick task details that are ready to pick into allocation and pick records, one
 * shipping order at a time, all inside one database transaction. It then builds shipping
 * containers grouped by FCL_LOGO, optionally converges them under locks, updates task status, and
 * runs the raw SQL gathered along the way in batches of up to 200 statements. The method relies on
 * state set by other members of the partial class: CanPickTaskDetails, InvReadDatas,
 * _canPickTaskData, _whModel, and the two processors `_allocationProc` and `_pickProc`. A wave
 * status refresh is requested only after the transaction has been committed and disposed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.Framework.Localization;
using Quantum.Framework.Interface.Infrastructure.MiddlewareInterface.Mq.Queue;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.DBAccess;
using SCM.RF.Common;
using SCM.RF.DTO.Query;
using SCM.Common.Util;
using SCM.Contract.Configration.DTO.Query;
using SCM.Contract.WebApi.Oms.DTO.Comon;
using SCM.Contract.TMS7.DTO;
using SCM.Contract.WebWork.IService;
using SCM.Model.Models.WebWorkModel;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.IInbound;
using SCM.Contract.WMS7.IService.IInbound.IReceiptHeader;
using SCM.Contract.WMS7.IService.IMaster;
using SCM.Contract.WMS7.IService.ISys;
using SCM.Contract.WMS7.IService.ISys.Workbench;
using SCM.Mobile.Service;
using SCM.Contract.RoleManage.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS.DTO.Check;
using SCM.WMS7.ContractExtend.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Create;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.Inbound;
using SCM.WMS7.DTO.Edit.Outbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.NextNumGen;
using SCM.WMS7.DTO.QRCode;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Outbound;
using SCM.WMS7.DTO.Query.Inbound;
using SCM.WMS7.DTO.SaveBatch;
using SCM.WMS7.DTO.StatusLogic;
using SCM.WMS7.DTO.Text;
using SCM.WMS7.Extend;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CreateOrder;
using SCM.WMS7.Service.Implement;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Response;
using SCM.WMS7.Service.Sys.Baseset;
using SCM.WMS7.Service.IService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        private void DoPick()
        {
            // The transaction is begun on the same DataContext that the unit-of-work commits and
            // the raw SQL below use. The catch block rolls it back and rethrows, and the finally
            // block disposes it.
            IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction();
            // Holds SQL strings, each of which may contain several ';'-separated statements. They
            // run only near the end, after all entity commits, split into single statements and
            // regrouped.
            var execSql = new List<string>();
            try
            {
                execSql.AddRange(BatchReturnInvSql(CanPickTaskDetails, false));
                // One options instance is shared by both processors for every order line.
                var options = new ShippingOrderOptions
                {
                    IsNotReloadDetail = true
                };

                // Registers each distinct pack id once, before the loop below calls Init for every
                // task detail.
                _skuPackService.Register(InvReadDatas.Select(s => s.PACK_ID).Distinct().ToList());

                // Reserves exactly one SHIPPING_PICK_DETAIL number per pick task detail, and each
                // detail dequeues one at the PICK_ID assignment, so the counts match. For example,
                // 5 details reserve and consume 5 ids.
                var Ids = new Queue<string>(); _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", CanPickTaskDetails.Count, null, _whModel).ForEach((f) => Ids.Enqueue(f));
                var sordList = new List<shipping_order>();
                var sodList = new List<shipping_order_detail>();
                var spdList = new List<shipping_pick_detail>();
                decimal OrderAllocatedTotalQty = 0;
                decimal OrderPickedTotalQty = 0;
                // Each shipping order is processed completely, committed and messaged before the
                // next order starts.
                foreach (IGrouping<string, wave_pick_task_detail> gItem in CanPickTaskDetails.GroupBy(g => g.SHIPPING_ORDER_ID))
                {
                    // Clears detail state left in the processors by the previous order.
                    _allocationProc.ResetDetailInfo();
                    _pickProc.ResetDetailInfo();
                    OrderAllocatedTotalQty = 0;
                    OrderPickedTotalQty = 0;
                    //add allocation
                    List<shipping_pick_detail> spds = new List<shipping_pick_detail>();
                    // Groups by order line; the key also carries SHIPPING_ORDER_ID, which is the
                    // same for every task detail in this order group.
                    foreach (var itItem in gItem.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                    {
                        // ORDER_LINE_ID.Value throws if a task detail has no order line.
                        _allocationProc.SetProcessData(itItem.Key.SHIPPING_ORDER_ID, itItem.Key.ORDER_LINE_ID.Value, null, true, true, true, false);
                        _allocationProc.SetOptions(options);
                        var allocationDTODataList = new List<ShippingPickDetailQueryDTO>();
                        foreach (wave_pick_task_detail item in itItem)
                        {
                            // The task's picked quantity becomes the quantity to allocate; a null
                            // value becomes 0.
                            decimal allocationEAQty = item.PICKED_QTY.GetValueOrDefault();
                            vinventory invReadData = GetInvReadData(item);
                            _skuPackService.Init(invReadData.PACK_ID);
                            // A pack without a case pack stops the whole run with a
                            // BusinessException naming the pack id, and the catch block rolls
                            // everything back.
                            if (_skuPackService.CasePack == null)
                            {
                                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000016"), invReadData.PACK_ID));
                            }

                            item.PICK_ID = Ids.Dequeue();
                            item.PICK_STATUS = (decimal)OrderStatus.Picked;

                            // Each DTO describes one allocation from the task's pick location,
                            // lot, LPN and case. PACK_QTY comes from the case pack and becomes 0
                            // when it is null.
                            var detailDto = new ShippingPickDetailQueryDTO
                            {
                                WH_ID = _whModel.WH_GID,
                                SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = item.ORDER_LINE_ID.GetValueOrDefault(),
                                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                OWNER_ID = item.OWNER_ID,
                                SKU_ID = item.SKU_ID,
                                SKU_NAME = item.SKU_NAME,
                                ALLOCATED_QTY = allocationEAQty,
                                PACK_ID = invReadData.PACK_ID,
                                PACK_QTY = _skuPackService.CasePack.PACK_QTY.GetValueOrDefault(),
                                UOM_ID = _skuPackService.CasePack.UOM_ID,
                                EA_UOM_ID = _skuPackService.EAPack.UOM_ID,
                                LOC = item.PICK_LOC,
                                LOT = item.LOT,
                                LPN_ID = item.LPN_ID,
                                CASE_ID = item.CASE_ID,
                                PICK_ID = item.PICK_ID,
                                KEY_LOT = invReadData.KEY_LOT,
                            };

                            allocationDTODataList.Add(detailDto);

                        }
                        //allocation
                        _allocationProc.ManualExceute(allocationDTODataList);
                        // Adds this line's allocated quantities to the order total. For example,
                        // lines allocating 3 and 5 give 8, which is passed to UpdateOrderInfo
                        // after the line loop.
                        OrderAllocatedTotalQty += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();

                        //pick
                        _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);
                        //disable the operation of updating wave and rewave
                        _pickProc.UpdateWave = false;
                        _pickProc.HasStockup = false;
                        _pickProc.SetOptions(options);
                        _pickProc.IgnoreStatus();
                        // The pick details created by allocation are picked directly.
                        _pickProc.ManualExceute(_allocationProc.PickDetails, false);
                        OrderPickedTotalQty += _pickProc.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();

                        spds.AddRange(_pickProc.PickDetails);
                        sodList.Add(_pickProc.Detail);
                    }
                    // Order-level totals are applied once, after all lines of the order are done.
                    _allocationProc.UpdateOrderInfo(OrderAllocatedTotalQty);
                    _pickProc.UpdateOrderInfo(OrderPickedTotalQty);

                    // Processor SQL is not run here; it is queued for the batched execution at the
                    // end.
                    if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr))
                    {
                        execSql.Add(_allocationProc.ExecSqlStr);
                    }

                    if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                    {
                        execSql.Add(_pickProc.ExecSqlStr);
                    }

                    // Only new pick detail entities are tracked; the list is also kept for
                    // building container details.
                    if (spds.Any())
                    {
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(spds);
                    }
                    spdList.AddRange(spds);

                    // The order is kept for container detail generation.
                    sordList.Add(_pickProc.Order);
                    // Saves the picks before UpdateOrderStatus. The shipping operations and then
                    // the task detail statuses are saved by the two commits that follow.
                    _unitofWork.Commit();

                    _pickProc.UpdateOrderStatus();

                    if (_pickProc.ShppingOperations != null && _pickProc.ShppingOperations.Any())
                    {
                        _unitofWork.DataContext.shipping_operation.AddRange(_pickProc.ShppingOperations);
                    }
                    _unitofWork.Commit();

                    // Copies the order's resulting status onto every task detail of this order.
                    foreach (var pickTaskDetail in gItem)
                    {
                        pickTaskDetail.ORDER_STATUS_SC = _pickProc.Order.ORDER_STATUS_SC;
                    }
                    _unitofWork.Commit();

                    // The message for this order is sent after its commits but before the
                    // transaction as a whole commits.
                    _pickProc.SendMessageToOMS();
                }

                // One container per FCL_LOGO value; the customer is taken from the first task
                // detail in each group. A null FCL_LOGO would make ToDictionary throw.
                var groupShippingContainerData = CanPickTaskDetails.GroupBy(g => g.FCL_LOGO);
                Dictionary<string, CustomerEditDTO> customerList = groupShippingContainerData.ToDictionary(k => k.Key, v => new CustomerEditDTO { CUSTOMER_ID = v.First().CUSTOMER_ID, CUSTOMER_NAME = v.First().CUSTOMER_NAME });
                var isNeedStockUp = false;
                // GenerateShippingContainer sets isNeedStockUp through ref, and that flag picks
                // the insert or update branch below.
                var containerDatas = GenerateShippingContainer(customerList, ShippingContainerStatus.Pick, ref isNeedStockUp);
                var containerStatusDatas = GenerateShippingContainerStatus(containerDatas, ShippingContainerStatus.Pick, isNeedStockUp);
                // Maps each FCL_LOGO group to the container whose SCONTAINER_UDF10 holds that
                // value. First throws if none matches, which is why UDF10 is cleared only after
                // this mapping.
                var containerDetailDatas = GenerateShippingContainerDetails(groupShippingContainerData.ToDictionary(k => containerDatas.First(f => f.SCONTAINER_UDF10 == k.Key), v => v.Select(s => s.PICK_ID).ToList()), spdList, sordList, sodList);
                string owner = LoginUser.UserID;
                // Without stock-up, new containers get grid ports, a converge location and a
                // completed converge status, and are inserted with their status rows. Otherwise
                // the existing containers are updated and only their details are inserted.
                if (!isNeedStockUp)
                {
                    foreach (var item in containerDatas)
                    {
                        SplitGridPort(item);
                        SetPickLocConverge(item, containerDetailDatas.Where(w => w.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID).ToList());
                        item.LOC_CONVERGE_STATUS = (decimal)ShippngContainerLocConvergeStatus.CompletedConverge.Ordinal();
                        // UDF10 served only as the matching key for the mapping above and is
                        // emptied before saving.
                        item.SCONTAINER_UDF10 = null;
                        AutoFillModelData(item);
                    }
                    _repo.BatchInsert(containerDatas.ToArray());
                    _repo.BatchInsert(containerStatusDatas.ToArray());

                    _repo.BatchInsert(containerDetailDatas.ToArray());
                }
                else
                {
                    containerDatas.ForEach(f =>
                    {
                        f.SCONTAINER_UDF10 = null;
                        _repo.Update(f);
                    });
                    _repo.BatchInsert(containerDetailDatas.ToArray());

                }
                _unitofWork.Commit();
                if (_isAutoConverge && containerDatas.Any())
                {
                    // One lock is taken per distinct converge location before any container is
                    // converged.
                    var lockWait = containerDatas.GroupBy(g => g.LOC_CONVERGE);
                    string op = "ShippingContainerLocConvergeCompleted";
                    decimal? whGid = null;
                    // The lock manager is disposed when the using block ends, after every
                    // container has been converged.
                    using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(op, null, whGid, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                        foreach (var item in lockWait)
                        {
                            quantumLockManager.Init(item.Key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                            quantumLockManager.Lock();
                        }
                        containerDatas.ForEach(f =>
                        {
                            _containerService.SetData(f);
                            _containerService.Converge();
                        });
                    }
                }

                // Task status is updated after the containers exist and before the deferred SQL
                // runs.
                UpdateTaskStatus();
                if (execSql.Any())
                {
                    var execSqlList = new List<string>();
                    var allSqlList = new List<string>();
                    // Splits every stored string on ';' and drops empty pieces, so trailing
                    // separators add no blank statements.
                    execSql.ForEach(f => allSqlList.AddRange(f.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)));
                    // More than 200 statements are regrouped into chunks of 200. For example, 450
                    // gives chunks of 200, 200 and 50. With exactly 400, the third Skip returns
                    // nothing and the loop stops.
                    if (allSqlList.Count > 200)
                    {
                        int chunkIndex = 0;
                        while (true)
                        {
                            var _data = allSqlList.Skip(chunkIndex * 200).Take(200).ToList();
                            if (_data.Count == 0)
                            {
                                break;
                            }
                            string sql = string.Join(";", _data.ToArray());
                            execSqlList.Add(sql);
                            if (_data.Count < 200)
                            {
                                break;
                            }
                            chunkIndex += 1;
                        }
                    }
                    else
                    {
                        // 200 or fewer statements go as a single batch.
                        execSqlList.Add(string.Join(";", allSqlList.ToArray()));
                    }
                    // Each chunk is sent as one ExecuteSqlRaw call inside the open transaction.
                    execSqlList.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                }

                _unitofWork.Commit();
                // Commits everything done since BeginTransaction: entity saves, container work and
                // raw SQL.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // A failure during rollback is only logged, so the original exception is the
                    // one rethrown.
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    LogEx.LogDebug(ex2.Message);
                }
                throw ex;
            }
            finally
            {
                transaction?.Dispose();
            }

            // Reached only when the transaction committed; it requests a wave status refresh for
            // the wave of _canPickTaskData.
            _outboundCommonMethod.AsyncUpdateWaveStatus(_canPickTaskData.WAVE_ID, _whModel);
        }
        /// <summary>
        /// Update wave status
        /// </summary>
        /// <param name="waveIds"></param>
        public void UpdateWaveStatus(params string[] waveIds)
        {
            // Passing no wave ids does nothing.
            if (waveIds.Length == 0) { return; }
            foreach (string item in waveIds)
            {
                // One asynchronous refresh is requested per id, in the given order, and duplicates
                // are not removed.
                _outboundCommonMethod.AsyncUpdateWaveStatus(item, _whModel);
            }
        }

    }
}
