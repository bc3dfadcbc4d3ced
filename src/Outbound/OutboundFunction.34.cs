/*
 * Runs the shipping-order side of a wave: it aligns order detail lines with a wave template's
 * allocate rule and zone and can undo that, stamps candidate orders with a wave action id, and
 * saves grouped preview rows as wave headers, detail rows and status rows.
 * GetUpdateOrderWaveActionID stamps the orders, SaveWaveDatas writes each order's WAVE_ID, and
 * UpdateWaveExecRes then finds orders by the action id and treats those with a WAVE_ID as waved.
 * CancelShippingOrderIsWave reverses that marking. The _isB2bOrB2c flag, set by SetIsB2BExecWave,
 * is read by CheckNonStandardWaveTemplateType and SaveWaveDatas, so it must be set before they
 * run.
 */
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.CommonModels;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Globaliztion;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkflowEngine;
using SCM.Contract.Configration.IService;
using SCM.Contract.TMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.SystemEntity;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.TransportOperate;
using SCM.WMS7.Service.Zone;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Other;
using System.Linq.Expressions;
using SCM.WMS7.DTO.MiddlewareData;
using SCM.WMS7.Service.StockOperate;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Cache;
using SCM.Contract.Common;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 波次模板更新校验
        /// </summary>
        /// <returns></returns>
        public List<WaveShippingDetail> WaveAllocateUpdateCheck(wave_template wavetemplateModel, List<WaveRenturn> wavedatas, List<string> LogList, WHConfigQueryDTO wh = null)
        {
            // Collects the previous rule of each detail line whose allocate rule gets overwritten,
            // so WaveRecoveryAllocateRule can put those rules back if the run fails later.
            var list = new List<WaveShippingDetail>();
            // Resolves from the container GetUnityContainer returns rather than from a disposable
            // child scope as the other methods here do.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var _shippingorderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var orderids = wavedatas.Select(s => s.SHIPPING_ORDER_ID).ToList();
            // Loads every detail line of every order in the wave with one query; duplicate order
            // ids in wavedatas only repeat a value inside Contains.
            var shippingOrderDetails = _shippingorderDetailCrud.GetByQuery(q => orderids.Contains(q.SHIPPING_ORDER_ID), false, false).ToList();
            foreach (var item in shippingOrderDetails)
            {
                var ischange = false;
                // A plain string comparison, so a null rule on either side also counts as
                // different. For example, a line on R1 with template R2 is recorded with R1 and
                // set to R2; a template with no rule sets the line's rule to null.
                if (item.ALLOCATE_RULE_ID != wavetemplateModel.ALLOCATED_RULE_ID)
                {
                    var det = new WaveShippingDetail();
                    det.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                    det.LINE_ID = item.LINE_ID;
                    det.ALLOCATE_RULE_ID = item.ALLOCATE_RULE_ID;
                    list.Add(det);
                    item.ALLOCATE_RULE_ID = wavetemplateModel.ALLOCATED_RULE_ID;
                    ischange = true;
                    // Writes one log entry per changed line, so a wave with many lines adds many
                    // entries to LogList.
                    CommonMethod.InsertLog(LogList, C.R("Outbound_000275"), true, new string[] { wavetemplateModel.ALLOCATED_RULE_ID });
                }
                // The zone is written whenever the template has one, even when the line already
                // holds it, and its earlier value is not recorded.
                if (!string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_ZONE_ID))
                {
                    item.ZONE_ID = wavetemplateModel.ALLOCATED_ZONE_ID;
                    ischange = true;
                    CommonMethod.InsertLog(LogList, C.R("Outbound_000276"), true, new string[] { wavetemplateModel.ALLOCATED_ZONE_ID });
                }
                // Only lines with at least one change are passed to Update.
                if (ischange)
                {
                    _shippingorderDetailCrud.Update(item);
                }
            }
            // All updates go out in one commit; the returned list is empty when no line needed a
            // rule change.
            _unitOfWork.Commit(true);
            return list;
        }
        /// <summary>
        /// 波次模板更新校验数据-出现异常之后回滚
        /// </summary>
        public void WaveRecoveryAllocateRule(List<WaveShippingDetail> detailList, WHConfigQueryDTO wh = null, bool isAllocateRule = false, bool isAllocateZone = false)
        {
            // The child scope gives this rollback its own unit of work, separate from whatever
            // failed.
            using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var _shippingorderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
                var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (var item in detailList)
                {
                    // The detail key is the order id followed by the line id.
                    var det = _shippingorderDetailCrud.GetByID(new object[] { item.SHIPPING_ORDER_ID, item.LINE_ID });
                    if (isAllocateRule)
                    {
                        // Restores the rule recorded by WaveAllocateUpdateCheck only when the
                        // caller asks for it.
                        det.ALLOCATE_RULE_ID = item.ALLOCATE_RULE_ID;
                    }
                    if (isAllocateZone)
                    {
                        // The zone is reset to an empty string rather than to an earlier value,
                        // because WaveAllocateUpdateCheck records no earlier zone.
                        det.ZONE_ID = "";
                    }
                    _shippingorderDetailCrud.Update(det);
                }
                // One commit covers every line in detailList.
                _unitOfWork.Commit(true);
            }
        }
        /// <summary>
        /// 获取波次订单并标记执行号: the template's candidate orders (GetWaveSerachRes; only the given orders when ids are
        /// passed) go into listWave and are stamped with a new wave action id (WaveUpdateActionID), by which the later steps
        /// of the run (UpdateWaveExecRes) find them; returns that id.
        /// </summary>
        public string GetUpdateOrderWaveActionID(wave_template template, List<string> logList, ref List<WaveRenturn> listWave, WHConfigQueryDTO wh, List<string> shippingOrderIds = null)
        {
            string orderby = null;
            // GetWaveSerachRes fills orderby through the ref parameter and returns the candidate
            // rows for the template, limited to shippingOrderIds when that list is given.
            listWave = GetWaveSerachRes(_unity, template.WAVE_TEMPLATE_ID, logList, ref orderby, shippingOrderIds);
            // The id is created even when no order qualifies; the "N" format gives 32 hex digits
            // with no hyphens.
            var waveActionId = Guid.NewGuid().ToString("N");
            if (listWave.Count > 0)
            {
                // Distinct is used because listWave can hold several rows for one order; passing
                // null for iswave leaves IS_WAVE unchanged.
                WaveUpdateActionID(listWave.Select(w => w.SHIPPING_ORDER_ID).Distinct().ToList(), waveActionId, null, wh);
            }
            return waveActionId;
        }

        /// <summary>
        /// 修改出货单关联ID
        /// </summary>
        public void WaveUpdateActionID(List<string> orderList, string waveactionid, string iswave, WHConfigQueryDTO wh = null)
        {
            using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var _shippingorderCrud = unity.Resolve<CrudRepository<shipping_order>>();
                var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var orderModels = _shippingorderCrud.GetByQuery(q => orderList.Contains(q.SHIPPING_ORDER_ID), false, false);
                foreach (var item in orderModels)
                {
                    if (!orderList.Contains(item.SHIPPING_ORDER_ID))
                    {
                        throw new Exception(item + C.R("Outbound_000277"));
                    }
                    // A null argument means "leave this field unchanged", so a caller can set only
                    // the action id or only the wave flag.
                    if (waveactionid != null)
                    {
                        item.WAVE_ACTION_ID = waveactionid;
                    }
                    if (iswave != null)
                    {
                        item.IS_WAVE = iswave;
                    }
                }
                // Both field changes for all matched orders are committed together.
                _unitOfWork.Commit(true);
            }
        }
        /// <summary>
        /// 更新海外仓波次信息-如果运行失败则标记出货单
        /// </summary>
        /// <param name="waveactionid"></param>
        /// <param name="notWaveID">状态为锁定、创单不符合发货出去的出货单号</param>
        /// <param name="wh"></param>
        /// <returns>成功有返回数据</returns>
        public bool UpdateWaveExecRes(string waveactionid, List<string> notWaveID = null, WHConfigQueryDTO wh = null, List<string> waveids = null)
        {
            var outorderList = new List<shipping_order>();
            using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var _shippingorderCrud = unity.Resolve<CrudRepository<shipping_order>>();
                var _shippingprocessCrud = unity.Resolve<CrudRepository<shipping_process>>();
                var _shippingprocesslCrud = unity.Resolve<CrudRepository<shipping_process_list>>();
                var commandService = unity.Resolve<OutboundCommonMethod>();
                var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Takes every order stamped with this action id, whether or not it ended up in a
                // wave.
                var orderList = _shippingorderCrud.GetByQuery(q => q.WAVE_ACTION_ID == waveactionid, false, false).ToList();
                if (notWaveID != null)
                {
                    // Orders that got no WAVE_ID are appended to the caller's notWaveID list in
                    // place; when the caller passes null, they are simply ignored.
                    var starrList = orderList.Where(s => string.IsNullOrWhiteSpace(s.WAVE_ID)).Select(s => s.SHIPPING_ORDER_ID).ToList();
                    if (starrList != null && starrList.Count > 0)
                    {
                        notWaveID.AddRange(starrList);
                    }
                }
                // Only orders that received a WAVE_ID are marked as waved below.
                outorderList = orderList.Where(s => !string.IsNullOrWhiteSpace(s.WAVE_ID)).ToList();
                if (outorderList.Count > 0)
                {
                    var orderidlist = outorderList.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    // Process headers and step rows for all waved orders are fetched in bulk and
                    // matched to each order in memory.
                    var processList = _shippingprocessCrud.GetByQuery(q => orderidlist.Contains(q.ORDER_ID), false, false);
                    var processlList = _shippingprocesslCrud.GetByQuery(d => orderidlist.Contains(d.ORDER_ID), false, false).ToList();
                    foreach (var item in outorderList)
                    {
                        item.IS_WAVE = "Y";
                        _shippingorderCrud.Update(item);
                        var processmodel = processList.FirstOrDefault(f => f.ORDER_ID == item.SHIPPING_ORDER_ID);
                        // Steps are sorted by SEQ_NO so GetOperationFlowStatus sees them in
                        // sequence.
                        var processlmodellist = processlList.Where(q => q.ORDER_ID == item.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO).ToList();
                        // Only the first step whose operation is Wave is completed.
                        var processlmodel = processlmodellist.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
                        if (processlmodel != null)
                        {
                            processlmodel.PROCESS_STATUS = ProcessStatus.Complete;
                            processlmodel.EXECUTE_E_DATE = DateTime.Now;
                            // Keeps an existing start time; if there is none, the start and end
                            // times are both set to now.
                            processlmodel.EXECUTE_B_DATE = processlmodel.EXECUTE_B_DATE == null ? DateTime.Now : processlmodel.EXECUTE_B_DATE;
                            AutoFillModelData(processlmodel);
                            _shippingprocesslCrud.Update(processlmodel);
                        }
                        // The order's flow is recomputed from all of its steps, including the Wave
                        // step just completed.
                        processmodel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(item.SHIPPING_ORDER_ID, processmodel.ORDER_OPERATION_FLOW, processlmodellist);
                        _shippingprocessCrud.Update(processmodel);
                    }
                    // Each given wave id gets its status refreshed through the same work context,
                    // so the refresh joins this commit.
                    if (waveids!=null && waveids.Any())
                    {
                        foreach (var waveid in waveids)
                        {
                            commandService.UpdateWaveStatus("", waveid, null, unity);
                        }
                    }
                    // The commit happens only when at least one order was waved; otherwise nothing
                    // is written.
                    _unitOfWork.Commit(true);
                }
            }
            // False means no order stamped with this action id got a wave.
            return outorderList.Count > 0;
        }
        /// <summary>
        /// 取消运行波次关联出货单状态操作
        /// </summary>
        /// <returns></returns>
        public void CancelShippingOrderIsWave(List<string> orderidList, IWmsWorkContext unity)
        {
            // The caller supplies the work context and nothing here calls Commit, so committing is
            // up to the caller.
            var _shippingorderCrud = unity.Resolve<CrudRepository<shipping_order>>();
            var _shippingorderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _shippingprocessCrud = unity.Resolve<CrudRepository<shipping_process>>();
            var _shippingprocesslCrud = unity.Resolve<CrudRepository<shipping_process_list>>();
            var commandService = unity.Resolve<OutboundCommonMethod>();
            // Process rows, orders and detail lines for all ids are loaded once and matched per
            // order in memory.
            var processList = _shippingprocessCrud.GetByQuery(q => orderidList.Contains(q.ORDER_ID), false, false);
            var processlList = _shippingprocesslCrud.GetByQuery(d => orderidList.Contains(d.ORDER_ID), false, false).ToList();
            var outorderList = _shippingorderCrud.GetByQuery(q => orderidList.Contains(q.SHIPPING_ORDER_ID), false,false).ToList();
            var detailModels = _shippingorderDetailCrud.GetByQuery(q => orderidList.Contains(q.SHIPPING_ORDER_ID), false, false).ToList();
            foreach (var item in outorderList)
            {
                // Undoes the marks a wave run leaves: IS_WAVE back to N, and the action id and
                // wave id cleared.
                item.IS_WAVE = "N";
                item.WAVE_ACTION_ID = "";
                item.WAVE_ID = null;
                AutoFillModelData(item);
                _shippingorderCrud.Update(item);
                // Clears the zone on each detail line of the order, as WaveRecoveryAllocateRule
                // does when it resets zones.
                detailModels.Where(w=>w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList().ForEach(f => 
                {
                    f.ZONE_ID = "";
                    _shippingorderDetailCrud.Update(f);
                });
                var processmodel = processList.FirstOrDefault(f => f.ORDER_ID == item.SHIPPING_ORDER_ID);
                var processlmodellist = processlList.Where(q => q.ORDER_ID == item.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO).ToList();
                var processlmodel = processlmodellist.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
                if (processlmodel != null)
                {
                    // The Wave step goes back to New with both dates cleared, and the order's flow
                    // is then recomputed from the reset steps.
                    processlmodel.PROCESS_STATUS = ProcessStatus.New;
                    processlmodel.EXECUTE_E_DATE = null;
                    processlmodel.EXECUTE_B_DATE = null;
                    AutoFillModelData(processlmodel);
                    _shippingprocesslCrud.Update(processlmodel);
                }
                processmodel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(item.SHIPPING_ORDER_ID, processmodel.ORDER_OPERATION_FLOW, processlmodellist);
                AutoFillModelData(processmodel);
                _shippingprocessCrud.Update(processmodel);
            }
        }

        /// <summary>
        /// 校验常规异常波次模板
        /// </summary>
        /// <param name="waveTemplate"></param>
        /// <param name="IsStandardWaveTemplateExec"></param>
        public void CheckNonStandardWaveTemplateType(wave_template waveTemplate, bool IsStandardWaveTemplateExec)
        {
            // Runs flagged as B2B or B2C through SetIsB2BExecWave skip this check entirely.
            if (_isB2bOrB2c)
            {
                return;
            }
            var NonstandardValue = CacheSysSetting.GetSettingValue(_unity, "SYS-Sony-10006");
            // The rule works both ways: a standard run is refused for a template that the setting
            // marks as non-standard, and a non-standard run is refused for one it doesn't mark.
            if (IsStandardWaveTemplateExec)
            {
                if (this.IsNonstandardExec(NonstandardValue, waveTemplate))
                    throw new BusinessException("波次模板[" + waveTemplate.WAVE_TEMPLATE_ID + "],不能用常规波次模板运行,请查看SYS-Sony-10006设置");
            }
            else
            {
                if (!this.IsNonstandardExec(NonstandardValue, waveTemplate))
                    throw new BusinessException("波次模板[" + waveTemplate.WAVE_TEMPLATE_ID + "],不能用非常规波次模板运行,请查看SYS-Sony-10006设置");
            }

        }

        /// <summary>
        /// 待执行波次状态，是否是B2B和B2C出货单
        /// </summary>
        /// <param name="isB2bOrB2c"></param>
        public void SetIsB2BExecWave(bool isB2bOrB2c)
        {
            this._isB2bOrB2c = isB2bOrB2c;
        }

        /// <summary>
        /// Sorts the orders by the SEQ_NO each order has in execdatas; ToDictionary throws if
        /// execdatas lists the same order id twice.
        /// </summary>
        private List<v_shipping_list> GroupOrder(IQueryable<v_shipping_list> orders, List<WaveRenturn> execdatas)
        {
            return orders.Sort("SHIPPING_ORDER_ID", execdatas.ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO)).ToList();
        }

        /// <summary>
        /// 保存波次中订单
        /// </summary>
        public List<SyncResult> SaveWaveDatas(object obj, wave_template wavetemplateModel, wave_log logentity, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            // Fixed sequence number given to the stockup status row built below.
            int s = 15;
            var result = new List<SyncResult>();
            // obj must be this list type; any other object makes the as cast return null, and the
            // loop below throws before any per-wave error handling.
            var dictlist = obj as List<Dictionary<string, List<WavePreViewDTO>>>;
            // The login user is set before any entity is filled, so AutoFillModelData runs under
            // that user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var cache = CacheManager.GetCache(); //Redis
            // The session warehouse is only a fallback for the header's WH_ID when wh carries
            // none.
            var warehouse = CommonHelper.GetWarehouseFromSession();
            // Worked out once for the whole batch; it ends up as "Y" in WAVE_UDF6 on every wave
            // header.
            var exeNonStand = !_isB2bOrB2c && IsNonstandardExec(wavetemplateModel);
            // Each dictionary becomes one wave, built in its own child scope with its own commit.
            // A failure is recorded as an N result and the loop moves on, so waves saved earlier
            // stay committed.
            foreach (var dict in dictlist)
            {
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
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
                        // Only the first entry of each dictionary is used; an empty dictionary or
                        // empty row list throws here and is handled by the catch.
                        var waveModelBulk = dict.FirstOrDefault().Value;
                        var waveId = waveModelBulk.First().WAVE_ID;

                        #region   波次模板头表

                        var waveModel = new wave();

                        // Keeps the wave id from the preview when one is given; otherwise the next
                        // number is drawn from the WAVE sequence.
                        waveModel.WAVE_ID = string.IsNullOrEmpty(waveId) ?
                            seqGen.GenNextNumStr(ManualSeqKeyCodeEnum.WAVE.ToString(), null) : waveId;
                        // Counts preview rows, which can exceed the number of distinct orders used
                        // further down.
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
                        waveModel.WAVE_UDF6 = exeNonStand ? "Y" : string.Empty;
                        if (wavetemplateModel.PLAN_HANDLE_TIME > 0)
                        {
                            // Sets a planned time, stored as text. For example, a PLAN_HANDLE_TIME
                            // of 30 stores the current time plus 30 minutes in yyyy-MM-dd HH:mm:ss
                            // form.
                            waveModel.WAVE_UDF1 = DateTime.Now.AddMinutes((double)wavetemplateModel.PLAN_HANDLE_TIME)
                                .ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        //归类到波次波次
                        var orderidsList = waveModelBulk.Select(ss => ss.SHIPPING_ORDER_ID).ToArray();
                        // Each of the three totals comes from a named SQL value over the order
                        // ids. An empty result leaves the field unset, and text that does not
                        // parse as a decimal throws into the catch, so no wave is saved.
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

                        // Iterates the same rows as waveModelBulk, one detail row per preview row.
                        foreach (var eachWavePreView in dict.FirstOrDefault().Value)
                        {
                            var waveDetailModel = new wave_detail();
                            waveDetailModel.WH_ID = waveModel.WH_ID;
                            waveDetailModel.WAVE_ID = waveModel.WAVE_ID;
                            waveDetailModel.SHIPPING_ORDER_ID = eachWavePreView.SHIPPING_ORDER_ID;
                            // Line numbers follow insertion order: the first row gets 1, the
                            // second 2, and so on.
                            waveDetailModel.LINE_ID = waveDetails.Count + 1;
                            AutoFillModelData(waveDetailModel);
                            waveDetails.Add(waveDetailModel);
                        }

                        #endregion 波次明细


                        #region 订单更新

                        // The distinct order ids are reused below for the order and process-step
                        // queries.
                        var orderidsList2 = waveModelBulk.Select(ss => ss.SHIPPING_ORDER_ID).Distinct().ToList();
                        //更新订单相关字段
                        var shippingOrders = shipOrderRepository.GetByQuery(a => orderidsList2.Contains(a.SHIPPING_ORDER_ID));
                        // Writing WAVE_ID on each order is what later lets UpdateWaveExecRes tell
                        // waved orders from the rest.
                        foreach (var eachShipOrder in shippingOrders)
                        {
                            eachShipOrder.WAVE_ID = waveModel.WAVE_ID;
                            AutoFillModelData(eachShipOrder);
                        }

                        // Derives the wave status from order stockup. With three orders, one
                        // stocked up gives PartStockup, all three give Stockup, and none leaves
                        // the status at New.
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
                            // Holds the steps kept after the deletions above, used to recompute
                            // each order's flow.
                            var newShipList = shippingProList2.FindAll(x => x.EXECUTE_OPSTEP_SC != OrderOptionStep.Review && x.EXECUTE_OPSTEP_SC != OrderOptionStep.Weight &&
                                           x.EXECUTE_OPSTEP_SC != OrderOptionStep.Hands);

                            var shippingProRep = _unity.Resolve<CrudRepository<shipping_process>>();
                            foreach (var shippingPro in shippingProRep.GetByQuery(x => orderidsList2.Contains(x.ORDER_ID)))
                            {
                                var newshiplist = newShipList.FindAll(x => x.ORDER_ID == shippingPro.ORDER_ID);
                                if (newshiplist != null)
                                {
                                    // The flow is rebuilt from the remaining steps, and the
                                    // weight, review and handover flags are set to N to match the
                                    // removed steps.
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
                            // Applies when the template's stockup mode is ORDER, STORE or any
                            // non-empty value.
                            if (wavetemplateModel.WAVE_STOCKUP_MODE == WaveStockUpMode.ORDER ||
                                wavetemplateModel.WAVE_STOCKUP_MODE == WaveStockUpMode.STORE ||
                                !string.IsNullOrEmpty(wavetemplateModel.WAVE_STOCKUP_MODE)
                            )
                            {
                                if (waveStatusDict.Key == OrderOptionStep.Stockup.ToString())
                                {
                                    var stockupWaveStatusModel = new wave_status();
                                    stockupWaveStatusModel.GUID = Guid.NewGuid().ToString("N");
                                    // This row uses the fixed sequence 15 and status 20, whatever
                                    // the code's own key is.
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
                            // Status rows are created only for these steps; large-sales waves also
                            // leave out CheckDone and PackDone.
                            var checkWaveStatusKey = new[] {OrderOptionStep.Created.ToString(), OrderOptionStep.Stockup
                                .ToString(), OrderOptionStep.PickedDone.ToString(), OrderOptionStep.CheckDone.ToString(),
                                OrderOptionStep.PackDone.ToString() , OrderOptionStep.WaveFinished.ToString()};
                            if (waveModel.WAVE_TYPE == WaveType.LargeSales)
                            {
                                checkWaveStatusKey = new[] {
                                    OrderOptionStep.Created.ToString(), OrderOptionStep.Stockup.ToString(),
                                     OrderOptionStep.PickedDone.ToString(),OrderOptionStep.WaveFinished.ToString()};
                            }
                            if (checkWaveStatusKey.Contains(waveStatusDict.Key))
                            {
                                var eachWaveStatusModel = new wave_status();
                                eachWaveStatusModel.GUID = Guid.NewGuid().ToString("N");
                                // The code key must be numeric, since it becomes both the sequence
                                // and the status value; a non-numeric key throws into the catch.
                                eachWaveStatusModel.SEQ_NO = Convert.ToDecimal(waveStatusDict.Key);
                                eachWaveStatusModel.STATUS = int.Parse(waveStatusDict.Key);
                                eachWaveStatusModel.STATUS_NAME = waveStatusDict.Value;
                                eachWaveStatusModel.WAVE_ID = waveModel.WAVE_ID;
                                eachWaveStatusModel.WH_ID = waveModel.WH_ID;
                                // The Created row is stamped as already done, by the logged-in
                                // user, at the moment the wave is saved.
                                if (waveStatusDict.Key == OrderOptionStep.Created.ToString())
                                {
                                    eachWaveStatusModel.EXECUTE_BY = loginUser.UserID;
                                    eachWaveStatusModel.EXECUTE_B_DATE = DateTime.Now;
                                    eachWaveStatusModel.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData(eachWaveStatusModel);
                                waveStatusLst.Add(eachWaveStatusModel);
                            }

                        }
                        // The header, detail rows and status rows are added in this scope and
                        // saved by the single commit below.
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
                        // A successful wave reports its id, and the number of preview rows as the
                        // line id.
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
                                // Runs in the background, logging the wave id, warehouse id and
                                // template id as JSON under a warehouse-specific key.
                                ScopedTask.Run(taskUnity =>
                                {
                                    MessageTool.SaveEventLog("WMS", Hint("Outbound_000282")//备货任务队列
                                                                                           , JsonEx.JsonConvert.JsonSerializer(new string[] { waveModel.WAVE_ID, waveModel.WH_ID, wavetemplateModel.WAVE_TEMPLATE_ID }, false), loginUser, userssid, null, null, $"{waveModel.WH_ID}-备货");
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed wave still adds one result, so results line up one-for-one with
                        // dictlist entries; the id fields are left empty and the exception text
                        // follows the error hint.
                        result.Add(new SyncResult()
                        {
                            WH_ID = "", //根绝首单位置
                            DATA_ID = "",
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = Hint("Outbound_000283") + ex.Message//save exception
                        });
                        // Moves on to the next dictionary without undoing waves already committed.
                        continue;
                    }
                }
            }

            // Holds one entry per processed dictionary, in input order.
            return result;
        }

        /// <summary>The message text of a resource key.</summary>
        private string Hint(string key) => C.R(key);
    }
}
