/*
 * Reassigns outbound shipping orders to a transport shipment (waybill) and keeps their wave
 * membership, transport route and process steps in step with it. TrafficAdjust looks up the orders
 * by their outbound IDs and rejects the whole batch if any ID is unknown. It then handles each
 * live order inside one database transaction. An order already on the given waybill is taken off
 * it and out of its wave. Any other order is put on the waybill and moved into the wave that other
 * orders on that waybill already belong to. Failures are rolled back, logged, and reported through
 * the error out parameter with a transaction id instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using System.Data;
using Dapper;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.Applications;
using Quantum.Framework.Infrastructure.Helper.AuthumHelper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryBuilder;
using Quantum.Framework.IoC.DependencyFactories;
using SCM.WMS7.Model.EF.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.GoodsIn;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        #region 运力调整
        /// <summary>
        /// Returns true when the batch is applied, and false with error set otherwise; it does not
        /// throw, because the outer catch turns any exception into a logged failure. omsShippingIds
        /// are matched against OUTBOUND_ID, not SHIPPING_ORDER_ID. Cancelled and closed orders are
        /// skipped without any error.
        /// </summary>
        public bool TrafficAdjust(List<string> omsShippingIds, string tmsShipmentId, string transportModeId, string route, WHConfigQueryDTO wh, out string error)
        {
            error = "";
            // All repositories and services below are resolved from this per-warehouse container,
            // so they work against the warehouse chosen by wh; wh is passed by ref and the call
            // can change it.
            var wmsUnity = UnityTool.GetUnityContainer(ref wh);
            var loginUser = UserContext.GetLoginUser();

            try
            {
                var _shippingOrderCrud = wmsUnity.Resolve<CrudRepository<shipping_order>>();
                var _shippingTransportCrud = wmsUnity.Resolve<CrudRepository<shipping_transport>>();
                UnitOfWork<scmwmsContext> _iwms = wmsUnity.Resolve<UnitOfWork<scmwmsContext>>();
                OutboundCommonMethod outboundCommonMethod = wmsUnity.Resolve<OutboundCommonMethod>();
                OutboundInfoService outboundInfoService = wmsUnity.Resolve<OutboundInfoService>();
                var _waveCrud = wmsUnity.Resolve<CrudRepository<wave>>();
                var _waveDetailCrud = wmsUnity.Resolve<CrudRepository<wave_detail>>();
                var _shippingProcessSrud = wmsUnity.Resolve<CrudRepository<shipping_process>>();
                var _shippingProcessListCrud = wmsUnity.Resolve<CrudRepository<shipping_process_list>>();

                // Only orders found here are processed; wmsShippingIds holds their internal keys,
                // which the process, transport and wave tables are looked up by.
                var shippings = _shippingOrderCrud.GetByQuery(q => omsShippingIds.Contains(q.OUTBOUND_ID), true, false);
                var wmsShippingIds = shippings.Select(s => s.SHIPPING_ORDER_ID).ToList();
                var outboundIds = shippings.Select(x => x.OUTBOUND_ID).ToList();
                //传入的出库单号在系统中不存在，返回失败
                var noExist = omsShippingIds.Except(outboundIds).ToList();//获取查询中的出库单中不存在的单据
                if (noExist != null && noExist.Count > 0)
                {
                    error = C.R("单号不存在:") + string.Join(",", noExist);

                    return false;
                }
                // Opened on the DataContext of _iwms; the Commit(true) calls inside the loop all
                // happen before trans.Commit, so the batch ends either with trans.Commit or with
                // the Rollback in the catch.
                var trans = _iwms.DataContext.Database.BeginTransaction();

                try
                {

                    // Process headers, step lists and transport rows for all orders are loaded
                    // once up front and then edited in memory per order, instead of being re-read
                    // inside the loop.
                    var iShippingProcess = _shippingProcessSrud.GetByQuery(q => wmsShippingIds.Contains(q.ORDER_ID), true, false);
                    var iShippingProcessList = _shippingProcessListCrud.GetByQuery(d => wmsShippingIds.Contains(d.ORDER_ID), true, false).ToList();
                    var tmsShippings = _shippingTransportCrud.GetByQuery(q => wmsShippingIds.Contains(q.SHIPPING_ORDER_ID), true, false);
                    foreach (var shipping in shippings)
                    {

                        if (shipping.ORDER_STATUS_SC != CommonStatus.Cancelled
                            && shipping.ORDER_STATUS_SC != CommonStatus.Closed)
                        {
                            //若原运单号和新调整的运单一致，则将原运单号置空
                            if (shipping.WAYBILL_NO == tmsShipmentId)
                            {
                                // Branch for taking the order off the waybill: clearing the
                                // waybill also clears route and transport mode on the order's
                                // transport row.
                                shipping.WAYBILL_NO = null;
                                _shippingOrderCrud.Update(shipping);
                                var tmsShipping = tmsShippings.FirstOrDefault(t => t.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID);
                                if (tmsShipping != null)
                                {
                                    tmsShipping.ROUTE = null;
                                    tmsShipping.TRANSPORT_MODE_ID = null;
                                    _shippingTransportCrud.Update(tmsShipping);
                                }

                                #region 取消出库单的波次
                                // The old wave id is kept here because WAVE_ID is cleared below,
                                // while UpdateWaveStatus still needs it afterwards.
                                var outboundWaveId = shipping.WAVE_ID; //波次单号
                                if (!string.IsNullOrEmpty(shipping.WAVE_ID))
                                {
                                    // Only this order's detail row is deleted from the wave; the
                                    // wave row itself is left in place.
                                    _waveDetailCrud.Delete(d => d.WAVE_ID == shipping.WAVE_ID && d.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID);
                                    shipping.IS_WAVE = "N";
                                    shipping.WAVE_ACTION_ID = "";
                                    shipping.WAVE_ID = null;
                                    _shippingOrderCrud.Update(shipping);
                                    var iShippingProcess1 = iShippingProcess.FirstOrDefault(f => f.ORDER_ID == shipping.SHIPPING_ORDER_ID);
                                    var iShippingProcessList1 = iShippingProcessList.Where(q => q.ORDER_ID == shipping.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO).ToList();
                                    // The wave step goes back to New with both dates cleared, and
                                    // the header's flow status is then recomputed from the step
                                    // list sorted by SEQ_NO.
                                    var iShippingProcessWave = iShippingProcessList1.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
                                    if (iShippingProcessWave != null)
                                    {
                                        iShippingProcessWave.PROCESS_STATUS = ProcessStatus.New;
                                        iShippingProcessWave.EXECUTE_E_DATE = null;
                                        iShippingProcessWave.EXECUTE_B_DATE = null;
                                        AutoFillModelData(iShippingProcessWave);
                                        _shippingProcessListCrud.Update(iShippingProcessWave);
                                    }
                                    // iShippingProcess1 is used without a null check, so an order
                                    // with a wave but no process header throws here and the whole
                                    // batch is rolled back.
                                    iShippingProcess1.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shipping.SHIPPING_ORDER_ID, iShippingProcess1.ORDER_OPERATION_FLOW, iShippingProcessList1,"OT");
                                    AutoFillModelData(iShippingProcess1);
                                    _shippingProcessSrud.Update(iShippingProcess1);
                                    // The orders still on this waybill get the passed route
                                    // through updateShippTrasnspRoute, even though this order's
                                    // own route was just cleared.
                                    var wsList1 = _shippingOrderCrud.GetByQuery(q => q.WAYBILL_NO == tmsShipmentId, true, true);
                                    if (!wsList1.IsEmpty())
                                    {
                                        updateShippTrasnspRoute(route, wsList1, _shippingTransportCrud);
                                    }
                                    // Changes are saved before UpdateWaveStatus is called for the
                                    // wave the order just left.
                                    _iwms.Commit(true);
                                    //更新波次状态
                                    outboundCommonMethod.UpdateWaveStatus(shipping.SHIPPING_ORDER_ID, outboundWaveId, null, wmsUnity);
                                }
                                #endregion


                            }
                            else
                            {
                                //用当前tms单号更新，并将新运单号在已有的波次单中生成波次明细和出库单过拥工序
                                shipping.WAYBILL_NO = tmsShipmentId;
                                // Branch for putting the order on the waybill: waybill, route and
                                // transport mode are set together.
                                _shippingOrderCrud.Update(shipping);
                                var tmsShipping = tmsShippings.FirstOrDefault(t => t.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID);
                                if (tmsShipping != null)
                                {
                                    tmsShipping.ROUTE = route;
                                    tmsShipping.TRANSPORT_MODE_ID = transportModeId;
                                    _shippingTransportCrud.Update(tmsShipping);
                                }

                                // initWaveId stays empty when the order had no wave; that empty
                                // value is what skips the old-wave status update further down.
                                var initWaveId = "";
                                #region 取消出库单的波次
                                if (!string.IsNullOrEmpty(shipping.WAVE_ID))
                                {
                                    initWaveId = shipping.WAVE_ID;
                                    // The order's detail row in its old wave is deleted and its
                                    // wave step is reset, but shipping.WAVE_ID itself is only
                                    // reassigned once a target wave is found below.
                                    _waveDetailCrud.Delete(d => d.WAVE_ID == initWaveId && d.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID);
                                    var iShippingProcess1 = iShippingProcess.FirstOrDefault(f => f.ORDER_ID == shipping.SHIPPING_ORDER_ID);
                                    var iShippingProcessList1 = iShippingProcessList.Where(q => q.ORDER_ID == shipping.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO).FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
                                    if (iShippingProcessList1 != null)
                                    {
                                        iShippingProcessList1.PROCESS_STATUS = ProcessStatus.New;
                                        iShippingProcessList1.EXECUTE_E_DATE = null;
                                        iShippingProcessList1.EXECUTE_B_DATE = null;
                                        AutoFillModelData(iShippingProcessList1);
                                        _shippingProcessListCrud.Update(iShippingProcessList1);
                                    }
                                }
                                #endregion
                                // The target wave is taken from the first order on this waybill
                                // with a non-empty WAVE_ID. If no order has one, this order is put
                                // on the waybill but joins no wave.
                                var newWaveShippingOrders = _shippingOrderCrud.GetByQuery(q => q.WAYBILL_NO == tmsShipmentId, true, true);
                                var waveShippingOrder = newWaveShippingOrders.Where(x => x.WAVE_ID != null && x.WAVE_ID != "").FirstOrDefault();
                                if (waveShippingOrder != null && waveShippingOrder.WAVE_ID != null && waveShippingOrder.WAVE_ID != "")
                                {
                                    // Each move into a wave gets a new action id in Guid format
                                    // "N": 32 hex digits with no hyphens.
                                    shipping.WAVE_ACTION_ID = Guid.NewGuid().ToString("N");

                                    var maxLineId = (_waveDetailCrud.GetByQuery(q => q.WAVE_ID == waveShippingOrder.WAVE_ID, true, false).Max(m => m.LINE_ID) ?? 0) + 1;
                                    // The wave is loaded by id only to copy its WAVE_ID onto the
                                    // order; if no wave has that id, wave is null and the next
                                    // line throws.
                                    var wave = _waveCrud.GetByID(waveShippingOrder.WAVE_ID);
                                    shipping.WAVE_ID = wave.WAVE_ID;
                                    shipping.IS_WAVE = "Y";
                                    _shippingOrderCrud.Update(shipping);
                                    // The new wave membership is saved before the old wave's
                                    // status is refreshed, and that refresh runs only if the order
                                    // had been in a wave.
                                    _iwms.Commit(true);
                                    //更新波次状态
                                    if (!string.IsNullOrEmpty(initWaveId))
                                    {
                                        outboundCommonMethod.UpdateWaveStatus("", initWaveId, null, wmsUnity);
                                    }
                                    var iShippingProcess1 = iShippingProcess.FirstOrDefault(f => f.ORDER_ID == shipping.SHIPPING_ORDER_ID);
                                    var iShippingProcessList1 = iShippingProcessList.Where(q => q.ORDER_ID == shipping.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO).ToList();
                                    var iShippingProcessWave = iShippingProcessList1.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
                                    if (iShippingProcessWave != null)
                                    {
                                        // Unlike the removal branch, the wave step is marked
                                        // Complete here: the end date is set to now, and an
                                        // existing begin date is kept.
                                        iShippingProcessWave.PROCESS_STATUS = ProcessStatus.Complete;
                                        iShippingProcessWave.EXECUTE_E_DATE = DateTime.Now;
                                        iShippingProcessWave.EXECUTE_B_DATE = iShippingProcessWave.EXECUTE_B_DATE ?? DateTime.Now;
                                        AutoFillModelData(iShippingProcessWave);
                                        _shippingProcessListCrud.Update(iShippingProcessWave);
                                    }
                                    iShippingProcess1.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shipping.SHIPPING_ORDER_ID, iShippingProcess1.ORDER_OPERATION_FLOW, iShippingProcessList1, "OT");
                                    AutoFillModelData(iShippingProcess1);
                                    _shippingProcessSrud.Update(iShippingProcess1);
                                    // The step and header changes are saved before the wave detail
                                    // row is added.
                                    _iwms.Commit(true);
                                    //出库单波次明细单派生
                                    wave_detail waveDetail = new wave_detail();
                                    // The detail row links this order to the target wave under the
                                    // line number computed above.
                                    waveDetail.WAVE_ID = waveShippingOrder.WAVE_ID;
                                    waveDetail.SHIPPING_ORDER_ID = shipping.SHIPPING_ORDER_ID;
                                    waveDetail.LINE_ID = maxLineId;
                                    AutoFillModelData(waveDetail);
                                    _waveDetailCrud.Insert(waveDetail);
                                    // Route propagation to all orders on the waybill runs only
                                    // when a route was given.
                                    if (!route.IsEmpty())
                                    {
                                        updateShippTrasnspRoute(route, newWaveShippingOrders, _shippingTransportCrud);
                                    }
                                    //自动执行后续流程
                                    QueryModel query = new QueryModel()
                                    {
                                        Items = new List<ConditionItem>()
                                        {
                                            new ConditionItem()
                                            {
                                               // The single condition IS_AUTO_EXECUTE = Y is passed
                                               // to DoUdfNextFlow together with the target wave and
                                               // this one order.
                                               Field="IS_AUTO_EXECUTE",
                                               Value="Y"
                                            }
                                        }
                                    };
                                    outboundInfoService.DoUdfNextFlow(wmsUnity, waveShippingOrder.WAVE_ID, new List<string>() { shipping.SHIPPING_ORDER_ID }, query);
                                    // The result of DoUdfNextFlow is saved before the wave status
                                    // is refreshed for this order. This refresh passes an empty
                                    // wave id, unlike the removal branch, which passes the old
                                    // one.
                                    _iwms.Commit(true);
                                    //更新波次状态
                                    outboundCommonMethod.UpdateWaveStatus(shipping.SHIPPING_ORDER_ID, "", null, wmsUnity);

                                }
                            }

                        }
                    }
                    // A final save covers changes from orders that reached none of the inner
                    // commits, then the transaction is committed.
                    _iwms.Commit(true);
                    trans.Commit();


                }
                catch (Exception ex)
                {
                    // The whole batch is undone, then the exception goes on to the outer catch,
                    // which logs it and returns false.
                    trans.Rollback();
                    throw ex;
                }
                finally
                {
                    // The transaction is disposed on both the success path and the failure path.
                    if (trans != null)
                    {
                        trans.Dispose();
                    }
                }


                return true;






            }
            catch (Exception ex)
            {

                // The full exception is serialized into the log. The caller only gets a message
                // carrying the log's transaction id, which can be used to find that entry.
                LogEx.LogError(string.Format("运单调整失败：{0}", ex.JsonSerializer()));
                error = $"运单调整,错误代码:{LogEx.GetTransactionId()}";
                return false;
            }
        }

        #endregion
    }
}
