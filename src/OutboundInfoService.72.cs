/*
 * Creates or updates outbound wave headers and attaches shipping orders to a wave, reporting each
 * outcome as SyncResult rows with IS_OK "Y" or "N" rather than letting exceptions escape. SaveWave
 * fills in header defaults, resolves carrier and print point names, and inserts or updates the
 * wave row; a new wave also gets a set of wave_status step rows. SaveWaveDetail checks that the
 * wave is still New, validates each requested order, writes numbered wave_detail lines, and after
 * committing refreshes execution results and per-order wave status. Both methods resolve
 * repositories and a unit of work from a Unity container and open a transaction on that unit of
 * work's DbContext, so the Commit(true) saves run inside it. CheckShippingOrdersIsExistsWave is
 * the pre-check SaveWaveDetail uses to reject orders already placed in a wave.
 */
using SCM.Contract.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 波次管理服务类
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        public List<WMS7.DTO.Other.SyncResult> SaveWave(WaveEditDTO waveDto, string whid = "")
        {
            #region 参数解析

            // Sequence number for the extra stockup status row; 15 puts it between the rows keyed
            // "10" and "20".
            var stockStart = 15;
            var res = new List<SyncResult>();
            // The container is chosen by whid, and every service and repository below comes from
            // it, so they all share one unit of work and one DbContext.
            var unityContainer = UnityTool.GetUnityContainer(whid);
            var outboundFunction = unityContainer.Resolve<OutboundFunction>();
            var waveRepo = unityContainer.Resolve<CrudRepository<wave>>();
            var nextNumGenService = unityContainer.Resolve<NextNumGenService>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            CarrierEditDTO carrierModel = null;
            PrintPointEditDTO printModel = null;
            var carrierService = unityContainer.Resolve<ICarrierService>();
            var basedataService = unityContainer.Resolve<IBaseDataServiceEx>();
            var loginUser = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            // The transaction is opened on the same DbContext that unitOfWork.Commit saves
            // through, so the header and status rows commit or roll back together.
            var tran = unitOfWork.DataContext.Database.BeginTransaction();

            #endregion
            try
            {
                #region 波次头表

                // A missing ID is drawn from the "WAVE" number sequence, so a blank ID always
                // creates a new wave and never updates an existing one.
                if (string.IsNullOrEmpty(waveDto.WAVE_ID))
                    waveDto.WAVE_ID = nextNumGenService.GenNextNumStr("WAVE");
                if (string.IsNullOrEmpty(waveDto.WAVE_STATUS_SC))
                    waveDto.WAVE_STATUS_SC = OrderStatus.New.ToString();
                // Empty flags default to "N", so the stored header never holds null or empty
                // values for these four Y/N fields.
                waveDto.IS_ALLOCATE_WAYBILL = string.IsNullOrEmpty(waveDto.IS_ALLOCATE_WAYBILL) ? "N" : waveDto.IS_ALLOCATE_WAYBILL;
                waveDto.IS_PRINT_ORDERDETAIL = string.IsNullOrEmpty(waveDto.IS_PRINT_ORDERDETAIL) ? "N" : waveDto.IS_PRINT_ORDERDETAIL;
                waveDto.IS_PRINT_ORDERINVOICE = string.IsNullOrEmpty(waveDto.IS_PRINT_ORDERINVOICE) ? "N" : waveDto.IS_PRINT_ORDERINVOICE;
                waveDto.IS_PRINT_WAYBILL = string.IsNullOrEmpty(waveDto.IS_PRINT_WAYBILL) ? "N" : waveDto.IS_PRINT_WAYBILL;
                // Both lookups run when either ID is given. The DTO is overwritten only when a
                // record is found, which replaces the ID with the stored one and fills in the
                // display name.
                if (!string.IsNullOrEmpty(waveDto.CARRIER_ID) || !string.IsNullOrEmpty(waveDto.PRINT_POINT_ID))
                {
                    carrierModel = carrierService.GetCarrierEditDTOById(waveDto.CARRIER_ID);
                    printModel = basedataService.GetEditModel<print_point, PrintPointEditDTO>(waveDto.PRINT_POINT_ID);
                    if (carrierModel != null)
                    {
                        waveDto.CARRIER_ID = carrierModel.CARRIER_ID;
                        waveDto.CARRIER_NAME = carrierModel.CARRIER_NAME;
                    }
                    if (printModel != null)
                    {
                        waveDto.PRINT_POINT_ID = printModel.PRINT_POINT_ID;
                        waveDto.PRINT_POINT_NAME = printModel.PRINT_POINT_NAME;
                    }
                }
                var wHaveInDB = false;
                // If a wave with this ID already exists, this is an update; otherwise a new wave
                // is inserted and its status steps are seeded.
                wave model = waveRepo.GetByID(waveDto.WAVE_ID);
                if (model != null)
                {
                    // On update the whole DTO is mapped onto the tracked entity, so any DTO field
                    // left empty overwrites the stored value.
                    WmsAutoMapper.Mapper.Map(waveDto, model);
                    AutoFillModelData(model);
                    CommonMethod.ConvertNULL(model, true);
                    waveRepo.Update(model);
                }
                else
                {
                    wHaveInDB = true;
                    model = new wave();
                    // TASK_ISSUE_MARK is defaulted only for new waves; an update keeps whatever
                    // the DTO carries.
                    if (string.IsNullOrEmpty(waveDto.TASK_ISSUE_MARK))
                        waveDto.TASK_ISSUE_MARK = "N";
                    WmsAutoMapper.Mapper.Map(waveDto, model);
                    AutoFillModelData(model);
                    CommonMethod.ConvertNULL(model, true);
                    waveRepo.Insert(model);
                    var statuList = new List<wave_status>();
                    // Walks the "OrderStatus" system codes and builds one wave_status row for each
                    // code accepted below.
                    foreach (var status in CommonMethod.GetSysCodeDictonary("OrderStatus", unityContainer))
                    {
                        // For ORDER or STORE stockup modes, reaching key "20" also adds a stockup
                        // step with SEQ_NO 15. For example, keys 10 to 60 then give rows sequenced
                        // 10, 15, 20, 30, 40, 50, 60.
                        if (model.WAVE_STOCKUP_MODE == "ORDER" || model.WAVE_STOCKUP_MODE == "STORE")
                        {
                            if (status.Key == "20")
                            {
                                var stocup = new wave_status();
                                stocup.GUID = Guid.NewGuid().ToString("N");
                                stocup.SEQ_NO = stockStart;
                                stocup.STATUS = OrderOptionStep.Stockup;
                                stocup.STATUS_NAME = C.R("OutboundInfoService_000187");
                                stocup.WAVE_ID = model.WAVE_ID;
                                stocup.WH_ID = wh?.WH_GID ?? string.Empty;
                                AutoFillModelData(stocup);
                                statuList.Add(stocup);
                            }
                        }
                        // Only these six keys produce step rows; any other OrderStatus code is
                        // skipped.
                        if (new string[] { "10", "20", "30", "40", "50", "60" }.Contains(status.Key))
                        {
                            var stepStatus = new wave_status();
                            stepStatus.GUID = Guid.NewGuid().ToString("N");
                            // SEQ_NO and STATUS both come from the key, so key "30" gives SEQ_NO
                            // 30 and STATUS 30.
                            stepStatus.SEQ_NO = Convert.ToDecimal(status.Key);
                            stepStatus.STATUS = Int32.Parse(status.Key);
                            stepStatus.STATUS_NAME = status.Value;
                            stepStatus.WAVE_ID = model.WAVE_ID;
                            stepStatus.WH_ID = wh?.WH_GID ?? string.Empty;
                            // The "10" step counts as done at creation: it records the current
                            // user and the same moment as its begin and end time.
                            if (status.Key == "10")
                            {
                                stepStatus.EXECUTE_BY = loginUser.UserID;
                                stepStatus.EXECUTE_B_DATE = DateTime.Now;
                                stepStatus.EXECUTE_E_DATE = DateTime.Now;
                            }
                            AutoFillModelData(stepStatus);
                            statuList.Add(stepStatus);
                        }
                    }
                    if (statuList.Count > 0)
                    {
                        unitOfWork.DataContext.wave_status.AddRange(statuList);
                    }
                }
                // Saving through the unit of work comes before committing the transaction, so the
                // saved changes are part of the transaction when it commits.
                unitOfWork.Commit(true);
                tran.Commit();

                res.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveDto.WAVE_ID,
                    DATA_LINE_ID = "",
                    IS_OK = "Y",
                    ERROR_MSG = C.R("ReviewService_000016"),
                });

                // Logging runs after the commit; if it throws, the catch still calls Rollback on
                // an already committed transaction.
                OperationLog(new List<string>() { waveDto.WAVE_ID }, wHaveInDB ? "OutboundInfoService_000433" : "OutboundInfoService_000434", "WAVE");


            }
            catch (Exception ex)
            {
                // Any failure from the lookups, mapping or saves lands here, and the caller gets
                // one "N" row with the exception message added.
                tran.Rollback();
                res.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveDto.WAVE_ID,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + ex.Message,
                });
            }
            #endregion
            finally
            {
                tran.Dispose();
            }
            return res;
        }
        /// <summary>
        /// Call this only for a wave that still has status New. shippingorderids is a
        /// comma-separated list of order IDs.
        /// </summary>
        public List<WMS7.DTO.Other.SyncResult> SaveWaveDetail(string waveid, string shippingorderids)
        {
            var res = new List<SyncResult>();
            // Empty entries are removed, so "A,,B" yields A and B. Repeated IDs are kept and
            // rejected later in the loop.
            var listKey = shippingorderids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var unityContainer = UnityTool.GetUnityContainer();
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            var outboundFunction = unityContainer.Resolve<OutboundFunction>();
            var service = unityContainer.Resolve<OutboundCommonMethod>();
            var waveRepo = unityContainer.Resolve<CrudRepository<wave>>();
            var waveDetailRepo = unityContainer.Resolve<CrudRepository<wave_detail>>();
            var orderRepo = unityContainer.Resolve<CrudRepository<shipping_order>>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var tran = unitOfWork.DataContext.Database.BeginTransaction();
            var tranCommitted = false;
            try
            {
                #region 波次
                var wave = waveRepo.GetByID(waveid);
                // Waves that have moved past New are refused with a single "N" row, and nothing is
                // written.
                if (wave.WAVE_STATUS_SC != OrderStatus.New.ToString())
                {
                    res.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = wave.WAVE_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("OutboundInfoService_000268")),
                    });
                    return res;
                }

                #endregion
                var waveDetails = new List<wave_detail>();
                // All requested orders are loaded in one query; the loop then looks them up in
                // memory.
                var allOrders = orderRepo.GetByQuery(n => listKey.Contains(n.SHIPPING_ORDER_ID));
                // If any loaded order already has IS_WAVE "Y", this throws, and the catch rolls
                // back and returns one "N" row for the whole call.
                CheckShippingOrdersIsExistsWave(allOrders);
                //当前操作的id
                string act_id = Guid.NewGuid().ToString("N");
                // New lines continue after the wave's highest LINE_ID. If Max gives null,
                // numbering starts at 1; if the highest is 3, new lines get 4, 5, and so on.
                decimal? maxLineId = waveDetailRepo.GetByQuery(q => q.WAVE_ID == waveid).Max(m => m.LINE_ID);
                decimal dlineId = maxLineId.GetValueOrDefault();

                #region 装入波次

                dlineId += decimal.One;
                foreach (var orderid in listKey)
                {
                    // A repeated ID in the input gets an "N" row, and only its first occurrence is
                    // kept.
                    if (waveDetails.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderid) != null)
                    {
                        res.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = orderid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000269"), orderid),
                        });
                        continue;
                    }

                    var order = allOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderid);
                    if (order == null)
                    {
                        res.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = orderid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000270"), orderid),
                        });
                        continue;
                    }
                    // Cancelled or closed orders are refused but do not stop the other orders.
                    if (order.ORDER_STATUS_SC == CommonStatus.Cancelled || order.ORDER_STATUS_SC == CommonStatus.Closed)
                    {
                        res.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = orderid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000271"), orderid),
                        });
                        continue;
                    }
                    order.WAVE_ACTION_ID = act_id;
                    order.WAVE_ID = wave.WAVE_ID;
                    orderRepo.Update(order);
                    wave_detail detail = new wave_detail();
                    detail.WH_ID = wh?.WH_GID ?? string.Empty;
                    detail.WAVE_ID = waveid;
                    detail.SHIPPING_ORDER_ID = orderid;
                    detail.LINE_ID = dlineId;
                    AutoFillModelData(detail);
                    waveDetails.Add(detail);
                    // The line number moves on only for accepted orders, so rejected IDs leave no
                    // gaps in LINE_ID.
                    dlineId++;
                    //生成订单操作记录
                    service.ShippingOrderOperationNew(orderid, string.Empty, "OutboundInfoService_000019", string.Empty, "OutboundInfoService_000272", unityContainer, unitOfWork, operationType: "WAVE");
                }

                #endregion
                // If no order was accepted, nothing is saved or committed, no success row is
                // added, and the transaction is only disposed in finally.
                if (waveDetails.Count > 0)
                {
                    // Stockup detail rows are matched against the full requested ID list and given
                    // this wave's ID.
                    var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(n => listKey.Contains(n.SHIPPING_ORDER_ID));
                    stockupDetails?.ForEach(n => n.WAVE_ID = waveid);
                    unitOfWork.DataContext.wave_detail.AddRange(waveDetails);
                    unitOfWork.Commit(true);
                    // The commit comes before UpdateWaveExecRes and UpdateWaveStatus, so those run
                    // after the transaction and a failure in them does not roll it back.
                    tran.Commit();
                    tranCommitted = true;

                    outboundFunction.UpdateWaveExecRes(act_id);
                    // UpdateWaveStatus is called for every requested ID, outside the committed
                    // transaction.
                    foreach (string key in listKey)
                    {
                        service.UpdateWaveStatus(key, "");
                    }

                    // The success row is added only when no order was rejected. With a partial
                    // result the caller sees just the "N" rows, even though the accepted orders
                    // were saved.
                    if (res.FirstOrDefault(f => f.IS_OK == "N") == null)
                    {
                        res.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = waveid,
                            DATA_LINE_ID = "",
                            IS_OK = "Y",
                            ERROR_MSG = C.R("ReviewService_000016"),
                        });
                    }
                }

                // The operation log is written on every path that reaches here, including when no
                // order was accepted.
                OperationLog(new List<string>() { waveid }, "OutboundInfoService_000449", "WAVE");
            }
            catch (Exception e)
            {
                // tranCommitted prevents a rollback after commit when the exception comes from the
                // post-commit steps; the caller still receives an "N" row.
                if (!tranCommitted)
                    tran.Rollback();
                res.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + e.Message,
                });
            }
            finally
            {
                tran.Dispose();
            }
            return res;
        }
        /// <summary>
        /// A null list passes. Otherwise the exception message lists the distinct WAVE_IDs of all
        /// orders passed in, not only the orders already in a wave.
        /// </summary>
        private void CheckShippingOrdersIsExistsWave(List<shipping_order> shippingOrders)
        {
            if (shippingOrders != null)
                if (shippingOrders.Exists(p => p.IS_WAVE == "Y"))
                    throw new BusinessException(C.R("Outbound_001177") + ",waveIds:" + string.Join(',', shippingOrders.Select(p => p.WAVE_ID).Distinct()));
        }
    }
}
