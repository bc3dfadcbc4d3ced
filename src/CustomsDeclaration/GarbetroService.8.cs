/*
 * Performs an LPN pick for a wave pick task inside one database transaction. It checks the
 * requested quantity, returns inventory, and runs allocation and then picking for each shipping
 * order. It then creates or reuses one shipping container per FCL_LOGO group. DoLpnPick calls
 * GenerateShippingContainer before GenerateShippingContainerStatus and passes its isExist flag
 * along, so new containers are inserted with a full status timeline while existing ones are only
 * updated. The methods share CanPickTaskDetails, _canPickTaskData, _whModel and the repository;
 * the wave status is refreshed only after the transaction commits.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.SP;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inventory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.Strategy.Outbound.Packaging;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Runs every write, up to and including UpdateTaskStatus, in one explicit transaction, so
        /// a failure at any step undoes the inventory return, picks and containers together.
        /// </summary>
        private void DoLpnPick()
        {
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The requested _pickQty may not exceed the summed PICKED_QTY of the pickable
                    // details; for example, a request for 12 against details of 5 and 5 is
                    // rejected. Sum skips null quantities.
                    if (_pickQty > CanPickTaskDetails.Sum(s => s.PICKED_QTY))
                    {
                        throw new BusinessException(
                            Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000017")
                            );
                    }
                    #region Process 和 成品一样

                    // Both processors get the same options object, so IsNotReloadDetail applies to
                    // allocation and picking alike.
                    var processOptions = new Common.Processor.ShippingOrderOptions
                    {
                        IsNotReloadDetail = true
                    };

                    var allocationProcessor = _unity.Resolve<Common.Processor.OrderProcessor.AllocationProcessor>();
                    var pickProcessor = _unity.Resolve<Common.Processor.OrderProcessor.PickProcessor>();

                    allocationProcessor.SetWavePickTask(true);
                    allocationProcessor.SetOptions(processOptions);
                    pickProcessor.SetOptions(processOptions);

                    // Registers the distinct pack IDs of the inventory rows with the pack service
                    // before Init is called for one of them inside the loop.
                    _skuPackService.Register(InvReadDatas.Select(s => s.PACK_ID).Distinct().ToList());

                    // Passes the first detail and the total picked quantity, with null treated as
                    // 0, to ReturnInvSql.
                    ReturnInvSql(CanPickTaskDetails.First(), CanPickTaskDetails.Sum(s => s.PICKED_QTY) ?? 0);

                    //重新生成子箱的PICK_ID
                    var Ids = new Queue<string>();

                    // Generates exactly one new pick ID per task detail; each detail dequeues one
                    // below, so the queue cannot run dry.
                    _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", CanPickTaskDetails.Count(), null, _whModel).ForEach(f =>
                    {
                        Ids.Enqueue(f);
                    });

                    // Read once from the first detail; its PACK_ID and KEY_LOT are applied to
                    // every detail of every shipping order.
                    var invReadData = GetInvReadData(CanPickTaskDetails.First());
                    List<shipping_order> shippingOrderDatas = new List<shipping_order>();
                    List<shipping_order_detail> shippingOrderDetailDatas = new List<shipping_order_detail>();
                    List<shipping_pick_detail> shippingPickDetailDatas = new List<shipping_pick_detail>();
                    // Groups details by shipping order because the processors execute against one
                    // order key at a time.
                    foreach (var shippingid in CanPickTaskDetails.GroupBy(g => g.SHIPPING_ORDER_ID))
                    {
                        List<ShippingPickDetailQueryDTO> datas = new List<ShippingPickDetailQueryDTO>();
                        foreach (var detail in shippingid)
                        {
                            _skuPackService.Init(invReadData.PACK_ID);
                            // Without a case pack there is no PACK_QTY or UOM_ID for the DTO, so
                            // the pick stops and reports the pack ID.
                            if (_skuPackService.CasePack == null)
                            {
                                throw new BusinessException(
                                    string.Format(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000016"), invReadData.PACK_ID)
                                    );
                            }

                            //分配数据更新
                            detail.PICK_ID = Ids.Dequeue();
                            // The new pick ID and Picked status are set on the task detail first,
                            // so the DTO below and the later container mapping see the new ID.
                            detail.PICK_STATUS = (decimal)OrderStatus.Picked;

                            // Feeds the picked quantity in as ALLOCATED_QTY with status New, so
                            // allocation re-creates the pick from what was actually taken; pack
                            // quantity and UOM come from the case pack, EA_UOM_ID from the each
                            // pack.
                            var shippingData = new ShippingPickDetailQueryDTO
                            {
                                WH_ID = _whModel.WH_GID,
                                SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = detail.ORDER_LINE_ID ?? 0,
                                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                OWNER_ID = detail.OWNER_ID,
                                SKU_ID = detail.SKU_ID,
                                SKU_NAME = detail.SKU_NAME,
                                ALLOCATED_QTY = detail.PICKED_QTY ?? 0,
                                PACK_ID = invReadData.PACK_ID,
                                PACK_QTY = _skuPackService.CasePack.PACK_QTY ?? 0,
                                UOM_ID = _skuPackService.CasePack.UOM_ID,
                                EA_UOM_ID = _skuPackService.EAPack.UOM_ID,
                                LOC = detail.PICK_LOC,
                                LOT = detail.LOT,
                                LPN_ID = detail.LPN_ID,
                                CASE_ID = detail.CASE_ID,
                                PICK_ID = detail.PICK_ID,
                                KEY_LOT = invReadData.KEY_LOT,
                                IS_LOAD = "Y",
                                IS_BIND_CONTAINER = "Y",
                                CARTON_TYPE = "PICK",
                            };
                            datas.Add(shippingData);
                        }
                        #region 进行分配和拣货
                        // Allocation must run first: the pick processor is fed the PickDetails
                        // produced by allocation for this order.
                        allocationProcessor.SetProcessData(datas);
                        allocationProcessor.Exceute(shippingid.Key);
                        pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                        pickProcessor.Exceute(shippingid.Key);

                        //添加拣货数据
                        shippingPickDetailDatas.AddRange(allocationProcessor.PickDetails);
                        // Collected across all orders so the container details can be built from
                        // the full set afterwards.
                        shippingOrderDatas.Add(pickProcessor.Order);
                        shippingOrderDetailDatas.AddRange(pickProcessor.AllDetails);
                        //业务状态更新
                        foreach (var wd in shippingid)
                        {
                            // Copies the order status produced by picking back onto each task
                            // detail of this shipping order.
                            wd.ORDER_STATUS_SC = pickProcessor.Order.ORDER_STATUS_SC;
                        }
                        #endregion

                    }

                    #endregion

                    #region 大箱相关
                    // One customer per FCL_LOGO, taken from the first detail in that group; this
                    // dictionary also fixes how many new containers are needed.
                    var customerInfos = CanPickTaskDetails.
                   GroupBy(g => g.FCL_LOGO).
                   ToDictionary(k => k.Key, v => new CustomerEditDTO()
                   {
                       CUSTOMER_ID = v.First().CUSTOMER_ID,
                       CUSTOMER_NAME = v.First().CUSTOMER_NAME
                   });

                    // Set by GenerateShippingContainer; it decides whether containers and status
                    // rows are inserted or were only updated.
                    bool isExist = false;
                    var containerDatas = this.GenerateShippingContainer(customerInfos, ShippingContainerStatus.Pick, ref isExist);
                    //大箱状态
                    var containerStatusDatas = this.GenerateShippingContainerStatus(containerDatas, ShippingContainerStatus.Pick, isExist);

                    // Maps each container to the pick IDs of its FCL_LOGO group by matching the
                    // SCONTAINER_UDF10 marker; First throws if no container carries a group's
                    // logo.
                    var containerDetailDatas = this.GenerateShippingContainerDetails
                    (
                        CanPickTaskDetails
                        .GroupBy(g => g.FCL_LOGO)
                        .ToDictionary(k => containerDatas.First(f => f.SCONTAINER_UDF10 == k.Key), v => v.Select(s => s.PICK_ID).ToList()
                    )
                        , shippingPickDetailDatas
                        , shippingOrderDatas
                        , shippingOrderDetailDatas);

                    var userId = LoginUser.UserID;

                    containerDatas.ForEach(item =>
                    {

                        // Each container gets its grid split and pick location convergence set,
                        // using only the detail rows that belong to it.
                        this.SplitGridPort(item);
                        this.SetPickLocConverge(item, containerDetailDatas.Where(w => w.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID).ToList(), null);

                        item.LOC_CONVERGE_STATUS = (decimal)ShippngContainerLocConvergeStatus.Done.Ordinal();

                        // SCONTAINER_UDF10 only served to match containers to FCL_LOGO groups; it
                        // is cleared before insert and commit.
                        item.SCONTAINER_UDF10 = null;


                        this.AutoFillModelData(item); 
                    });

                    // Existing containers and status rows were already passed to _repo.Update, so
                    // only new ones are inserted; detail rows are always new.
                    if (!isExist)
                    {
                        _repo.BatchInsert(containerDatas.ToArray());
                        _repo.BatchInsert(containerStatusDatas.ToArray());
                    }
                    _repo.BatchInsert(containerDetailDatas.ToArray());


                    // Saves the unit of work while the outer transaction stays open, so
                    // convergence and the task status update below see the saved rows but can
                    // still be rolled back.
                    this._unitofWork.Commit(true);

                    // Convergence runs per container only when auto-converge is on and at least
                    // one container exists.
                    if (_isAutoConverge && containerDatas.Any())
                    {
                        containerDatas.ForEach(f =>
                        {
                            _containerService.SetData(f);
                            _containerService.Converge();
                        });
                    }
                    #endregion

                    UpdateTaskStatus();

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failing rollback is only logged, so the exception that caused it is
                        // the one rethrown.
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }

            }

            // Reached only when the transaction committed, because every exception above is
            // rethrown.
            _outboundCommonMethod.AsyncUpdateWaveStatus(this._canPickTaskData.WAVE_ID, _whModel);
        }

        /// <summary>
        /// Returns new, uninserted containers, or loads and updates existing ones, and tells the
        /// caller which case applied through isExist.
        /// </summary>
        private List<shipping_container> GenerateShippingContainer(Dictionary<string, CustomerEditDTO> customers, int statusInt, ref bool isExist)
        {
            var cIds = new Queue<string>();

            var userid = LoginUser.UserID;
            // If even one detail lacks a container ID in WAVE_PICK_TASK_DETAIL_UDF10, new
            // containers are made for all groups; for example, logos A, A, B give two new IDs and
            // two containers.
            if (CanPickTaskDetails.Any(w => string.IsNullOrEmpty(w.WAVE_PICK_TASK_DETAIL_UDF10)))
            {
                this._nextNumberGenService.GenNextNumStr("SHIPPING_CONTAINER", CanPickTaskDetails.GroupBy(g => g.FCL_LOGO).Count(), null, _whModel).ForEach(f =>
                {
                    cIds.Enqueue(f);
                });

                isExist = false;
                // Builds one container per customer entry; the ID count equals the FCL_LOGO group
                // count, which is also the dictionary size.
                return customers.Select(s => new shipping_container
                {
                    SHIPPING_CONTAINER_ID = cIds.Dequeue(),
                    CUSTOMER_ID = s.Value.CUSTOMER_ID,
                    CUSTOMER_NAME = s.Value.CUSTOMER_NAME,
                    CONTAINER_CREATION_MODE = "20",
                    PICK_MODE = ShippingContainerCreateMode.RFPick,
                    STATUS = statusInt,
                    SCONTAINER_UDF1 = _canPickTaskData.TASK_ID,
                    SCONTAINER_UDF10 = s.Key,
                    CREATED_BY = userid,
                    CREATED_DATE = DateTime.Now,
                    UPDATED_BY = userid,
                    UPDATED_DATE = DateTime.Now
                }).ToList();
            }
            else
            {
                isExist = true;
                // Keyed by container ID; each key maps to the FCL_LOGO of the first detail that
                // carries it, and that logo is written back as the matching marker.
                var groupKeys = CanPickTaskDetails.GroupBy(g => g.WAVE_PICK_TASK_DETAIL_UDF10).ToDictionary(k => k.Key, v => v.First().FCL_LOGO);
                var containerIds = groupKeys.Keys.ToList();
                // In this branch the customers argument is not used; status and marker are set on
                // the loaded containers.
                var datas = this._repo.GetByQuery<shipping_container>(q => containerIds.Contains(q.SHIPPING_CONTAINER_ID), true, false);
                datas.ForEach(f =>
                {
                    f.STATUS = statusInt;
                    f.SCONTAINER_UDF10 = groupKeys[f.SHIPPING_CONTAINER_ID];
                    _repo.Update(f);
                });
                return datas;
            }
        }

        /// <summary>
        /// For existing containers, stamps the status row that equals statusInt and returns all
        /// loaded rows. Otherwise, builds a status timeline for each container from system codes.
        /// </summary>
        private List<shipping_container_status> GenerateShippingContainerStatus(List<shipping_container> containers, int statusInt, bool isExist = false)
        {
            var userid = LoginUser.UserID;
            if (isExist)
            {
                var containerIds = containers.Select(s => s.SHIPPING_CONTAINER_ID).ToList();
                var datas = this._repo.GetByQuery<shipping_container_status>(q => containerIds.Contains(q.ORDER_ID), true, false);
                // Only the row for the target status gets execution times; the caller does not
                // insert these rows because isExist is true.
                datas.Where(w => w.STATUS == statusInt).ForEach(f =>
                {
                    f.EXECUTE_B_DATE = DateTime.Now;
                    f.EXECUTE_E_DATE = DateTime.Now;
                    f.EXECUTE_BY = userid;
                    _repo.Update(f);
                });
                return datas;
            }
            else
            {
                #region 大箱的状态
                // Builds a template from the active SHIPPING_CONTAINER_STATUS codes in SEQ_NO
                // order; Convert.ToInt32 throws on a non-numeric code.
                SysCodeSetting syscode = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, _unity);

                var list = syscode.Details;

                var toEnqueue = new List<shipping_container_status>();
                foreach (var i in list.OrderBy(n => n.SEQ_NO))
                {
                    if ("Y".Equals(i.IS_ACTIVE))
                    {
                        var status = Convert.ToInt32(i.SYS_CODE);
                        // The partial statuses PartPick, PartReview and PartLoad are left out of
                        // the timeline.
                        if (!(new List<decimal> { (decimal)ShippingContainerStatus.PartPick, (decimal)ShippingContainerStatus.PartReview, (decimal)ShippingContainerStatus.PartLoad }).Contains(status))
                        {
                            var timeData = new shipping_container_status { SEQ_NO = i.SEQ_NO, STATUS = status, STATUS_NAME = i.SYS_CODE_DESCR_CH };

                            // Steps at or before the target status count as done; with a target of
                            // 20, a code of 10 is stamped and a code of 30 is not.
                            if (timeData.STATUS <= statusInt)
                            {
                                timeData.EXECUTE_B_DATE = DateTime.Now;
                                timeData.EXECUTE_E_DATE = DateTime.Now;
                                timeData.EXECUTE_BY = userid;
                            }
                            timeData.CREATED_BY = userid;
                            timeData.CREATED_DATE = DateTime.Now;
                            timeData.UPDATED_BY = userid;
                            timeData.UPDATED_DATE = DateTime.Now;

                            this.AutoFillModelData(timeData);
                            toEnqueue.Add(timeData);
                        }
                    }
                }
                var result = new List<shipping_container_status>();

                foreach (var i in containers)
                {
                    // The template is copied for each container so rows are not shared; 2
                    // containers and 5 template rows give 10 rows, each with its own ORDER_ID and
                    // GUID.
                    var containerdata = WmsAutoMapper.Mapper.Map<List<shipping_container_status>, List<shipping_container_status>>(toEnqueue);

                    containerdata.ForEach(f =>
                    {
                        f.ORDER_ID = i.SHIPPING_CONTAINER_ID;
                        f.GUID = CommonMethod.GenerateGUID();
                    });

                    result.AddRange(containerdata);
                }
                return result;
                #endregion
            }

        }
    }
}
