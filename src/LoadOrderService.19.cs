/*
 * Edits and adds the lines of a load order inside a transaction, then pushes the loaded quantities
 * onto either shipping containers or shipping pick details, depending on IsContainerDetailType.
 * Both paths share state that Init(loadId) sets up, such as _loadOrder, so Init must run before
 * the existence and status checks and before the totals and status are recomputed. When setting
 * SYS-10096 is on, an OrderLoadingProcessor runs once per shipping order for lines whose loaded
 * quantity is positive. The batch entry point wraps the worker overload in its own transaction and
 * reports the outcome as SyncResult rows rather than throwing.
 */
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Repository;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum.ExportModule;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.MessageTemplate;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common.OrderInterception.OrderInterceptHandle;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.WebApi;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// Applies edited quantities to existing lines of one load order; the load id is taken from
        /// the first entry, so all entries are treated as belonging to that load.
        /// </summary>
        public void UpdateLoadDetail(List<LoadOrderDetailQueryDTO> loadDetailList)
        {
            if (loadDetailList == null || loadDetailList.Count <= 0)
            {
                throw new BusinessException(C.R("Outbound_000082"));
            }

            var loadId = loadDetailList.First().LOAD_ID;

            // A transaction is started only when none is open; otherwise transaction is null, the
            // ?. calls below do nothing, and the caller's transaction decides commit or rollback.
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.CurrentTransaction == null ? _unitofWork.DataContext.Database.BeginTransaction() : null)
            {
            try
            {
                Init(loadId);
                CheckExist();

                // Only loads in New or PartLoad state may be edited.
                CheckStatus(LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString());

                _loadOrderDetails =  _repo.GetByQuery<load_order_detail>(d => d.LOAD_ID == loadId,true,false);

                // Records each line's quantity before the DTO is mapped onto it, with null counted
                // as 0, so the processor step can tell which lines changed. Dictionary.Add throws
                // on a repeated LINE_ID in the input, which ends in the catch below.
                Dictionary<load_order_detail, decimal> loadOrderDetailMap = new Dictionary<load_order_detail, decimal>();
                List<load_order_detail> loadOrderDetails = new List<load_order_detail>();

                foreach (var detail in loadDetailList)
                {
                    var loadDetail = _loadOrderDetails.FirstOrDefault(d => d.LINE_ID == detail.LINE_ID);

                    if (loadDetail == null)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000083"), detail.LINE_ID));
                    }

                    loadOrderDetails.Add(loadDetail);
                    loadOrderDetailMap.Add(loadDetail, loadDetail.LOAD_QTY ?? 0);

                    // Map copies the DTO onto the tracked entity fetched above, so the status
                    // update and _repo.Update act on the same object that is held as a key in
                    // loadOrderDetailMap.
                    loadDetail = WmsAutoMapper.Mapper.Map(detail, loadDetail);

                    UpdateLoadOrderDetailStatus(loadDetail);

                    AutoFillModelData(loadDetail);
                    _repo.Update(loadDetail);

                }


                if (IsContainerDetailType)
                {
                    UpdateShippingContainer(loadOrderDetails);
                }
                else
                {
                    UpdateShippingPickDetail(loadOrderDetails);
                }

                if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
                {
                   
                        OrderLoadingProcessor process = _unity.Resolve<OrderLoadingProcessor>();

                        // Only lines whose quantity differs from the saved value are processed.
                        // Example: old 10 and new 6 goes to the update group; old 10 and new 0
                        // goes to the cancel group; old 10 and new 10 is skipped. A line whose
                        // quantity became null counts as changed but matches neither group.
                        var processDetails = loadOrderDetailMap.Where(n => n.Key.LOAD_QTY != n.Value).Select(n => n.Key).ToList();
                        if (processDetails.Count > 0)
                        {
                            var updateDetails = processDetails.Where(n => n.LOAD_QTY > 0).ToList();
                            // Lines are grouped by SHIPPING_ORDER_ID because the processor is
                            // given one order's lines before Exceute runs for that order.
                            foreach (var g in updateDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                            {
                                process.SetProcessData(g.ToList());
                                process.Exceute(g.Key);
                                process.UpdateShippingOrderDetailStatus();
                            }
                            var cancelDetails = processDetails.Where(n => n.LOAD_QTY == 0).ToList();
                            // Updates so far are saved within the transaction before any cancellation runs.
                            _unitofWork.Commit(true); 
                            foreach (var g in cancelDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                            {
                                process.SetProcessData(g.ToList());
                                process.Cancel(g.Key);
                            }


                        }

                   
                }

                    // Totals and status are recomputed after every line and the processor have
                    // run, then saved; the transaction, if it was opened here, is committed last.
                    UpdateLoadOrderTotalQty();

                    UpdateLoadOrderStatus(false);

                    _unitofWork.Commit(true);
                    transaction?.Commit();

            }
            catch (Exception ex)
            {
                _unitofWork.Reset();
                transaction?.Rollback();
                // Any error, including the business errors thrown above, is rethrown wrapped in
                // Outbound_000084 with the original message, after _unitofWork.Reset and the
                // rollback.
                throw new BusinessException(string.Format(C.R("Outbound_000084"), ex.Message));
            }
            }
        }

        /// <summary>
        /// Batch entry point that always opens its own transaction and turns a failure inside the
        /// worker into a failed SyncResult instead of an exception.
        /// </summary>
        public List<SyncResult> AddLoadOrderDetails(List<LoadOrderDetailQueryDTO> odDto,bool isCompleteLoad=false)
        {
            List<SyncResult> result = new List<SyncResult>();

            // A null list yields one failed result; an empty list is not handled here, and First
            // throws.
            if (odDto == null)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_000085") });
                return result;
            }

            var loadId = odDto.First().LOAD_ID;
            // The login user is read now because the operation log below is written on a
            // background task.
            var userInfo = UserContext.GetLoginUser();
            // preProcess, when set, runs before the transaction is opened.
            preProcess?.Exceute();
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    AddLoadOrderDetails(loadId, odDto,isCompleteLoad);
                    transaction.Commit();

                    result.Add(new SyncResult()
                    {
                        DATA_ID = _loadOrder.LOAD_ID,
                        IS_OK = "Y"
                    });
                    
                }
                catch (Exception ex)
                {
                    // A failure during reset or rollback is only logged at debug level, so the
                    // failed SyncResult is still returned.
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception exp) { LogEx.LogDebug(exp.Message); }

                    result.Add(new SyncResult()
                    {
                        DATA_ID = _loadOrder.LOAD_ID,
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("Outbound_000069"), _loadOrder.LOAD_ID, ex.Message)
                    });
                    LogEx.LogInfo("装车单" + loadId + "添加明细提交异常:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            // The warehouse config is resolved from the current scope and passed into the task;
            // the operation log is written whether the add succeeded or failed.
            var wh = _unity.Resolve<WHConfigQueryDTO>();
            ScopedTask.Run(taskUnity =>
            {
                OperationLog(new List<string> { loadId }, "OutboundInfoService_000410", wh, "LOAD_ORDER", true, true, userInfo);
            });
            
            return result;
        }

        /// <summary>
        /// Worker overload; it saves through the unit of work but leaves the database transaction
        /// to the caller.
        /// </summary>
        public void AddLoadOrderDetails(string loadId, List<LoadOrderDetailQueryDTO> odDto, bool isCompleteLoad)
        {
            if (odDto == null)
            {
                throw new ArgumentNullException(nameof(odDto));
            }

            Init(loadId);
            CheckExist();

            CheckStatus(LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString());

            // Repeated PICK_ID values in the input collapse to one, so each pick is turned into
            // load lines once.
            var pickIds = odDto.Select(p => p.PICK_ID).Distinct().ToList();

            // Setting SYS-10217 turns on a destination warehouse check for the picks.
            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10217"))
            {
                CheckLoadOrderDestWh(pickIds);
            }

            List<load_order_detail> loadOrderDetails;
            if (IsContainerDetailType)
            {
                loadOrderDetails = GenerateLoadOrderDetailByContainerDetail(pickIds,isCompleteLoad);
            }
            else
            {
                loadOrderDetails = GenerateLoadOrderDetailByPickDetail(pickIds, isCompleteLoad, odDto);
            }

            // PickDetails may be null here; in that case an empty list is passed to interception.
            var picks = PickDetails ?? new List<shipping_pick_detail>();

            InterceptOrder(picks);

            // Interception and the loading-flow check run before any processor or shipping update,
            // so a blocked order aborts the whole add.
            CheckOrderHasLoadFlow(loadOrderDetails);

            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
            {
                
                    OrderLoadingProcessor process = _unity.Resolve<OrderLoadingProcessor>();

                    // Lines with zero or null LOAD_QTY are left out of the processor step.
                    var processDetails = loadOrderDetails.Where(n => n.LOAD_QTY > 0).ToList();
                    if (processDetails.Count > 0)
                    {
                        foreach (var g in processDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                        {
                            process.SetProcessData(g.ToList());
                            process.Exceute(g.Key);
                        }
                    }
               
            }

            if (IsContainerDetailType)
            {
                UpdateShippingContainer(loadOrderDetails);
            }
            else
            {
                UpdateShippingPickDetail(loadOrderDetails);
            }
            // New lines are added to the context only after the shipping records are updated; the
            // totals and status are then recomputed with them.
            if (loadOrderDetails.Any())
                _unitofWork.DataContext.load_order_detail.AddRange(loadOrderDetails);

            additionalProcess?.Exceute(loadOrderDetails);
            UpdateLoadOrderTotalQty();

            UpdateLoadOrderStatus(false);

            _unitofWork.Commit(true);
        }


        /// <summary>
        /// Fills the shared orderInterceptionManager and dataProvide fields; the manager is
        /// initialised for the Outbound module before the provider is attached.
        /// </summary>
        private void InitOrderInterception()
        {
            orderInterceptionManager = _unity.Resolve<IOrderInterceptionManager>();
            dataProvide = _unity.Resolve<IOutboundProcessDataProvide>();
            orderInterceptionManager.Init(Module.Outbound);
            orderInterceptionManager.SetProvide(dataProvide);
        }



        /// <summary>
        /// Counts cases across the given lines: for each owner and SKU, the summed LOAD_QTY is
        /// divided by the case pack size and rounded up. Example: lines of 25 and 10 with a case
        /// pack of 12 give ceil(35 / 12) = 3 cases.
        /// </summary>
        decimal CalcPickCaseQty(List<load_order_detail> loadDetailList)
        {
            decimal result = 0;

            var skuService = _unity.Resolve<ISkuPackService>();
            foreach (var g in loadDetailList.GroupBy(n => n.OWNER_ID))
            {
                var skuIds = g.Select(n => n.SKU_ID).ToList();
                // SKUs are fetched once per owner through containerService rather than once per
                // line.
                var skuList = containerService.RegisterAndGetSku(g.Key, skuIds, skuService);
                foreach (var gSku in g.GroupBy(n => n.SKU_ID))
                {
                    var sku = skuList.FirstOrDefault(n => n.OWNER_ID == g.Key && n.SKU_ID == gSku.Key);
                    // A SKU that is not found is skipped and adds no cases.
                    if (sku == null) continue;
                    // The same skuService is re-initialised with each SKU's pack, so CasePack
                    // reflects the SKU currently being counted.
                    skuService.Init(sku.PACK_ID);
                    // With no case pack, or a pack quantity of 0, each unit counts as one case.
                    var caseRatio = skuService.CasePack?.PACK_QTY > 0 ? skuService.CasePack.PACK_QTY.Value : 1m;
                    var casePickQty = 0m;

                    foreach (var d in gSku)
                    {
                        casePickQty += d.LOAD_QTY ?? 0;
                    }

                    // Convert.ToInt32 throws on a case count beyond the int range.
                    result += Convert.ToInt32(Math.Ceiling(casePickQty / caseRatio));
                }

            }

            return result;
        }


        /// <summary>
        /// When setting SYS-10096 is on, every order of the load lines that has a shipping_process
        /// row must allow loading (IS_ORDER_LOADING "Y"), as the LPN load check does; orders with
        /// no such row pass.
        /// </summary>
        private void CheckOrderHasLoadFlow(List<load_order_detail> loadOrderDetails)
        {
            if (!CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
            {
                return;
            }
            // Duplicate order ids are removed, so each order's process rows are read once.
            var orderIds = loadOrderDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var processes = _repo.GetByQuery<shipping_process>(q => orderIds.Contains(q.ORDER_ID));
            // A single row not set to "Y" rejects the whole batch, with one message that does not
            // name the order.
            if (processes.Any(p => p.IS_ORDER_LOADING != "Y"))
            {
                throw new BusinessException(C.R("Outbound_000110"));
            }
        }
    }
}
