/*
 * Partial load order service that works on load orders through the repository, the unit of work
 * and the `_loadOrder` entity held by the service. It cancels billing invoices for a batch of load
 * orders under per-ID locks, with one database transaction per ID. It loads picked LPNs into a
 * load order after validating the pick details, and edits carrier, cabinet and UDF fields on
 * `_loadOrder` once `CheckExist` passes. It also counts shipping containers per load through the
 * load plan customers, and allocates seals after `AllocateStatus` succeeds. Most editing methods
 * write to `_loadOrder` and then call `AutoFillModelData` before `_unitofWork.Commit()` persists
 * the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Conversions;
using SCM.WMS7.Model.Repository;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.Repository;
using Log = Quantum.FrameWorkCore.Log;
using CommonModels = Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// Returns one `SyncResult` per entry in `ids`, in input order. A failure on one ID is
        /// recorded in its result and never stops the remaining IDs.
        /// </summary>
        public List<SyncResult> CancelInvoice(List<string> ids)
        {
            var result = new List<SyncResult>();
            // Every ID is locked under the shared "BatchBillingLoadOrderCharge" lock before any
            // work begins, and the `using` block releases them after the whole batch.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingLoadOrderCharge"))
            {
                lockManager.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(_unity));
                // The expiry grows with the batch size, so 3 IDs give 3 * 60000 = 180000.
                lockManager.SetExpireTime(ids.Count * 60000);
                ids.ForEach(f =>
                 {
                     // Lock keys are upper-cased, so "ld01" and "LD01" contend for the same lock.
                     lockManager.Init(f.ToUpper(), null,
                         FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                     lockManager.Lock();
                 });
                // All load orders are fetched in one query. The loop below only checks this list,
                // so IDs with no matching row fall through to the Outbound_000098 result.
                var loads = _repo.GetByQuery<load_order>(q => ids.Contains(q.LOAD_ID));
                foreach (var item in ids)
                {
                    var load = loads.Any(a => a.LOAD_ID == item);
                    if (load)
                    {
                        using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                var orderLoad = loads.First(f => f.LOAD_ID == item);
                                // Only orders already billed ("Y") can be cancelled. The
                                // `continue` leaves the transaction uncommitted, and it is
                                // disposed without any change. If an ID appears twice, the second
                                // pass sees the same entity already set to "N" and fails here.
                                if (orderLoad.IS_BILLING != "Y")
                                {
                                    result.Add(new SyncResult()
                                    {
                                        IS_OK = "N",
                                        ERROR_MSG = C.R("Outbound_000099"),
                                        DATA_ID = item
                                    });
                                    continue;
                                }
                                _billingService.DeleteBillingInvoice(item, "LoadOrder");
                                orderLoad.IS_BILLING = "N";
                                OperationLog(new List<string>() { item }, "OutboundInfoService_000409", "LOAD_ORDER", false);
                                // The unit of work is flushed first, then the explicit transaction
                                // is committed, so the invoice deletion, the flag change and the
                                // log are saved together.
                                _unitofWork.Commit();
                                trans.Commit();
                                // The deletion message goes out only after the commit succeeds, so
                                // a rolled-back cancellation sends nothing.
                                _billingService.SendMessageForDeleteBillingInvoice();
                                result.Add(new SyncResult()
                                {
                                    IS_OK = "Y",
                                    ERROR_MSG = C.R("Outbound_000100"),
                                    DATA_ID = item
                                });
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // The unit of work is reset before rollback, so pending
                                    // changes for this ID are not carried into the next ID's
                                    // commit. Errors during cleanup are only logged, so the
                                    // original exception message still reaches the result.
                                    _unitofWork.Reset();
                                    trans.Rollback();
                                }
                                catch (Exception exp)
                                {
                                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(exp.Message);
                                }
                                result.Add(new SyncResult()
                                {
                                    IS_OK = "N",
                                    ERROR_MSG = ex.Message,
                                    DATA_ID = item
                                });
                            }
                        }
                        continue;
                    }
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = C.R("Outbound_000098"),
                        DATA_ID = item
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Runs `OperationLog` on a scoped background task instead of the caller's thread.
        /// </summary>
        public void OperationLogAsync(List<string> loadOrderIds, string type, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, CommonModels.DTO_LOGIN_USER_INFO user = null)
        {
            // The warehouse task context is captured from `_unity` on the calling thread. Inside
            // the task, `SetTaskContext` restores it before the work context is read and passed to
            // `OperationLog`.
            var task = new TaskContextWithWh(_unity);
            ScopedTask.Run((taskUnity) =>
            {
                task.SetTaskContext();
                var wmsUnity = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                OperationLog(loadOrderIds, type, operationType, isCommit, isSuccess, user, wmsUnity);

            });

        }
        /// <summary>
        /// 设置认否执行运输相关处理(排除装载订单中的admin订单)
        /// </summary>
        /// <param name="includeTransfer">包含执行运输</param>
        /// <returns></returns>
        public ILoadOrderService SetLoadTransfer(bool includeTransfer)
        {
            // Returns the same instance, so the call can be chained before other service calls.
            _includeTransfer = includeTransfer;
            return this;
        }

        /// <summary>
        /// 当前装载信息
        /// </summary>
        /// <returns>当前装载信息编辑DTO</returns>
        public LoadOrderEditDTO GetNowLoadOrder()
        {
            var data = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.load_order, SCM.WMS7.DTO.Edit.LoadOrderEditDTO>(_loadOrder);
            // Counts distinct LPNs among the order's detail rows, so an LPN spread over several
            // detail lines counts once.
            data.TOTAL_LOAD_LPN_QTY = _repo
                .GetQueryableByQuery<load_order_detail>(q => q.LOAD_ID == data.LOAD_ID)
                .Select(s => s.LPN_ID).Distinct().Count();
            return data;
        }

        /// <summary>
        /// Reuses an open load order if one exists, otherwise creates a new one. An empty VIN is
        /// rejected.
        /// </summary>
        public LoadOrderEditDTO SearchCreateLoadOrder(string vinNumber, string loadMode)
        {
            if (string.IsNullOrEmpty(vinNumber))
            {
                throw new BusinessException(C.R("Outbound_000104"));
            }

            // Only orders in New or PartLoad status with the same VIN and load mode are reused. If
            // several match, the first returned is used.
            var status = new List<string> { LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString() };
            var loads = _repo.GetByQuery<SCM.WMS7.Model.Models.load_order>(q => q.VIN_NUMBER == vinNumber && q.LOAD_MODE == loadMode && status.Contains(q.LOAD_STATUS));
            if (loads != null && loads.Any())
            {
                var data = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.load_order, SCM.WMS7.DTO.Edit.LoadOrderEditDTO>(loads.First());
                data.TOTAL_LOAD_LPN_QTY = _repo
                    .GetQueryableByQuery<load_order_detail>(q => q.LOAD_ID == data.LOAD_ID)
                    .Select(s => s.LPN_ID).Distinct().Count();
                return data;
            }

            // No open order exists, so a New order with zero LPNs is built and passed to
            // `AddLoadOrder`.
            var loadData = new LoadOrderEditDTO()
            {
                VIN_NUMBER = vinNumber,
                LOAD_STATUS = LoadOrderStatus.New.ToString(),
                LOAD_MODE = loadMode,
                TOTAL_LOAD_LPN_QTY = 0
            };
            AddLoadOrder(loadData);
            return loadData;
        }

        /// <summary>
        /// Adds the unloaded pick details of an LPN to a load order, and optionally sets the
        /// carrier, inside one transaction.
        /// </summary>
        public void LoadingByPickLpn(string loadid, string lpn, string carrierId)
        {
            List<LoadOrderDetailQueryDTO> datas = null;
            // Validation runs before the transaction opens, so a rejected LPN throws without
            // starting any database work.
            CheckPickLpn(lpn, ref datas);
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    string carrierName = null;
                    // An empty `carrierId` skips the lookup. Otherwise the ID and name are
                    // replaced with the stored carrier values, or a `BusinessException` is thrown
                    // if no carrier exists.
                    CheckCarrier(ref carrierId, ref carrierName);
                    if (datas != null)
                    {
                        AddLoadOrderDetails(loadid, datas, true);
                    }
                    // The carrier fields on `_loadOrder` are written only when a carrier was
                    // supplied. With no carrier, only the details added above are committed.
                    if (!string.IsNullOrEmpty(carrierId))
                    {
                        _loadOrder.CARRIER_ID = carrierId;
                        _loadOrder.CARRIER_NAME = carrierName;
                        _repo.Update(_loadOrder);
                        _unitofWork.Commit();
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception exp)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(exp.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Both parameters are `ref` so the caller receives the carrier ID and name as stored on
        /// the carrier record.
        /// </summary>
        private void CheckCarrier(ref string carrierId, ref string carrierName)
        {
            if (!string.IsNullOrEmpty(carrierId))
            {
                var carrierData = _repo.GetByID<Model.Models.carrier>(carrierId);
                if (carrierData == null)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000105"), carrierId));
                }
                carrierId = carrierData.CARRIER_ID;
                carrierName = carrierData.CARRIER_NAME;
            }
        }

        public void UpdateUdf(SCM.WMS7.DTO.Api.UDFSettingDTO udfSetting)
        {
            CheckExist();

            // Copies the UDF settings onto `_loadOrder` with the "LOAD_" prefix. Nothing is
            // committed here, so the caller must commit.
            DTO.AutoMapper.Extend(_loadOrder, udfSetting, "LOAD_");
            AutoFillModelData(_loadOrder);
        }

        /// <summary>
        /// Rejects the LPN unless it has pick details that can be loaded, and returns their
        /// PICK_IDs through `datas`.
        /// </summary>
        private void CheckPickLpn(string lpn, ref List<LoadOrderDetailQueryDTO> datas)
        {
            if (string.IsNullOrEmpty(lpn))
            {
                throw new BusinessException(C.R("Outbound_000106"));
            }
            // Only pick details whose target LPN matches and whose status is Picked are
            // considered. None found gives Outbound_000107.
            var details = _repo.GetByQuery<shipping_pick_detail>(q => q.TO_LPN_ID == lpn && q.ORDER_STATUS_SC == OrderStatus.Picked);
            if (details == null || !details.Any())
            {
                throw new BusinessException(C.R("Outbound_000107"));
            }

            // Details already flagged IS_LOAD = "Y" are excluded. If every detail is already
            // loaded, Outbound_000108 is thrown.
            var pickDatas = details.Where(f => f.IS_LOAD != "Y").ToList();
            if (pickDatas == null || !pickDatas.Any())
            {
                throw new BusinessException(C.R("Outbound_000108"));
            }
            var grps = pickDatas.GroupBy(g => g.SHIPPING_ORDER_ID);
            var orderIds = grps.Select(s => s.Key).Distinct().ToList();
            // If any shipping order behind these picks is cancelled, the whole LPN is rejected and
            // the message lists the IDs joined by commas.
            var shippingOrders = _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && q.IS_CANCEL == "Y");
            if (shippingOrders != null && shippingOrders.Any())
            {
                throw new BusinessException(string.Format(C.R("Outbound_000109"),
                    string.Join(",", shippingOrders.Select(s => s.SHIPPING_ORDER_ID).ToArray())));
            }

            // When system setting SYS-10096 is on, each order's shipping_process row must have
            // IS_ORDER_LOADING = "Y". Orders with no process row are let through.
            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10096"))
            {
                foreach (var item in grps)
                {
                    var order = _repo.Get<shipping_process>(q => q.ORDER_ID == item.Key);
                    if (order != null && order.IS_ORDER_LOADING != "Y")
                    {
                        throw new BusinessException(C.R("Outbound_000110"));
                    }
                }
            }

            // Only PICK_ID is filled. The remaining detail data is left for `AddLoadOrderDetails`
            // to resolve.
            datas = pickDatas.Select(s => new LoadOrderDetailQueryDTO()
            {
                PICK_ID = s.PICK_ID
            }).ToList();
        }

        /// <summary>
        /// Maps each load ID to the number of shipping containers in Review or Load status that
        /// belong to that load's plan customers.
        /// </summary>
        public Dictionary<string, decimal> GetCustomerContainerQty(List<string> loadIds)
        {
            var plans = _repo.GetQueryableByQuery<Model.Models.load_plan_detail>(n => loadIds.Contains(n.LOAD_ID)).ToList();
            var customIds = plans.Select(p => p.CUSTOMER_ID).Distinct().ToList();
            // Containers are matched by customer and status only, not by load. For example, if
            // load L1 plans customers A and B, with 2 matching containers for A and 1 for B, L1
            // maps to 3.
            var containers = _repo.GetByQuery<Model.Models.shipping_container>(n => customIds.Contains(n.CUSTOMER_ID) &&
            (n.STATUS == ShippingContainerStatus.Review || n.STATUS == ShippingContainerStatus.Load));
            // Loads with no load_plan_detail rows get no group here, so they are missing from the
            // returned dictionary rather than mapped to 0.
            var loadPlans = plans.GroupBy(p => p.LOAD_ID).ToDictionary(p => p.Key, v => v.Select(p => p.CUSTOMER_ID).Distinct().ToList());

            Dictionary<string, decimal> loadAndCustomQty = new Dictionary<string, decimal>();
            foreach (var loadGrp in loadPlans)
            {
                var loadQty = containers.Count(p => loadGrp.Value.Contains(p.CUSTOMER_ID));
                loadAndCustomQty.Add(loadGrp.Key, loadQty);
            }

            return loadAndCustomQty;
        }

        /// <summary>
        /// 更新运输,保险金额等信息
        /// </summary>
        /// <param name="carrierInfo">运输信息DTO</param>
        public void UpdateCarrierInfo(LoadOrderCarrierInfoEditDTO carrierInfo)
        {
            CheckExist();
            // Passes the Load, PartShipped and Shipped statuses to `CheckStatus` before any field
            // is changed.
            CheckStatus(new[] { LoadOrderStatus.Load.ToString(), LoadOrderStatus.PartShipped.ToString(), LoadOrderStatus.Shipped.ToString() });

            // Validation runs before any assignment, so a negative amount leaves `_loadOrder`
            // unchanged.
            CheckInsuredAmount(carrierInfo.INSURED_AMOUNT);

            // The four carrier fields are overwritten as given, including with null values.
            _loadOrder.TOTAL_LOAD_CASE_QTY = carrierInfo.TOTAL_LOAD_CASE_QTY;
            _loadOrder.TOTAL_GROSS_WGT = carrierInfo.TOTAL_GROSS_WGT;
            _loadOrder.TRANSPORT_MODE = carrierInfo.TRANSPORT_MODE;
            _loadOrder.INSURED_AMOUNT = carrierInfo.INSURED_AMOUNT;

            AutoFillModelData(_loadOrder);
            _unitofWork.Commit();
        }
        /// <summary>
        /// 更新通知TMS,上柜信息
        /// </summary>
        /// <param name="noticeCabinetInfo">通知TMS,上柜信息DTO</param>
        public void UpdateNoticeCabinet(LoadOrderNoticeCabinetEditDTO noticeCabinetInfo)
        {
            CheckExist();
            _loadOrder.LOAD_UDF1 = noticeCabinetInfo.LOAD_UDF1;
            // `LOAD_UDF1` is copied as is, and `LOAD_UDF2` is stored as the string form of the DTO
            // value.
            _loadOrder.LOAD_UDF2 = noticeCabinetInfo.LOAD_UDF2.ToString();
            AutoFillModelData(_loadOrder);
            _unitofWork.Commit();
            // The order is committed before the background task starts, and exceptions thrown
            // while starting the task are only logged.
            try
            {
                new TaskContextWithWh(_unity).RunAsync(taskUnity =>
                {

                    // The task reads the service's `_loadOrder` field when it runs, so it checks
                    // again that the field is still set.
                    if (_loadOrder == null)
                    {
                        return;
                    }

                    var loadId = _loadOrder.LOAD_ID.ToString();

                    var loadOrder = _loadOrder;

                    // The token comes from the user session first, with the task identity's Ssid
                    // as the fallback. The client IP is taken as IPv4 when an HTTP context is
                    // available.
                    loadOrder.AuthKey = Quantum.FrameWorkCore.UserSession.UserContext.GetToken() ?? taskUnity.Identity?.Ssid;
                    loadOrder.LangId = taskUnity.User?.LANG;
                    loadOrder.LoginUserID = taskUnity.UserId;
                    loadOrder.Ip = Quantum.FrameWorkCore.BaseClass.ServiceLocator.HttpContext?.Connection?.RemoteIpAddress?.MapToIPv4().ToString();

                });
            }
            catch (Exception ex)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 更新柜子信息
        /// </summary>
        /// <param name="cabinetInfo">柜子信息DTO</param>
        public void UpdateCabinet(LoadOrderCabinetEditDTO cabinetInfo)
        {
            CheckExist();
            _loadOrder.VIN_NUMBER = cabinetInfo.VIN_NUMBER;
            _loadOrder.LD_CONTAINER = cabinetInfo.LD_CONTAINER;
            _loadOrder.DRIVER_NAME = cabinetInfo.DRIVER_NAME;
            _loadOrder.DRIVER_TEL = cabinetInfo.DRIVER_TEL;
            _loadOrder.LOAD_UDF5 = cabinetInfo.LOAD_UDF5;
            _loadOrder.LOAD_UDF6 = cabinetInfo.LOAD_UDF6;
            _loadOrder.LOAD_UDF10 = cabinetInfo.LOAD_UDF10;
            AutoFillModelData(_loadOrder);

            #region 保存工作单信息
            // Besides the load order fields, the ZCZBZL value is saved as a JSON UDF record. The
            // record is keyed by load ID, the query DTO's type name and the login user's TTID.
            var type = Quantum.FrameWorkCore.WebUI.Base.GetOraModelAssemblyByShort(typeof(LoadOrderQueryDTO));
            var ttid = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().TTID;
            var udfValue = new
            {
                ZCZBZL = cabinetInfo.ZCZBZL
            };
            var udfrecord = new SCM.Configration.DTO.Udf.UdfRecordQueryDTO
            {
                RecordID = cabinetInfo.LOAD_ID,
                TypeName = type,
                TTID = ttid,
                RecordValue = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(udfValue)
            };
            // The UDF record is saved through the configuration client before
            // `_unitofWork.Commit()`, so it is stored even if the later commit fails.
            SCMConfigrationClinet.GetInstance().SaveUdfRecord(udfrecord);
            #endregion

            _unitofWork.Commit();
        }

        /// <summary>
        /// 确认柜子一切OK
        /// </summary>
        /// <param name="loadId">装货单Id</param>
        public void ConfirmCabinet(string loadId)
        {
            CheckExist();
            // Marks the cabinet as confirmed on `_loadOrder`. The order is taken from the service
            // state rather than from the parameter.
            _loadOrder.PUT_ARK = "Y";
            AutoFillModelData(_loadOrder);
            _unitofWork.Commit();

        }

        private void CheckInsuredAmount(decimal? insuredAmount)
        {
            // A null amount passes, because a lifted comparison with null is false. Only values
            // below zero throw.
            if (insuredAmount < 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]必须大于等于0"), C.R("INSURED_AMOUNT"), insuredAmount));
            }
        }

        public List<LoadSealQueryDTO> GetLoadSealQueryDTOs(SearchParameters seachParameters)
        {
            // Returns one page of seals as selected by the search parameters, mapped to query
            // DTOs.
            var data = _repo.GetByPage<load_seal>(seachParameters).ToList();
            return WmsAutoMapper.Mapper.Map(data, new List<LoadSealQueryDTO>());
        }

        public List<SyncResult> AutoAllocationSeal(string LoadID, string Lines)
        {
            // Runs the status check first. If any result is "N", the whole result list is returned
            // and no seals are allocated.
            List<SyncResult> result = AllocateStatus(LoadID, "");

            var check = result.FirstOrDefault(d => d.IS_OK == "N");
            if (check != null)
            {
                return result;
            }

            // The data of the first successful result is passed on to `Allocation`.
            var resultData = result.FirstOrDefault(d => d.IS_OK == "Y").DATA;

            // Called before `Allocation`, so the TMS seal setting is in place when seals are
            // assigned.
            SetIsUseingTmsSeal();

            dynamic SealEntities = Allocation(LoadID, resultData);
            // The allocated seals are committed in one unit-of-work commit, and `Allocation`'s
            // result is returned as the list of sync results.
            _unitofWork.Commit();
            return SealEntities;

        }

    }
}
