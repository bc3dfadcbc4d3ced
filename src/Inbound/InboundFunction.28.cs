/*
 * Builds and rebuilds the ordered list of process steps for an inbound receipt. GetInWhFlowInfo
 * turns the step switches on a ReceiptProcessEditDTO into a new step list numbered 10, 20, 30 and
 * so on. It checks that list against the receipt's stored steps so no step is removed or inserted
 * at or before the furthest started step. It then carries over stored progress and appends any
 * stored Closed and Cancelled rows. FlowInitialization builds the first step list from the owner's
 * process setting, choosing that setting by filter rules when none is stored, and replaces the
 * receipt's stored header and step rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Reflection;
using SCM.WMS7.Model.DynamicModel;
using System.Data;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        /// <summary>
        /// 获取在库流程信息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="receiptid">主ID</param> 
        /// <param name="ReceiptProcessDTO">相关流程编辑DTO</param>
        /// <param name="status">当前动作状态</param> 
        /// <returns></returns>
        public List<receipt_process_list> GetInWhFlowInfo(Quantum.Framework.IWmsWorkContext unity, string receiptid, ReceiptProcessEditDTO ReceiptProcessDTO, int status)
        {
            // Gap added above the highest sequence number when the Closed and Cancelled rows are
            // appended at the end.
            int sortnum = 10;
            //判断当前收货的流程状态是否允许执行
            List<receipt_process_list> addlist = new List<receipt_process_list>();
            // The stored steps supply codes, descriptions and progress for steps that already
            // exist, and they are the base for the removal and insertion checks below.
            List<receipt_process_list> rprlist = unity.Resolve<CrudRepository<receipt_process_list>>().GetByQuery(q => q.RECEIPT_ID == receiptid).OrderBy(o => o.SEQ_NO).ToList();

            List<StatusBar> statusflowlist = ReceiptProcessDTO.ReceiptStatusList;
            //把相应的流程状态追加进行
            List<PropertyInfo> bs = typeof(ReceiptProcessEditDTO).GetProperties().ToList();
            // Only kept steps get a sequence number, so skipped steps leave no gaps: three enabled
            // steps get 10, 20 and 30.
            int stepseq = 10;
            foreach (StatusBar item in statusflowlist)
            {
                var modal = new receipt_process_list();
                modal.WH_ID = ReceiptProcessDTO.WH_ID;
                modal.GUID = Guid.NewGuid().ToString("N");
                modal.RECEIPT_ID = ReceiptProcessDTO.RECEIPT_ID;
                // The stored code is compared as text with idxName. When a stored row matches, its
                // code and description are used instead of the StatusBar's.
                var rp = rprlist.Where(w => w.EXECUTE_RPSTEP_SC.ToString() == item.idxName).FirstOrDefault();
                if (rp != null)
                {
                    // A step is kept only when the DTO property named by StatusField holds "Y".
                    // When no such property exists, the StatusBar's own StatusValue decides
                    // instead.
                    PropertyInfo p = bs.Where(w => w.Name == item.StatusField).FirstOrDefault();
                    if (p != null)
                    {
                        object val = p.GetValue(ReceiptProcessDTO, null);
                        if (val != null && val.ToString() == "Y")
                        {
                            modal.EXECUTE_RPSTEP_SC = Convert.ToInt32(rp.EXECUTE_RPSTEP_SC);
                            modal.EXECUTE_RPSTEP_DESCR = rp.EXECUTE_RPSTEP_DESCR;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (item.StatusValue.Equals("Y"))
                        {
                            modal.EXECUTE_RPSTEP_SC = Convert.ToInt32(rp.EXECUTE_RPSTEP_SC);
                            modal.EXECUTE_RPSTEP_DESCR = rp.EXECUTE_RPSTEP_DESCR;
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                else
                {
                    // This is the same switch test as above, but the code is parsed from idxName
                    // and the description comes from StatusName. A non-numeric idxName makes
                    // Convert.ToInt32 throw.
                    PropertyInfo p = bs.Where(w => w.Name == item.StatusField).FirstOrDefault();
                    if (p != null)
                    {
                        object val = p.GetValue(ReceiptProcessDTO, null);
                        if (val != null && val.ToString() == "Y")
                        {
                            modal.EXECUTE_RPSTEP_SC = Convert.ToInt32(item.idxName);
                            modal.EXECUTE_RPSTEP_DESCR = item.StatusName;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (item.StatusValue.Equals("Y"))
                        {
                            modal.EXECUTE_RPSTEP_SC = Convert.ToInt32(item.idxName);
                            modal.EXECUTE_RPSTEP_DESCR = item.StatusName;
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                modal.SEQ_NO = stepseq;
                addlist.Add(modal);
                stepseq = stepseq + 10;
            }

            // Closed and Cancelled rows stay out of the comparison; they are re-appended at the
            // end instead.
            List<receipt_process_list> oldlist = rprlist.Where(w => !new int[] { CommonStatus.Cancelled, CommonStatus.Closed }.Contains(w.EXECUTE_RPSTEP_SC)).ToList();
            List<int> steplist = addlist.Select(s => s.EXECUTE_RPSTEP_SC).ToList();
            // This is the sequence number of the furthest stored step already past New. When Max
            // gives null, the bound stays 0 and nothing is blocked.
            decimal? oldmax = oldlist.Where(w => w.PROCESS_STATUS > ProcessStatus.New).Max(m => m.SEQ_NO);
            decimal maxstatus = 0;
            if (oldmax != null)
                maxstatus = (decimal)oldmax;
            // Stored steps missing from the new list would be dropped. With stored steps at 10, 20
            // and 30 and step 20 started, dropping step 10 or 20 throws Inbound_000143, naming the
            // started step and the dropped one.
            List<receipt_process_list> removelist = oldlist.Where(w => !steplist.Contains(w.EXECUTE_RPSTEP_SC)).ToList();
            if (removelist != null && removelist.Count > 0)
            {
                foreach (receipt_process_list item in removelist)
                {
                    if (item.SEQ_NO <= maxstatus)
                        throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000143"), oldlist.Where(f => f.SEQ_NO == maxstatus).FirstOrDefault().EXECUTE_RPSTEP_DESCR, item.EXECUTE_RPSTEP_DESCR));
                    else
                    {
                        //如果有发生业务单号的流程，不允许删除
                        if (item.PROCESS_STATUS > ProcessStatus.New)
                            throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000143"), item.EXECUTE_RPSTEP_DESCR));
                    }
                }
            }

            // This is the reverse check: steps in the new list that have no stored counterpart.
            List<int> addsteplist = oldlist.Select(s => s.EXECUTE_RPSTEP_SC).ToList();
            decimal? oldmaxnull = oldlist.Where(w => w.PROCESS_STATUS > ProcessStatus.New).Max(m => m.SEQ_NO);
            decimal addmaxstatus = 0;
            if (oldmaxnull != null)
                addmaxstatus = (decimal)oldmaxnull;

            List<receipt_process_list> addremovelist = addlist.Where(w => !addsteplist.Contains(w.EXECUTE_RPSTEP_SC)).ToList();
            if (addremovelist != null && addremovelist.Count > 0)
            {
                foreach (receipt_process_list item in addremovelist)
                {
                    // The new row's renumbered SEQ_NO is compared with the stored bound. With the
                    // furthest started step at 20, a new step landing at 10 or 20 throws
                    // Inbound_000144, while one landing at 30 or later is accepted.
                    if (item.SEQ_NO <= addmaxstatus)
                        throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000144"), oldlist.Where(f => f.SEQ_NO == addmaxstatus).FirstOrDefault().EXECUTE_RPSTEP_DESCR, item.EXECUTE_RPSTEP_DESCR));
                }
            }




            #region 如果过程中已经存在流程单号则使用


            // Kept steps inherit progress status and begin and end dates from the stored row with
            // the same code; new steps start as New.
            foreach (receipt_process_list item in addlist)
            {
                var temp = rprlist.Where(f => f.EXECUTE_RPSTEP_SC == item.EXECUTE_RPSTEP_SC).FirstOrDefault();
                if (temp != null)
                {
                    item.PROCESS_STATUS = temp.PROCESS_STATUS;
                    item.EXECUTE_B_DATE = temp.EXECUTE_B_DATE;
                    item.EXECUTE_E_DATE = temp.EXECUTE_E_DATE;
                }
                else
                    item.PROCESS_STATUS = ProcessStatus.New;
            }
            #endregion

            #region 关闭的截单动作需要插入表中
            // The stored Closed row is copied with MapData, not reused. The copy gets a fresh GUID
            // and a sequence number ten above the current maximum, so it follows every configured
            // step.
            var zhenjie = rprlist.Where(f => f.EXECUTE_RPSTEP_SC == CommonStatus.Closed).FirstOrDefault().MapData<receipt_process_list, receipt_process_list>(new receipt_process_list());
            if (zhenjie != null)
            {
                zhenjie.SEQ_NO = addlist.Max(m => m.SEQ_NO) + (decimal)sortnum;
                zhenjie.GUID = Guid.NewGuid().ToString("N");
                addlist.Add(zhenjie);
            }
            #endregion

            #region 撤销动作需要插入流程中
            // Cancelled is appended after Closed, so when both exist and the configured steps end
            // at 30, Closed gets 40 and Cancelled gets 50.
            var cancelled = rprlist.Where(f => f.EXECUTE_RPSTEP_SC == CommonStatus.Cancelled).FirstOrDefault().MapData<receipt_process_list, receipt_process_list>(new receipt_process_list());
            if (cancelled != null)
            {
                cancelled.SEQ_NO = addlist.Max(m => m.SEQ_NO) + (decimal)sortnum;
                cancelled.GUID = Guid.NewGuid().ToString("N");
                addlist.Add(cancelled);
            }
            #endregion

            return addlist;
        }

        /// <summary>
        /// 单据生成后产生流程数据
        /// </summary>
        public void FlowInitialization(Quantum.Framework.IWmsWorkContext unity, receipt rdata)
        {
            // Collects the step rows built from the owner setting until they are written at the
            // end.
            List<receipt_process_list> emplist = new List<receipt_process_list>();
            var repository = unity.Resolve<CrudRepositoryBase>();
            var common = unity.Resolve<InboundCommonMethod>();

            // When a header is stored, its ORPS_GUID names the owner setting to reuse.
            var processData = repository.GetByID<receipt_process>(rdata.RECEIPT_ID);

            var ownerProcessData = processData == null ? null : repository.Get<owner_rp_setting>(r => r.ORPS_GUID == processData.ORPS_GUID, false);
            // With no stored setting, the owner's rules for this receipt type are filtered against
            // a DTO built from the receipt and its arrival, transport, trade partner and extension
            // data.
            if (ownerProcessData == null)
            {

                //获取货主流程设置规则
                List<owner_rp_setting> ownerSettingRules = repository.GetByQuery<owner_rp_setting>(q => q.OWNER_ID == rdata.OWNER_ID && q.RECEIPT_TYPE_SC == rdata.RECEIPT_TYPE_SC, true).ToList();

                // The later Map calls fill this same dto instance rather than creating new ones.
                ReceiptEditDTO dto = WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(rdata);
                WmsAutoMapper.Mapper.Map<receipt_arrival, ReceiptEditDTO>(rdata.receipt_arrival, dto);
                WmsAutoMapper.Mapper.Map<receipt_transport, ReceiptEditDTO>(rdata.receipt_transport, dto);
                WmsAutoMapper.Mapper.Map<receipt_trade_partner, ReceiptEditDTO>(rdata.receipt_trade_partner, dto);

                //扩展数据
                var udfData = repository.GetByID<receipt_udf>(rdata.RECEIPT_ID);
                WmsAutoMapper.Mapper.Map<receipt_udf, ReceiptEditDTO>(udfData, dto);

                // OWNER_ID is set after all the maps, so it matches the receipt whatever the maps
                // wrote.
                dto.OWNER_ID = rdata.OWNER_ID;

                ownerProcessData = common.ReturnSettngFilter(unity, dto, ownerSettingRules);
            }

            //获取货主收货流程对应的具体步骤
            List<owner_rp_setting_list> ownerSettingList = repository.GetQueryableByQuery<owner_rp_setting_list>(d => d.ORPS_GUID == ownerProcessData.ORPS_GUID, false).OrderBy(o => o.SEQ_NO).ToList();


            //保存收货流程主信息
            receipt_process processdata = new receipt_process()
            {
                WH_ID = rdata.WH_ID,
                RECEIPT_ID = rdata.RECEIPT_ID,
                IS_RECEIPT_ARRIVAL = ownerProcessData.IS_ARRIVAL,
                IS_RECEIPT_PREQC = ownerProcessData.IS_PREQC,
                IS_RECEIPT_PALLETIZED = ownerProcessData.IS_PALLETIZED,
                IS_RECEIPT_QC = ownerProcessData.IS_QC,
                IS_RECEIPT_PTQC = ownerProcessData.IS_PTQC,
                IS_RECEIPT_PUTAWAY = ownerProcessData.IS_PUTAWAY,

                RECEIPT_OPERATION_FLOW = ownerProcessData.RECEIPT_OPERATION_FLOW,
                ORPS_GUID = ownerProcessData.ORPS_GUID

            };
            this.AutoFillModelData(processdata);

            List<receipt_process_list> ownerProcessList = new List<receipt_process_list>();

            // When this code map holds a step's code, its text replaces the description from the
            // owner setting.
            var processStepDic = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", unity);


            foreach (owner_rp_setting_list item in ownerSettingList)
            {
                receipt_process_list modal = new receipt_process_list();
                modal.WH_ID = rdata.WH_ID;
                modal.GUID = Guid.NewGuid().ToString("N");
                modal.RECEIPT_ID = rdata.RECEIPT_ID;
                modal.SEQ_NO = item.SEQ_NO;
                modal.EXECUTE_RPSTEP_SC = item.EXECUTE_STEP_SC;
                modal.EXECUTE_RPSTEP_DESCR = item.EXECUTE_STEP_DESCR;
                // Only the step whose code equals ReceiptStatus.New counts as done at creation: it
                // is marked Complete, with begin and end set to now. Every other step starts as
                // New with no dates.
                modal.PROCESS_STATUS = item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? ProcessStatus.Complete : ProcessStatus.New;
                modal.EXECUTE_B_DATE = item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? (DateTime?)DateTime.Now : null;
                modal.EXECUTE_E_DATE = item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? (DateTime?)DateTime.Now : null;

                if (processStepDic.ContainsKey(modal.EXECUTE_RPSTEP_SC.ToString()))
                    modal.EXECUTE_RPSTEP_DESCR = processStepDic[modal.EXECUTE_RPSTEP_SC.ToString()];

                this.AutoFillModelData(modal);

                emplist.Add(modal);
            }

            // The operation flow is recalculated from the built step rows, replacing the value
            // copied from the setting.
            processdata.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(rdata.RECEIPT_ID, processdata.RECEIPT_OPERATION_FLOW, emplist, "IN");

            // The receipt's existing header and step rows are deleted before the inserts, so a
            // repeat call replaces the flow instead of duplicating it.
            repository.Delete<receipt_process>(d => d.RECEIPT_ID == rdata.RECEIPT_ID);
            repository.Delete<receipt_process_list>(d => d.RECEIPT_ID == rdata.RECEIPT_ID);
            repository.Insert(processdata);
            repository.BatchInsert(emplist.ToArray());
        }
    }
}
