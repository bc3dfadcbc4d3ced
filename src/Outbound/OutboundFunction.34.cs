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
            var list = new List<WaveShippingDetail>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var _shippingorderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var orderids = wavedatas.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var shippingOrderDetails = _shippingorderDetailCrud.GetByQuery(q => orderids.Contains(q.SHIPPING_ORDER_ID), false, false).ToList();
            foreach (var item in shippingOrderDetails)
            {
                var ischange = false;
                // Only lines whose rule actually changes are returned, with their previous rule,
                // for WaveRecoveryAllocateRule to restore. A zone-only change adds no entry.
                if (item.ALLOCATE_RULE_ID != wavetemplateModel.ALLOCATED_RULE_ID)
                {
                    var det = new WaveShippingDetail();
                    det.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                    det.LINE_ID = item.LINE_ID;
                    det.ALLOCATE_RULE_ID = item.ALLOCATE_RULE_ID;
                    list.Add(det);
                    item.ALLOCATE_RULE_ID = wavetemplateModel.ALLOCATED_RULE_ID;
                    ischange = true;
                    CommonMethod.InsertLog(LogList, C.R("Outbound_000275"), true, new string[] { wavetemplateModel.ALLOCATED_RULE_ID });
                }
                // An empty template zone leaves each line's zone as it is. Otherwise every line
                // gets the template zone, whether or not its rule changed.
                if (!string.IsNullOrEmpty(wavetemplateModel.ALLOCATED_ZONE_ID))
                {
                    item.ZONE_ID = wavetemplateModel.ALLOCATED_ZONE_ID;
                    ischange = true;
                    CommonMethod.InsertLog(LogList, C.R("Outbound_000276"), true, new string[] { wavetemplateModel.ALLOCATED_ZONE_ID });
                }
                if (ischange)
                {
                    _shippingorderDetailCrud.Update(item);
                }
            }
            // All rule and zone updates for the selected orders are written in this single commit.
            _unitOfWork.Commit(true);
            return list;
        }
        /// <summary>
        /// 波次模板更新校验数据-出现异常之后回滚
        /// </summary>
        public void WaveRecoveryAllocateRule(List<WaveShippingDetail> detailList, WHConfigQueryDTO wh = null, bool isAllocateRule = false, bool isAllocateZone = false)
        {
            using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                var _shippingorderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
                var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (var item in detailList)
                {
                    // The key order is shipping order ID, then line ID.
                    var det = _shippingorderDetailCrud.GetByID(new object[] { item.SHIPPING_ORDER_ID, item.LINE_ID });
                    if (isAllocateRule)
                    {
                        // This restores the rule recorded before the template rule was applied.
                        det.ALLOCATE_RULE_ID = item.ALLOCATE_RULE_ID;
                    }
                    if (isAllocateZone)
                    {
                        // The previous zone was never recorded, so recovery clears the zone
                        // instead of restoring it.
                        det.ZONE_ID = "";
                    }
                    _shippingorderDetailCrud.Update(det);
                }
                _unitOfWork.Commit(true);
            }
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
                    // A null argument leaves the field unchanged, while an empty string overwrites
                    // it.
                    if (waveactionid != null)
                    {
                        item.WAVE_ACTION_ID = waveactionid;
                    }
                    if (iswave != null)
                    {
                        item.IS_WAVE = iswave;
                    }
                }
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
        public bool UpdateWaveExecRes(string waveactionid, List<string> notWaveID, WHConfigQueryDTO wh = null, List<string> waveids = null)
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
                // Orders are linked to the run only through WAVE_ACTION_ID, as set by
                // WaveUpdateActionID.
                var orderList = _shippingorderCrud.GetByQuery(q => q.WAVE_ACTION_ID == waveactionid, false, false).ToList();
                if (notWaveID != null)
                {
                    // Orders the run did not assign to a wave are appended to the caller's
                    // notWaveID list. The caller sees them there.
                    var starrList = orderList.Where(s => string.IsNullOrWhiteSpace(s.WAVE_ID)).Select(s => s.SHIPPING_ORDER_ID).ToList();
                    if (starrList != null && starrList.Count > 0)
                    {
                        notWaveID.AddRange(starrList);
                    }
                }
                // Only orders that received a WAVE_ID are marked IS_WAVE "Y" and have their wave
                // step completed.
                outorderList = orderList.Where(s => !string.IsNullOrWhiteSpace(s.WAVE_ID)).ToList();
                if (outorderList.Count > 0)
                {
                    var orderidlist = outorderList.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    var processList = _shippingprocessCrud.GetByQuery(q => orderidlist.Contains(q.ORDER_ID), false, false);
                    var processlList = _shippingprocesslCrud.GetByQuery(d => orderidlist.Contains(d.ORDER_ID), false, false).ToList();
                    foreach (var item in outorderList)
                    {
                        item.IS_WAVE = "Y";
                        _shippingorderCrud.Update(item);
                        var processmodel = processList.FirstOrDefault(f => f.ORDER_ID == item.SHIPPING_ORDER_ID);
                        var processlmodellist = processlList.Where(q => q.ORDER_ID == item.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO).ToList();
                        var processlmodel = processlmodellist.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
                        if (processlmodel != null)
                        {
                            processlmodel.PROCESS_STATUS = ProcessStatus.Complete;
                            processlmodel.EXECUTE_E_DATE = DateTime.Now;
                            // An existing start time is kept, and it is filled only when the step
                            // never started.
                            processlmodel.EXECUTE_B_DATE = processlmodel.EXECUTE_B_DATE == null ? DateTime.Now : processlmodel.EXECUTE_B_DATE;
                            AutoFillModelData(processlmodel);
                            _shippingprocesslCrud.Update(processlmodel);
                        }
                        // The flow status is recomputed from the SEQ_NO-ordered step list after
                        // the wave step is updated, so the new status reflects the completed step.
                        processmodel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(item.SHIPPING_ORDER_ID, processmodel.ORDER_OPERATION_FLOW, processlmodellist);
                        _shippingprocessCrud.Update(processmodel);
                    }
                    // Wave status updates use the same context, so they commit together with the
                    // order changes.
                    if (waveids!=null && waveids.Any())
                    {
                        foreach (var waveid in waveids)
                        {
                            commandService.UpdateWaveStatus("", waveid, null, unity);
                        }
                    }
                    // Nothing is committed when no order received a wave.
                    _unitOfWork.Commit(true);
                }
            }
            // The result is true only when at least one order was assigned a wave.
            return outorderList.Count > 0;
        }
        /// <summary>
        /// 取消运行波次关联出货单状态操作
        /// </summary>
        /// <returns></returns>
        public void CancelShippingOrderIsWave(List<string> orderidList, IWmsWorkContext unity)
        {
            // Nothing is committed here. The caller owns the context passed in and must commit it.
            var _shippingorderCrud = unity.Resolve<CrudRepository<shipping_order>>();
            var _shippingorderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _shippingprocessCrud = unity.Resolve<CrudRepository<shipping_process>>();
            var _shippingprocesslCrud = unity.Resolve<CrudRepository<shipping_process_list>>();
            var commandService = unity.Resolve<OutboundCommonMethod>();
            var processList = _shippingprocessCrud.GetByQuery(q => orderidList.Contains(q.ORDER_ID), false, false);
            var processlList = _shippingprocesslCrud.GetByQuery(d => orderidList.Contains(d.ORDER_ID), false, false).ToList();
            var outorderList = _shippingorderCrud.GetByQuery(q => orderidList.Contains(q.SHIPPING_ORDER_ID), false,false).ToList();
            var detailModels = _shippingorderDetailCrud.GetByQuery(q => orderidList.Contains(q.SHIPPING_ORDER_ID), false, false).ToList();
            foreach (var item in outorderList)
            {
                // This undoes the run link: IS_WAVE becomes "N", the action ID becomes empty and
                // the wave ID becomes null.
                item.IS_WAVE = "N";
                item.WAVE_ACTION_ID = "";
                item.WAVE_ID = null;
                AutoFillModelData(item);
                _shippingorderCrud.Update(item);
                detailModels.Where(w=>w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList().ForEach(f => 
                {
                    // Every detail line of the order loses its zone, including zones not set by a
                    // wave template.
                    f.ZONE_ID = "";
                    _shippingorderDetailCrud.Update(f);
                });
                var processmodel = processList.FirstOrDefault(f => f.ORDER_ID == item.SHIPPING_ORDER_ID);
                var processlmodellist = processlList.Where(q => q.ORDER_ID == item.SHIPPING_ORDER_ID).OrderBy(o => o.SEQ_NO).ToList();
                var processlmodel = processlmodellist.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
                if (processlmodel != null)
                {
                    // The wave step goes back to New with both execution times cleared, so a later
                    // run treats it as never started.
                    processlmodel.PROCESS_STATUS = ProcessStatus.New;
                    processlmodel.EXECUTE_E_DATE = null;
                    processlmodel.EXECUTE_B_DATE = null;
                    AutoFillModelData(processlmodel);
                    _shippingprocesslCrud.Update(processlmodel);
                }
                // The flow status is recomputed after the step reset so it matches the reverted
                // steps.
                processmodel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(item.SHIPPING_ORDER_ID, processmodel.ORDER_OPERATION_FLOW, processlmodellist);
                AutoFillModelData(processmodel);
                _shippingprocessCrud.Update(processmodel);
            }
        }
        /// <summary>
        /// 异步进行批数据运行-使用该方法进行处理URL传参长度超限
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> ExecWaveBuild(wave_template wavetemplateModel, string waveactionid, List<WaveRenturn> execdatas, ref decimal execcount, List<string> LogList, wave_log logentity, WHConfigQueryDTO wh = null)
        {
            var Result = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            //数据分组处理-转换为字典数据，根据不同条件处理为不同数据
            Dictionary<string, List<WavePreViewDTO>> pagedatas = GroupOrder(unity, wavetemplateModel, waveactionid, execdatas, LogList, wh);
            // When grouping yields nothing, one failed result keyed by waveactionid is returned
            // and nothing runs. execcount is then left at the caller's value.
            if (pagedatas.Count == 0)
            {
                Result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = waveactionid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("Outbound_000278")
                });
                return Result;
            }
            CommonMethod.InsertLog(LogList, C.R("Outbound_000279"), false,new string[] { pagedatas.Count.ToString() });
            var waveDelegates = new List<SaveWaveDelegate>();
            var waveparams = new List<Object>();
            foreach (var item in pagedatas)
            {
                var del = new SaveWaveDelegate(SaveWaveDatas);
                // Each group is wrapped in its own one-entry dictionary, so every parallel
                // SaveWaveDatas call handles exactly one group.
                waveparams.Add(new Dictionary<string, List<WavePreViewDTO>> { { item.Key, item.Value } });
                waveDelegates.Add(del);
            }
            var results = waveparams.ThreadExecLimit<Dictionary<string, List<WavePreViewDTO>>>(false).GetResult((item, index) =>
            {
                // The login user and session ID are passed into every group call as arguments.
                return SaveWaveDatas(item, wavetemplateModel, logentity, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
            });
            Result.AddRange(results);
            var execList = Result.Where(w => w.IS_OK == "Y").ToList();
            // Each successful group reports its processed line count as text in DATA_LINE_ID, and
            // those counts are summed. For example, groups returning "3" and "5" give execcount 8.
            // decimal.Parse throws if a successful result carries a non-numeric value.
            execcount = execList.Sum(s => decimal.Parse(s.DATA_LINE_ID));
            return Result;
        }

        /// <summary>
        /// 校验常规异常波次模板
        /// </summary>
        /// <param name="waveTemplate"></param>
        /// <param name="IsStandardWaveTemplateExec"></param>
        public void CheckNonStandardWaveTemplateType(wave_template waveTemplate, bool IsStandardWaveTemplateExec)
        {
            // B2B and B2C runs skip this check entirely. The flag comes from SetIsB2BExecWave,
            // which must run first.
            if (_isB2bOrB2c)
            {
                return;
            }
            var NonstandardValue = CacheSysSetting.GetSettingValue(_unity, "SYS-Sony-10006");
            // In a standard run, a template that IsNonstandardExec flags under setting
            // SYS-Sony-10006 is rejected. A non-standard run requires such a template.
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
    }
}
