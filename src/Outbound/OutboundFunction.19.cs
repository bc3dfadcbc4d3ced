/*
 * Rebuilds the ordered list of shipping process steps for one outbound order from the step flags
 * on a ShippingProcessEditDTO and the step rows already stored for that order. Status list entries
 * are first pruned or switched on by the wave and stockup flags. Each entry that ends up "Y" then
 * becomes a new row numbered in steps of 10, taking its progress and dates from a stored row with
 * the same step code. A change that drops a started step, or drops or inserts a step at or before
 * the last started step, throws BusinessException. Closed and Cancelled rows are appended last,
 * the list is renumbered and returned without being saved.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Tasks;
using Quantum.Framework.Infrastructure;
using Quantum.FrameworkCore.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.Cloud.IService.Outbound;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.OutBound;
using SCM.WMS7.DTO.Edit.Outbound;
using SCM.WMS7.DTO.Edit.PackageWork;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.List.InBound.PreInformation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.PackageWork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        public List<shipping_process_list> GetOutWhFlowInfo(IWmsWorkContext unity, string shippingorderid, ShippingProcessEditDTO ShipingProcessDTO, int status)
        {
            // Gap added after the highest SEQ_NO when the Closed and Cancelled rows are appended.
            int add = 10;
            var srPackingInstruction = unity.Resolve<CrudRepository<shipping_process_list>>();
            List<shipping_process_list> olist = new List<shipping_process_list>();
            // Stored rows are looked up by the shippingorderid argument, while every new row takes
            // ORDER_ID from the DTO.
            var items = srPackingInstruction.GetByQuery(q => q.ORDER_ID == shippingorderid).OrderBy(o => o.SEQ_NO).ToList();
            // This is the DTO's own list, so the RemoveAll calls and StatusValue edits below
            // change the caller's object in place.
            var shipstatus = ShipingProcessDTO.ShippingStatusList;
            // The after-allocate entry is forced on here because the reflection lookup below skips
            // that property name, and the plain wave entry is dropped.
            if (ShipingProcessDTO.IS_ORDER_WAVE_AFTER_ALLOCATE == "Y")
            {
                if (shipstatus.Any(a => a.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE"))
                {
                    shipstatus.First(w => w.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE").StatusValue = "Y";
                }
                // With stockup as well, the after-allocate entry gives way to the
                // after-allocate-stockup entry.
                if (ShipingProcessDTO.IS_ORDER_STOCKUP == "Y")
                {
                    shipstatus.RemoveAll(d => d.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE");
                    if (shipstatus.Any(a => a.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE_STOCKUP"))
                    {
                        shipstatus.First(w => w.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE_STOCKUP").StatusValue = "Y";
                    }
                }
                shipstatus.RemoveAll(d => d.StatusField == "IS_ORDER_WAVE");
            }
            else
            {
                // Stockup plus wave without after-allocate drops the plain wave entry and switches
                // the after-allocate entry on instead.
                if (ShipingProcessDTO.IS_ORDER_STOCKUP == "Y" && ShipingProcessDTO.IS_ORDER_WAVE == "Y")
                {
                    shipstatus.RemoveAll(d => d.StatusField == "IS_ORDER_WAVE");
                    if (shipstatus.Any(a => a.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE"))
                    {
                        shipstatus.First(w => w.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE").StatusValue = "Y";
                    }
                }
                else
                {
                    shipstatus.RemoveAll(d => d.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE");
                }
                // The stockup variant is never kept on this branch.
                shipstatus.RemoveAll(d => d.StatusField == "IS_ORDER_WAVE_AFTER_ALLOCATE_STOCKUP");
            }

            // The two after-allocate names are excluded, so their entries depend only on the
            // values forced above.
            var Shippingstatus = typeof(ShippingProcessEditDTO).GetProperties().Where(w => !(new List<string>
            {
                "IS_ORDER_WAVE_AFTER_ALLOCATE",
                "IS_ORDER_WAVE_AFTER_ALLOCATE_STOCKUP"
            }.Contains(w.Name))).ToList();
            // Chosen steps are numbered 10, 20, 30 in list order; for example, three "Y" entries
            // get 10, 20 and 30.
            int defaultadd = 10;
            foreach (var item in shipstatus)
            {
                shipping_process_list en = new shipping_process_list();
                en.WH_ID = ShipingProcessDTO.WH_ID;
                en.GUID = System.Guid.NewGuid().ToString("N");
                en.ORDER_ID = ShipingProcessDTO.ORDER_ID;

                // Matches by comparing the stored step code as text with idxName, which must be
                // numeric text because it is later passed to Convert.ToInt32.
                var def = items.Where(w => w.EXECUTE_OPSTEP_SC.ToString() == item.idxName).FirstOrDefault();

                if (def != null)
                {
                    // Only a "Y" property value changes StatusValue, so a "Y" already in the list
                    // stays on even when the property is "N".
                    var ShippingVal = Shippingstatus.Where(w => w.Name == item.StatusField).FirstOrDefault();
                    if (ShippingVal != null)
                    {
                        var val = ShippingVal.GetValue(ShipingProcessDTO, null);

                        if (val != null)
                        {
                            if (val.ToString() == "Y")
                            {
                                item.StatusValue = val.ToString();
                            }
                        }
                    }
                    // The stored row supplies the step code text and the description shown for
                    // this step.
                    item.idxName = def.EXECUTE_OPSTEP_SC.ToString();
                    item.StatusName = def.EXECUTE_OPSTEP_DESCR;
                }
                else
                {
                    var ShippingVal = Shippingstatus.Where(w => w.Name == item.StatusField).FirstOrDefault();
                    if (ShippingVal != null)
                    {
                        var val = ShippingVal.GetValue(ShipingProcessDTO, null);

                        if (val != null)
                        {
                            if (val.ToString() == "Y")
                            {
                                item.StatusValue = val.ToString();
                            }
                        }
                    }

                }

                // Only switched-on entries become rows, and defaultadd advances only for them, so
                // the numbering has no gaps.
                if (item.StatusValue == "Y")
                {
                    en.EXECUTE_OPSTEP_SC = Convert.ToInt32(item.idxName);
                    en.EXECUTE_OPSTEP_DESCR = item.StatusName;
                    en.SEQ_NO = defaultadd;
                    olist.Add(en);
                    defaultadd += 10;
                }
            }

            // Closed and Cancelled rows are left out of the checks because they are rebuilt at the
            // end.
            var existitems = items.Where(w => !(new int[] { OrderOptionStep.Cancelled, OrderOptionStep.Closed }.Contains(w.EXECUTE_OPSTEP_SC))).ToList();
            var steplist = olist.Select(s => s.EXECUTE_OPSTEP_SC).ToList();
            // SEQ_NO of the last started stored step, meaning PROCESS_STATUS above New; Max over
            // nullable values gives null when none has started, which becomes 0.
            var maxstatus = existitems.Where(w => w.PROCESS_STATUS > ProcessStatus.New).Max(m => m.SEQ_NO) ?? 0;

            // Stored steps missing from the new selection; for example, with stored steps 10, 20
            // and 30 and step 20 started, dropping step 10 throws, while dropping an unstarted
            // step 30 passes.
            var errlist = existitems.Where(w => !(steplist.Contains(w.EXECUTE_OPSTEP_SC))).ToList();
            if (errlist != null && errlist.Count > 0)
            {
                foreach (var err in errlist)
                {
                    if (err.SEQ_NO <= maxstatus)
                    {
                        //有序號小於已完成的，無法進行排序。
                        var def = existitems.Where(f => f.SEQ_NO == maxstatus).FirstOrDefault();
                        throw new BusinessException(String.Format(C.R("Outbound_000247"), def.EXECUTE_OPSTEP_DESCR, def.EXECUTE_OPSTEP_DESCR));
                    }

                    // A dropped step that has itself started is rejected even when it lies after
                    // maxstatus.
                    if (err.PROCESS_STATUS > ProcessStatus.New)
                    {
                        //您的{0}步驟已完成，無法進行排序。
                        throw new BusinessException(String.Format(C.R("Outbound_000248"), err.EXECUTE_OPSTEP_DESCR));
                    }
                }
            }

            var addsteplist = existitems.Select(s => s.EXECUTE_OPSTEP_SC).ToList();
            var addmaxstatus = existitems.Where(w => w.PROCESS_STATUS > ProcessStatus.New).Max(m => m.SEQ_NO) ?? 0;
           
            // Newly added steps are checked against the stored numbering; for example, with a
            // started stored step at 30, a new step given SEQ_NO 20 throws and one given 40
            // passes.
            var adderrlist = olist.Where(w => !(addsteplist.Contains(w.EXECUTE_OPSTEP_SC))).ToList();
            if (adderrlist != null && adderrlist.Count > 0)
            {
                foreach (var err in adderrlist)
                {
                    if (err.SEQ_NO <= addmaxstatus)
                    {
                        //有序號小於已完成的，無法進行排序。
                        var def = existitems.Where(f => f.SEQ_NO == addmaxstatus).FirstOrDefault();
                        throw new BusinessException(String.Format(C.R("Outbound_000249"), def.EXECUTE_OPSTEP_DESCR, def.EXECUTE_OPSTEP_DESCR));
                    }
                }
            }

            // A kept step carries over its stored progress and dates, while a step with no stored
            // row starts as New.
            foreach (var item in olist)
            {
                var def = items.Where(f => f.EXECUTE_OPSTEP_SC == item.EXECUTE_OPSTEP_SC).FirstOrDefault();
                if (def != null)
                {
                    item.PROCESS_STATUS = def.PROCESS_STATUS;
                    item.EXECUTE_B_DATE = def.EXECUTE_B_DATE;
                    item.EXECUTE_E_DATE = def.EXECUTE_E_DATE;
                }
                else
                {
                    item.PROCESS_STATUS = ProcessStatus.New;
                }
            }

            // The close row is copied from the existing one, or built for this order when none
            // exists, and always goes after the last chosen step. olist.Max throws on an empty
            // list, so at least one step must be switched on.
            var cType = CommonMethod.MapData(items.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Closed).FirstOrDefault(), new shipping_process_list());
            cType.ORDER_ID = ShipingProcessDTO.ORDER_ID;
            cType.WH_ID = ShipingProcessDTO.WH_ID;
            cType.EXECUTE_OPSTEP_SC = OrderOptionStep.Closed;

            cType.SEQ_NO = olist.Max(m => m.SEQ_NO) + add;
            cType.GUID = System.Guid.NewGuid().ToString("N");
            olist.Add(cType);

            // The Cancelled row is built the same way and goes after Closed, because olist.Max now
            // includes the Closed row; for example, a last chosen step at 30 gives Closed 40 and
            // Cancelled 50.
            var rType = CommonMethod.MapData(items.Where(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Cancelled).FirstOrDefault(), new shipping_process_list());
            rType.ORDER_ID = ShipingProcessDTO.ORDER_ID;
            rType.WH_ID = ShipingProcessDTO.WH_ID;
            rType.EXECUTE_OPSTEP_SC = OrderOptionStep.Cancelled;

            rType.SEQ_NO = olist.Max(m => m.SEQ_NO) + add;
            rType.GUID = System.Guid.NewGuid().ToString("N");
            olist.Add(rType);

            // Renumbers by SEQ_NO, then by step code, into 10, 20, 30 and so on; the returned list
            // holds the same row objects in the new order.
            int i = 10;
            var CheckStatus = olist.OrderBy(o => o.SEQ_NO).ThenBy(t => t.EXECUTE_OPSTEP_SC).ToList();
            foreach (var item in CheckStatus)
            {
                item.SEQ_NO = i;
                i += 10;
            }

            return CheckStatus;
        }

    }
}
