/*
 * Writes the outcome of EDI document pushes back to shipping data and checks receiving details
 * before use. UpdateShippingDatas stores each incoming shipping-history row's sync fields. It then
 * reloads every history, order, order detail and pick detail of the affected shipping orders, so
 * each order is judged on all its lines and not only the pushed ones. Orders can have fully
 * shipped lines closed, an order-level sync flag set, and their shipping_udf row written, all in
 * one database transaction. Wave status refreshes run afterwards, outside that transaction, as
 * fire-and-forget tasks that go through UpdateWaveStatus.
 */
using Autofac;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Net;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Models;
using SCM.Contract.Configration.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Common.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extension;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        private void CheckReceivingDetail(List<ReceiptDetailHistoryEditDTO> datas)
        {
            // A single row with a null or empty GUID rejects the whole list; nothing is changed
            // before the throw.
            if (datas.Any(a => string.IsNullOrEmpty(a.GUID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000187"));
            }
        }

        /// <summary>
        /// EDI单证日志数量推送更新
        /// 更新shipping_detail_history和shipping_order的IS_EDI_SYNC和shipping_udf
        /// 1.更新日志的EDI_SYNC_FLG
        /// 2.需要时关闭已全部发货的订单明细和备货明细
        /// 3.更新shipping_order.IS_EDI_SYNC
        /// 4.更新shipping_udf.SO_UDF10（货主数据源）和SO_UDF20（日志第一行的SDH_UDF1）
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="IsLogMainFail">整个事务是否要保留失败状态</param>
        /// <param name="IsCloseDetail">是否关闭已全部发货的明细</param>
        public void UpdateShippingDatas(List<ShippingDetailHistoryEditDTO> datas, bool IsLogMainFail = false, bool IsCloseDetail = false)
        {
            CheckShippingDetail(datas);

            //找到所有日志
            var shippingids = datas.Select(s => s.SHIPPING_HISTORY_ID).ToList();
            // The stored history rows are loaded once, before the transaction opens, and matched
            // to the input by SHIPPING_HISTORY_ID in the loop below.
            var shippingdetaillogs = GetShippingDetailHistorys(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem{Field= nameof(shipping_detail_history.SHIPPING_HISTORY_ID),Method=QueryMethod.In,Value= shippingids }
                }
            }).ToList();

            //发货日志UDF5保存着货主的数据源
            var sourcename = datas.FirstOrDefault().SDH_UDF5;
            // sourcename is read before the loop below sets SDH_UDF5 to null on every item, so
            // reading it after that loop would always give null.
            var udflist = shippingUdfFileds;
            udflist.Add("EDI_SYNC_FLG");

            // Every database write up to tran.Commit happens inside this transaction; any
            // exception rolls all of it back, including the history flag changes.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var item in datas)
                    {
                        // Input rows with no stored history row are skipped without error.
                        var dbshippinghistoryDto = shippingdetaillogs.FirstOrDefault(f => f.SHIPPING_HISTORY_ID == item.SHIPPING_HISTORY_ID);
                        if (dbshippinghistoryDto != null)
                        {
                            //由于原始数据的保留逻辑，所以不能把源数据给出去
                            item.SDH_UDF5 = null;
                            // The field-name list used here includes EDI_SYNC_FLG, added just
                            // above, alongside the shipping UDF field names.
                            dbshippinghistoryDto.ExtendEX(item, udflist.ToArray());
                            _repo.Update(dbshippinghistoryDto);
                        }
                    }

                    // Saves the history updates within the still-open transaction before those
                    // rows are read again by order below.
                    _unitofWork.Commit();
                    //转换成list，不然分组有多个时报错
                    var shippingids2 = shippingdetaillogs.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Loads every history row of the affected orders, not only the pushed ones, so
                    // the "all synced" checks below see each line of the order.
                    var shippinghistorys = GetShippingDetailHistorys(new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem{Field= nameof(shipping_detail_history.SHIPPING_ORDER_ID),Method=QueryMethod.In,Value= shippingids2 }
                        }
                    }).ToList();
                    var shippingorders = GetShippingOrders(new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem{Field= nameof(shipping_order.SHIPPING_ORDER_ID),Method=QueryMethod.In,Value= shippingids2 }
                        }
                    }).ToList();
                    var shippingdetails2 = GetShippingOrderDetails(new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem{Field= nameof(shipping_order_detail.SHIPPING_ORDER_ID), Method= QueryMethod.In ,Value= shippingids2}
                        }
                    }).ToList();
                    var shippingpickdetails = GetShippingPickDetails(new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem{Field= nameof(shipping_pick_detail.SHIPPING_ORDER_ID), Method= QueryMethod.In ,Value= shippingids2}
                        }
                    }).ToList();

                    //查询所有发货UDF
                    var shippingudfs = _repo.GetByQuery<shipping_udf>(s => shippingids2.Contains(s.SHIPPING_ORDER_ID));

                    // For each order the steps run in this order: optional closing, then the sync
                    // flag, then saving the order, then the udf row.
                    foreach (var item in shippingorders)
                    {
                        var shippinghistorylist = shippinghistorys.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);

                        #region 关闭所有的日志状态全都为成功的单据对应明细

                        if (IsCloseDetail)
                        {
                            // Only order lines that have at least one history row with flag Y are
                            // considered for closing.
                            var syncgroups = shippinghistorylist.Where(w => w.EDI_SYNC_FLG == "Y").GroupBy(g => g.ORDER_LINE_ID);
                            var lineIds = syncgroups.Select(s => s.Key).ToList();
                            var istockupdetaillist = _repo.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && lineIds.Contains(q.ORDER_LINE_ID));

                            foreach (var gitem in syncgroups)
                            {
                                shipping_order_detail shippingdetail = shippingdetails2.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == gitem.Key);
                                var shippingpickdetaillist = shippingpickdetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == gitem.Key).ToList();

                                // A line closes only when it has an order detail and at least one
                                // pick detail, and every pick is Shipped. Example: picks [Shipped,
                                // Shipped] close the line, while [Shipped, Picking] leave it open.
                                if (shippingdetail != null && shippingpickdetaillist.Any())
                                {
                                    if (shippingpickdetaillist.All(a => a.ORDER_STATUS_SC == OrderStatus.Shipped))
                                    {
                                        shippingdetail.ORDER_STATUS_SC = CommonStatus.Closed;
                                        _repo.Update(shippingdetail);

                                        // Stock-up rows of the closed line that already have
                                        // status 30 are left untouched; all other stock-up rows of
                                        // that line are set to Closed.
                                        var istockupdetail = istockupdetaillist.Where(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.ORDER_LINE_ID == gitem.Key && f.STOCKUP_STATUS_SC != 30).ToList();
                                        if (istockupdetail != null && istockupdetail.Any())
                                        {
                                            foreach (var citem in istockupdetail)
                                            {
                                                citem.STOCKUP_STATUS_SC = CommonStatus.Closed;
                                                _repo.Update(citem);
                                            }
                                        }
                                    }
                                }
                            }

                            // The order itself becomes Closed only when it has details and every
                            // one of them is now Closed; otherwise its status stays as it was.
                            var shippingdetaillist2 = shippingdetails2.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();
                            //判断订单详情是否都关闭 && 否则保持发货单-shipping_order的ORDER_STATUS_SC 为shipped
                            if (shippingdetaillist2.Any())
                            {
                                if (shippingdetaillist2.All(a => a.ORDER_STATUS_SC == CommonStatus.Closed))
                                {
                                    item.ORDER_STATUS_SC = CommonStatus.Closed;
                                }
                            }
                        }

                        #endregion

                        //1. 判断订单对应发货日志是否都传输成功

                        if (shippinghistorylist.Any())
                        {
                            // Example: flags Y, Y, Y on an order with status Shipped or 150 give
                            // IS_EDI_SYNC "Y". Flags Y, Y, E leave it unchanged unless
                            // IsLogMainFail is set, in which case it becomes "E".
                            if (shippinghistorylist.All(a => a.EDI_SYNC_FLG == "Y"))
                            {
                                if (item.ORDER_STATUS_SC == OrderStatus.Shipped || item.ORDER_STATUS_SC == 150)
                                {
                                    item.IS_EDI_SYNC = "Y";
                                }
                            }
                        }

                        //标记最终发送失败
                        if (IsLogMainFail && shippinghistorylist.Any())
                        {
                            if (shippinghistorylist.Any(a => a.EDI_SYNC_FLG == "E"))
                            {
                                item.IS_EDI_SYNC = "E";
                            }
                        }

                        // The order is saved even when none of its fields changed.
                        _repo.Update(item);

                        //更新日志第一行出货单CheckUp的内容
                        var sshippingudf = shippingudfs.FirstOrDefault(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);

                        //获得第一个状态改变的值
                        var shippingcheckup = shippinghistorylist.First().SDH_UDF1;

                        // Each order gets a shipping_udf row: a new one is inserted if none
                        // exists, otherwise the existing one is overwritten with the same two
                        // values.
                        if (sshippingudf == null)
                        {
                            sshippingudf = new shipping_udf();
                            sshippingudf.SO_UDF10 = sourcename;
                            sshippingudf.SO_UDF20 = shippingcheckup;
                            sshippingudf.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;

                            _repo.Insert(sshippingudf);
                        }
                        else
                        {
                            sshippingudf.SO_UDF10 = sourcename;
                            sshippingudf.SO_UDF20 = shippingcheckup;
                            _repo.Update(sshippingudf);
                        }
                    }

                    // Saves the order, detail, stock-up and udf changes, then commits the
                    // transaction, before any wave work starts.
                    _unitofWork.Commit();
                    tran.Commit();

                    //按波次更新波次状态
                    foreach (var item in shippingorders.GroupBy(g => g.WAVE_ID))
                    {
#pragma warning disable CS4014
                        // Orders are grouped by WAVE_ID, and orders without a wave are skipped.
                        // Each wave gets one background task that is started and not awaited, so
                        // this method returns before the wave updates finish.
                        if (!string.IsNullOrEmpty(item.Key))
                        {
                            TaskContext task = new TaskContext();
                            new ScopedTask(() =>
                            {
                                //需要把上下文放进去
                                task.SetTaskContext();
                                // The task builds its own child container and work context instead
                                // of using the request's unit of work.
                                using (var requestUnity = UnityTool.GetCreateChildContainer(_whModel))
                                {
                                    try
                                    {
                                        var unity2 = requestUnity.WorkContext as IWmsWorkContext;
                                        UpdateWaveStatus(null, item.Key, null, unity2);
                                    }
                                    catch (Exception err)
                                    {
                                        // Errors in a wave update are only logged at debug level
                                        // and never reach the caller; the shipping changes are
                                        // already committed by then.
                                        LogEx.LogDebug(err.Message);
                                    }
                                }
                            }).Start();
                        }
#pragma warning restore CS4014
                    }
                }
                catch (Exception err)
                {
                    // A failure during rollback is logged and swallowed so the original exception
                    // is still rethrown below.
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception errr)
                    {
                        LogEx.LogDebug(errr.Message);
                    }
                    throw err;
                }
            }
        }

        /// <summary>
        /// 更新波次订单打印批次
        /// </summary>
        private void UpdateWaveStatus(string shippingorderid, string waveid = "", WHConfigQueryDTO wh = null, IWmsWorkContext unity = null,bool isCommit= true)
        {
            //从外面拿不到要去容器里拿上下文
            if (unity == null)
            {
                // With no work context supplied, one comes from a new child container that is
                // disposed after the update; wh is passed by ref, so the container call can change
                // the caller's reference.
                using (var requestUnity = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var unity2 = requestUnity.WorkContext as IWmsWorkContext;
                    ExecUpdateWaveStatus(shippingorderid, waveid, wh, unity2, isCommit);
                }
            }
            else
            {
                // A supplied context, such as the one created in the background task above, is
                // used directly.
                ExecUpdateWaveStatus(shippingorderid, waveid, wh, unity, isCommit);
            }
        }
    }
}
