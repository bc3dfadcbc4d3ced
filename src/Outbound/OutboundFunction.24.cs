/*
 * Turns grouped wave previews into saved outbound waves and checks whether a wave template may run
 * in the standard or the non-standard way. SetIsB2BExecWave stores a flag on the instance. Both
 * CheckNonStandardWaveTemplateType and SaveWaveDatas read that flag, so it must be set before
 * either is called. SaveWaveDatas handles each preview group in its own child scope and unit of
 * work. For each group it builds a wave header, detail lines and status rows, links the shipping
 * orders to the wave, commits, and adds one success or failure result per group.
 */
using Autofac;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using Dapper;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExceptionExtend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DevelopProvider.LargeSales;
using SCM.WMS7.Service.Common.HandlerProvider;
using SCM.WMS7.Service.Integration.Co_Buyer;
using SCM.WMS7.Service.Integration.Voucher;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Outbound.EntityProvider;
using SCM.WMS7.Service.ValueAdd;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HelperEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.NetCoreMvc;
using Quantum.FrameWorkCore.NoSql;
using Quantum.FrameWorkCore.ServiceExtend;
using Quantum.FrameWorkCore.Validate;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkWebApp.Shared.Services;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.DTO.ExceptionExtend.ExceptionExtendType;
using SCM.Contract.Configration;
using Nest;
using SCM.Contract.Cartons;
using SCM.WMS7.Service.Common.ClassType;
using Quantum.FrameWorkCore.SQLEx;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库服务
    /// </summary>
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 检查非常规波次
        /// </summary>
        public void CheckNonStandardWaveTemplateType(wave_template waveTemplate, bool IsStandardWaveTemplateExec)
        {
            // When the B2B/B2C flag is set, both directions of the check are skipped, so either
            // kind of template may run.
            if (_isB2bOrB2c) return;
            // The setting value is read once and passed to IsNonstandardExec. Its error messages
            // point the user to this setting key.
            var sonynonstandwavetemSetting = CacheSysSetting.GetSettingValue(_unity, "SYS-Sony-10006");
            // The two branches mirror each other. A standard run is rejected when the template
            // qualifies as non-standard, and a non-standard run is rejected when it does not.
            if (IsStandardWaveTemplateExec)
            {
                if (IsNonstandardExec(sonynonstandwavetemSetting, waveTemplate))
                {
                    throw new BusinessException("波次模板[" + waveTemplate.WAVE_TEMPLATE_ID + "],不能用常规波次模板运行,请查看SYS-Sony-10006设置");
                }
            }
            else
            {
                if (!IsNonstandardExec(sonynonstandwavetemSetting, waveTemplate))
                {
                    throw new BusinessException("波次模板[" + waveTemplate.WAVE_TEMPLATE_ID + "],不能用非常规波次模板运行,请查看SYS-Sony-10006设置");
                }
            }
        }
        /// <summary>
        /// 设置是不是B2B运行波次
        /// </summary>
        public void SetIsB2BExecWave(bool isB2bOrB2c)
        {
            // The flag lives on the instance. It stays set for every later call on the same object
            // until it is set again.
            _isB2bOrB2c = isB2bOrB2c;
        }
        /// <summary>
        /// 保存波次中订单
        /// </summary>
        public List<SyncResult> SaveWaveDatas(object obj, wave_template wavetemplateModel, wave_log logentity, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            // This becomes SEQ_NO of the extra stockup status row built below. STATUS on that row
            // is fixed at 20, so the two values differ.
            int s = 15;
            var result = new List<SyncResult>();
            // obj must be a List<Dictionary<string, List<WavePreViewDTO>>>. The as-cast yields
            // null for any other type, and the foreach then throws before any wave is saved.
            var dictlist = obj as List<Dictionary<string, List<WavePreViewDTO>>>;
            // The login user is registered before any child scope is created, so the scopes and
            // the background task run under this user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var cache = CacheManager.GetCache(); //Redis
            // The session warehouse is only a fallback for the header WH_ID when wh carries no
            // WH_GID.
            var warehouse = CommonHelper.GetWarehouseFromSession();
            // This is computed once for the whole batch. It is false whenever the B2B/B2C flag is
            // set, and it ends up as the "Y" marker in WAVE_UDF6 on every wave of this call.
            var exeNonStand = !_isB2bOrB2c && IsNonstandardExec(wavetemplateModel);
            // Each dictionary becomes one wave. Only its first entry's value list is read, so any
            // further entries in the same dictionary are ignored.
            foreach (var dict in dictlist)
            {
                // The child scope and unit of work are per wave. A failure in one group does not
                // undo waves already committed by earlier groups, and later groups still run.
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    // This local shadows the instance field, so every Resolve in the loop body
                    // comes from this wave's child scope.
                    var _unity = scope.WorkContext as IWmsWorkContext;

                    var cruWave = _unity.Resolve<CrudRepository<wave>>();
                    var unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var seqGen = _unity.Resolve<NextNumGenService>();
                    var shipOrderRepository = _unity.Resolve<CrudRepository<shipping_order>>();

                    var waveModels = new List<wave>();
                    var waveDetails = new List<wave_detail>();
                    var waveStatusLst = new List<wave_status>();
                    try
                    {
                        var waveModelBulk = dict.FirstOrDefault().Value;
                        // First throws on an empty preview list. The catch block then records an
                        // "N" result and the loop moves on to the next group.
                        var waveId = waveModelBulk.First().WAVE_ID;

                        #region   波次模板头表

                        var waveModel = new wave();

                        // A WAVE_ID already carried by the first preview is reused. Otherwise a
                        // new one is drawn from the WAVE sequence.
                        waveModel.WAVE_ID = string.IsNullOrEmpty(waveId) ?
                            seqGen.GenNextNumStr(ManualSeqKeyCodeEnum.WAVE.ToString(), null) : waveId;
                        // ORDER_COUNT counts preview rows and is not deduplicated, while the order
                        // update below works on distinct order ids.
                        waveModel.ORDER_COUNT = waveModelBulk.Count;
                        waveModel.OWNER_ID = waveModelBulk.FirstOrDefault()?.OWNER_ID;
                        waveModel.TOTAL_ALLOCATED_QTY = waveModelBulk.Sum(s => s.TOTAL_ALLOCATED_QTY);
                        waveModel.TOTAL_ORDER_QTY = waveModelBulk.Sum(s => s.TOTAL_ORDER_QTY);
                        waveModel.TOTAL_PICKED_QTY = waveModelBulk.Sum(s => s.TOTAL_PICKED_QTY);
                        waveModel.TOTAL_REVIEWED_QTY = waveModelBulk.Sum(s => s.TOTAL_REVIEWED_QTY);
                        waveModel.TOTAL_SHIPPED_QTY = waveModelBulk.Sum(s => s.TOTAL_SHIPPED_QTY);
                        waveModel.WAVE_OPERATION_MODE = wavetemplateModel.WAVE_OPERATION_MODE;
                        waveModel.WAVE_STATUS_SC = OrderStatus.New.ToString();
                        waveModel.WAVE_TEMPLATE_ID = wavetemplateModel.WAVE_TEMPLATE_ID;
                        waveModel.WAVE_TEMPLATE_NAME = wavetemplateModel.WAVE_TEMPLATE_NAME;
                        waveModel.WAVE_TYPE = wavetemplateModel.WAVE_TYPE;
                        // The header prefers the passed-in warehouse and falls back to the session
                        // one. Detail and status rows take the same warehouse id as the header.
                        waveModel.WH_ID = wh?.WH_GID ?? warehouse?.WH_GID ?? string.Empty;
                        waveModel.IS_ALLOCATE_WAYBILL = wavetemplateModel.IS_ALLOCATE_WAYBILL;
                        waveModel.IS_PRINT_ORDERDETAIL = wavetemplateModel.IS_PRINT_ORDERDETAIL;
                        waveModel.IS_PRINT_ORDERINVOICE = wavetemplateModel.IS_PRINT_ORDERINVOICE;
                        waveModel.IS_PRINT_WAYBILL = wavetemplateModel.IS_PRINT_WAYBILL;
                        waveModel.WAVE_IDENTITY = logentity == null ? "" : logentity.WAVE_IDENTITY;
                        waveModel.WAVE_STOCKUP_MODE = wavetemplateModel.WAVE_STOCKUP_MODE;
                        waveModel.ROLL_CONTAINER_BINDING_STATUS = (int)UnitStatus.NotBind;
                        waveModel.CARRIER_ID = wavetemplateModel.CARRIER_ID;
                        waveModel.CARRIER_NAME = wavetemplateModel.CARRIER_NAME;
                        waveModel.PRINT_POINT_ID = wavetemplateModel.PRINT_POINT_ID;
                        waveModel.PRINT_POINT_NAME = wavetemplateModel.PRINT_POINT_NAME;
                        // "Y" flags a wave created by a non-standard run. Otherwise the field is
                        // set to an empty string.
                        waveModel.WAVE_UDF6 = exeNonStand ? "Y" : string.Empty;
                        // WAVE_UDF1 holds a planned finish time as formatted text. For example,
                        // PLAN_HANDLE_TIME 30 at 10:00:00 gives "… 10:30:00". A zero or negative
                        // value leaves the field unset.
                        if (wavetemplateModel.PLAN_HANDLE_TIME > 0)
                        {
                            waveModel.WAVE_UDF1 = DateTime.Now.AddMinutes((double)wavetemplateModel.PLAN_HANDLE_TIME)
                                .ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        //归类到波次波次
                        var orderidsList = waveModelBulk.Select(ss => ss.SHIPPING_ORDER_ID).ToArray();
                        // Each count comes from a named SQL lookup over the order ids. An empty
                        // result leaves the field unset. A non-numeric value makes decimal.Parse
                        // throw, which fails the whole group through the catch block.
                        string skuCount = CommonMethod.GetSqlValueByName(unitofWork.DataContext, "SKU_COUNT", orderidsList);
                        if (!String.IsNullOrEmpty(skuCount))
                        {
                            waveModel.SKU_COUNT = decimal.Parse(skuCount);
                        }
                        string totalCaseCount = CommonMethod.GetSqlValueByName(unitofWork.DataContext, "TOTAL_CASE_COUNT", orderidsList);
                        if (!String.IsNullOrEmpty(totalCaseCount))
                        {
                            waveModel.TOTAL_CASE_COUNT = decimal.Parse(totalCaseCount);
                        }
                        string totalLpnCount = CommonMethod.GetSqlValueByName(unitofWork.DataContext, "TOTAL_LPN_COUNT", orderidsList);
                        if (!String.IsNullOrEmpty(totalLpnCount))
                        {
                            waveModel.TOTAL_LPN_COUNT = decimal.Parse(totalLpnCount);
                        }
                        AutoFillModelData(waveModel);

                        #endregion   波次模板头表

                        #region 波次明细

                        foreach (var eachWavePreView in dict.FirstOrDefault().Value)
                        {
                            var waveDetailModel = new wave_detail();
                            waveDetailModel.WH_ID = waveModel.WH_ID;
                            waveDetailModel.WAVE_ID = waveModel.WAVE_ID;
                            waveDetailModel.SHIPPING_ORDER_ID = eachWavePreView.SHIPPING_ORDER_ID;
                            waveDetailModel.LINE_ID = waveDetails.Count + 1;
                            AutoFillModelData(waveDetailModel);
                            waveDetails.Add(waveDetailModel);
                        }

                        #endregion 波次明细


                        #region 订单更新

                        var orderidsList2 = waveModelBulk.Select(ss => ss.SHIPPING_ORDER_ID).Distinct().ToList();
                        //更新订单相关字段
                        var shippingOrders = shipOrderRepository.GetByQuery(a => orderidsList2.Contains(a.SHIPPING_ORDER_ID));
                        foreach (var eachShipOrder in shippingOrders)
                        {
                            eachShipOrder.WAVE_ID = waveModel.WAVE_ID;
                            AutoFillModelData(eachShipOrder);
                        }

                        // The status starts as New. It becomes PartStockup when at least one order
                        // is stocked up, and Stockup only when every order is. With no matching
                        // orders it stays New.
                        if (shippingOrders.Any())
                        {
                            //部分备货
                            if (shippingOrders.Any(a => a.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup))
                            {
                                waveModel.WAVE_STATUS_SC = WaveStatus.PartStockup.ToString();
                                //都备货
                                if (shippingOrders.All(a => a.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup))
                                {
                                    waveModel.WAVE_STATUS_SC = WaveStatus.Stockup.ToString();
                                }
                            }
                        }

                        #endregion 订单更新

                        //大客户加工步骤
                        if (waveModel.WAVE_TYPE == WaveType.LargeSales)
                        {
                            var shippingProList = _unity.Resolve<CrudRepository<shipping_process_list>>();
                            var shippingProList2 = shippingProList.GetByQuery(x => orderidsList2.Contains(x.ORDER_ID));
                            foreach (var Pro in shippingProList2)
                            {
                                if (Pro.EXECUTE_OPSTEP_SC == OrderOptionStep.Review || Pro.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight || Pro.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands)
                                {
                                    shippingProList.Delete(Pro);
                                }

                            }
                            // newShipList holds the same remaining steps that survived the deletes
                            // above. GetOperationFlowStatus therefore receives, per order, only
                            // the steps that are still present.
                            var newShipList = shippingProList2.FindAll(x => x.EXECUTE_OPSTEP_SC != OrderOptionStep.Review && x.EXECUTE_OPSTEP_SC != OrderOptionStep.Weight &&
                                           x.EXECUTE_OPSTEP_SC != OrderOptionStep.Hands);

                            var shippingProRep = _unity.Resolve<CrudRepository<shipping_process>>();
                            foreach (var shippingPro in shippingProRep.GetByQuery(x => orderidsList2.Contains(x.ORDER_ID)))
                            {
                                var newshiplist = newShipList.FindAll(x => x.ORDER_ID == shippingPro.ORDER_ID);
                                if (newshiplist != null)
                                {
                                    shippingPro.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingPro.ORDER_ID, shippingPro.ORDER_OPERATION_FLOW, newshiplist, "OT", true);
                                    shippingPro.IS_ORDER_WEIGHT = "N";
                                    shippingPro.IS_ORDER_REVIEW = "N";
                                    shippingPro.IS_ORDER_HANDOVER = "N";
                                    shippingProRep.Update(shippingPro);
                                }

                            }
                        }

                        //批量插入波次状态表日志，需要遍历可能的状态日志插入
                        foreach (var waveStatusDict in CommonMethod.GetSysCodeDictonary("OrderStatus", _unity))
                        {
                            // The third clause admits any non-empty stockup mode. In practice, the
                            // extra stockup row is added for every template that has a stockup
                            // mode set.
                            if (wavetemplateModel.WAVE_STOCKUP_MODE == WaveStockUpMode.ORDER ||
                                wavetemplateModel.WAVE_STOCKUP_MODE == WaveStockUpMode.STORE ||
                                !string.IsNullOrEmpty(wavetemplateModel.WAVE_STOCKUP_MODE)
                            )
                            {
                                if (waveStatusDict.Key == ((int)OrderOptionStep.Stockup).ToString())
                                {
                                    var stockupWaveStatusModel = new wave_status();
                                    stockupWaveStatusModel.GUID = Guid.NewGuid().ToString("N");
                                    stockupWaveStatusModel.SEQ_NO = s;
                                    stockupWaveStatusModel.STATUS = 20;
                                    stockupWaveStatusModel.STATUS_NAME = Hint("Outbound_000280");
                                    stockupWaveStatusModel.WAVE_ID = waveModel.WAVE_ID;
                                    stockupWaveStatusModel.WH_ID = waveModel.WH_ID;
                                    //备货完成的订单才填充日期
                                    if (shippingOrders.Any())
                                    {
                                        //部分备货
                                        if (shippingOrders.Any(a => a.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup))
                                        {
                                            stockupWaveStatusModel.EXECUTE_B_DATE = shippingOrders.Last().UPDATED_DATE;
                                            stockupWaveStatusModel.EXECUTE_BY = shippingOrders.Last().UPDATED_BY;
                                            //都备货
                                            if (shippingOrders.All(a => a.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup))
                                            {
                                                stockupWaveStatusModel.EXECUTE_E_DATE = stockupWaveStatusModel.EXECUTE_B_DATE;
                                            }
                                        }

                                    }
                                    AutoFillModelData(stockupWaveStatusModel);
                                    waveStatusLst.Add(stockupWaveStatusModel);
                                }
                            }
                            // These are the status rows every wave gets. The Created row is
                            // stamped as done at once, and the others start with no execution
                            // data.
                            var checkWaveStatusKey = new[] {((int) OrderOptionStep.Created).ToString(), ((int) OrderOptionStep.Stockup)
                                .ToString(), ((int) OrderOptionStep.PickedDone).ToString(), ((int) OrderOptionStep.CheckDone).ToString(),
                                ((int) OrderOptionStep.PackDone).ToString() , ((int) OrderOptionStep.WaveFinished).ToString()};
                            // Large-sales waves leave out the CheckDone and PackDone rows,
                            // matching the steps removed from their process lists above.
                            if (waveModel.WAVE_TYPE == WaveType.LargeSales)
                            {
                                checkWaveStatusKey = new[] {
                                    ((int) OrderOptionStep.Created).ToString(), ((int) OrderOptionStep.Stockup).ToString(),
                                     ((int) OrderOptionStep.PickedDone).ToString(),((int) OrderOptionStep.WaveFinished).ToString()};
                            }
                            if (checkWaveStatusKey.Contains(waveStatusDict.Key))
                            {
                                var eachWaveStatusModel = new wave_status();
                                eachWaveStatusModel.GUID = Guid.NewGuid().ToString("N");
                                // SEQ_NO and STATUS both come from the code key. For example, a
                                // key of "10" gives SEQ_NO 10 and STATUS 10.
                                eachWaveStatusModel.SEQ_NO = Convert.ToDecimal(waveStatusDict.Key);
                                eachWaveStatusModel.STATUS = int.Parse(waveStatusDict.Key);
                                eachWaveStatusModel.STATUS_NAME = waveStatusDict.Value;
                                eachWaveStatusModel.WAVE_ID = waveModel.WAVE_ID;
                                eachWaveStatusModel.WH_ID = waveModel.WH_ID;
                                // Only the Created row records who ran it. Its begin and end times
                                // are both the save time.
                                if (waveStatusDict.Key == ((int)OrderOptionStep.Created).ToString())
                                {
                                    eachWaveStatusModel.EXECUTE_BY = loginUser.UserID;
                                    eachWaveStatusModel.EXECUTE_B_DATE = DateTime.Now;
                                    eachWaveStatusModel.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData(eachWaveStatusModel);
                                waveStatusLst.Add(eachWaveStatusModel);
                            }

                        }
                        // The header is inserted before the detail and status rows are added. A
                        // single Commit then saves the header, details, status rows and order
                        // changes together.
                        cruWave.Insert(waveModel);
                        if (waveDetails.Count > 0)
                        {
                            unitofWork.DataContext.wave_detail.AddRange(waveDetails);
                        }

                        if (waveStatusLst.Count > 0)
                        {
                            unitofWork.DataContext.wave_status.AddRange(waveStatusLst);
                        }
                        unitofWork.Commit(true);
                        result.Add(new SyncResult()
                        {
                            WH_ID = "", //根绝首单位置
                            DATA_ID = waveModel.WAVE_ID,
                            DATA_LINE_ID = dict.FirstOrDefault().Value.Count.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = Hint("Outbound_000281"),//save successful
                            NEW_ID = waveModel.WAVE_ID
                        });

                        //为ORDER 模式创建异步任务
                        if (wavetemplateModel.WAVE_STOCKUP_MODE == WaveStockUpMode.ORDER || wavetemplateModel.WAVE_STOCKUP_MODE == WaveStockUpMode.STORE)
                        {
                            if (wavetemplateModel.IS_AUTO_STOCKUP == StatusYN.Y)
                            {
                                ScopedTask.Run(taskUnity =>
                                {
                                    // The queued event carries a JSON array of wave id, warehouse
                                    // id and template id. It is keyed by warehouse id plus a
                                    // stockup suffix.
                                    MessageTool.SaveEventLog("WMS", Hint("Outbound_000282")//备货任务队列
                                                                                           , JsonConvert.JsonSerializer(new string[] { waveModel.WAVE_ID, waveModel.WH_ID, wavetemplateModel.WAVE_TEMPLATE_ID }, false), loginUser, userssid, null, null, $"{waveModel.WH_ID}-备货");
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed group reports "N" with the exception message and empty ids.
                        // Nothing from that group is committed, because the failure happens before
                        // or during Commit.
                        result.Add(new SyncResult()
                        {
                            WH_ID = "", //根绝首单位置
                            DATA_ID = "",
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = Hint("Outbound_000283") + ex.Message//save exception
                        });
                        continue;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Orders are sorted by the Sort extension on SHIPPING_ORDER_ID, using a map from each
        /// order id to its SEQ_NO. ToDictionary throws ArgumentException if execdatas repeats an
        /// order id.
        /// </summary>
        private List<v_shipping_list> GroupOrder(IQueryable<v_shipping_list> orders, List<WaveRenturn> execdatas)
        {
            return orders.Sort("SHIPPING_ORDER_ID", execdatas.ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO)).ToList();
        }
    }
}
