/*
 * Builds a progress trail for a receipt, shipment, inventory transfer, outbound transfer or
 * inventory move from that document's process or status rows. The trail is a list of formatted
 * step entries joined by "-->". Reflection over FlowStatus, ProcessStatus and FlowLink turns each
 * row's progress state into a format template, and rows are applied in SEQ_NO order. With a stored
 * trail and IsNew false, each row rewrites the entry whose text holds its step name between '>'
 * and '<'; otherwise entries are appended fresh. New, Cancelled and Closed rows never add or
 * change an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using SCM.Contract.ConvertValue.WMS7;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// objprocessList must be the row list type matching flowType, and flowType must equal
        /// "IN", "OT", "INVTRANSFER", "INVOTRANSFER" or "INVMOVE" exactly. Any other flowType, such
        /// as "in", matches no branch and returns the stored trail re-joined, or "" when IsNew is
        /// true.
        /// </summary>
        public static string GetOperationFlowStatusOld(string id, string flowStatus, object objprocessList, string flowType,bool IsNew=false)
        {
            // A null flowStatus becomes "" so Split yields an empty list, which then puts the
            // method into append mode.
            if (string.IsNullOrEmpty(flowStatus)) {
                flowStatus = "";
            }
            // RemoveEmptyEntries drops blank segments, so "a-->-->b" gives two entries, and the
            // returned trail loses such gaps even when no row matches.
            var listMaster = flowStatus.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Keyed by field name so a ProcessStatus field can be paired with the FlowStatus field
            // of the same name, whose value is the entry template.
            var fields = typeof(FlowStatus).GetFields().ToDictionary(d => d.Name);
            // Keyed by each field's value as a string, which lets a row's numeric status or a
            // ProcessStatus member's ToString find the member's name.
            var fields1 = typeof(ProcessStatus).GetFields().ToDictionary(d => d.GetValue(null)?.ToString());
            // FlowLink field name to its template string; a step whose step-enum field name
            // appears here gets its entry wrapped with the document id.
            var fields2 = typeof(FlowLink).GetFields().ToDictionary(k => k.Name, v => v.GetValue(null)?.ToString());
            var _IConvertSysCode = ConvertValueRegister.ResolveConvertValue<IConvertSysCode>();
            
            // IsNew discards the stored trail, so the result is built only from the rows passed
            // in.
            if (IsNew)
            {
                listMaster = new List<string>();
            }            
            // With no stored trail every step is appended, as with IsNew.
            if (listMaster.Count == 0)
            {
                IsNew = true;
            }
            if (flowType=="IN")
            {
               // A null or differently typed objprocessList fails this cast.
               var processList=objprocessList as List<receipt_process_list>;
               if (processList!=null)
               {
                   processList = processList.OrderBy(r => r.SEQ_NO).ToList();
               }
               else
               {
                   // Only the receipt branch returns early here; the other branches just loop over
                   // an empty list and fall through to the final join, which gives the same
                   // string.
                   return string.Join("-->", listMaster.ToArray());
               }

               // Maps each ReceiptStep value string to its field name, used both as a last-resort
               // search text and as the FlowLink key.
               var instepModel = typeof(ReceiptStep).GetFields().ToDictionary(k => k.GetValue(null)?.ToString(), v => v.Name);
               
               // Step code to display name; a code absent here keeps the row's own description.
               var OptionStepNames = _IConvertSysCode.GetConvertDictionary("ExecuteRpStep" );
                foreach (var processItem in processList)
                {
                    string step = processItem.EXECUTE_RPSTEP_SC.ToString();
                    // These checks compare against OrderOptionStep values even for receipt rows; a
                    // matching row leaves the trail untouched.
                    if (step == OrderOptionStep.New.ToString() || step == OrderOptionStep.Cancelled.ToString() || step == OrderOptionStep.Closed.ToString())
                    {

                    }
                    else
                    {
                        // A status of "0" is looked up as "10", so both share one template. A
                        // status that is not a ProcessStatus value makes the indexer throw
                        // KeyNotFoundException.
                        string key = processItem.PROCESS_STATUS.ToString() == "0" ? "10" : processItem.PROCESS_STATUS.ToString();
                        string field = fields1[key].Name;
                        // The FlowStatus value is a format template whose {0} receives the step
                        // name; it is dynamic, so ToString and the Format overload are resolved at
                        // run time.
                        dynamic fieldValue = fields[field].GetValue(null);
                        string sourceflowname = processItem.EXECUTE_RPSTEP_DESCR;
                        // The converted name wins; the original description is kept in
                        // sourceflowname because stored entries may still carry it.
                        string flowname = OptionStepNames.ContainsKey(step) ? OptionStepNames[step] : sourceflowname;
                        // 设定执行步骤值
                        if (!string.IsNullOrEmpty(flowname))
                        {
                            // The converted name is written back onto the row object, not only
                            // into the trail.
                            processItem.EXECUTE_RPSTEP_DESCR = flowname;
                        }

                        // 判断是否有值
                        if (listMaster.Count > 0&&!IsNew)
                        {
                            // Matching first tries the original description, then the converted
                            // name, and the first entry containing ">name<" wins, so the entry
                            // whose name text comes first in the trail is the one rewritten.
                            var findItem = listMaster.FirstOrDefault(f => f.Contains($">{sourceflowname}<"));
                            if (findItem == null && !string.IsNullOrEmpty(flowname))
                            {
                                findItem = listMaster.FirstOrDefault(f => f.Contains($">{flowname}<"));
                            }
                            else if (findItem == null && instepModel.ContainsKey(step))
                            {
                                // Reached only when flowname is empty, which also means the source
                                // description is empty, because flowname falls back to it.
                                findItem = listMaster.FirstOrDefault(f => f.Contains($">{instepModel[step]}<"));
                            }
                            // In update mode a row with no matching entry is dropped, so the trail
                            // never grows there and keeps its stored order.
                            if (findItem != null)
                            {
                                // 查询有值的元素
                                var indexItem = listMaster.IndexOf(findItem);
                                // 存入模板数据
                                
                                if (instepModel.ContainsKey(step) && fields2.ContainsKey(instepModel[step]))
                                {
                                    // The FlowLink template receives the id as {0} and the already
                                    // formatted status entry as {1}.
                                    listMaster[indexItem] = string.Format(fields2[instepModel[step]],id,string.Format(fieldValue.ToString(), flowname));
                                }
                                else
                                {
                                    // Steps with no FlowLink template get the bare status entry
                                    // with the step name.
                                    listMaster[indexItem] = string.Format(fieldValue.ToString(), flowname);
                                }                                
                            }
                        }
                        else
                        {
                            if (instepModel.ContainsKey(step) && fields2.ContainsKey(instepModel[step]))
                            {
                                // In append mode entries follow SEQ_NO order, one per non-skipped
                                // row.
                                listMaster.Add(string.Format(fields2[instepModel[step]], id, string.Format(fieldValue.ToString(), flowname)));
                            }
                            else
                            {
                                listMaster.Add(string.Format(fieldValue.ToString(), flowname));
                            }                            
                        }
                    }
                }
            }
            if (flowType == "OT")
            {
                // Unlike the receipt branch, a failed cast does not return here; the loop below
                // runs over an empty list instead.
                var processList = objprocessList as List<shipping_process_list>;
                // Value-to-name map for outbound steps, playing the same role as the receipt map:
                // fallback search text and FlowLink key.
                var outstepModel = typeof(OrderOptionStep).GetFields().ToDictionary(k => k.GetValue(null)?.ToString(), v => v.Name);
                var OptionStepNames = _IConvertSysCode.GetConvertDictionary("ExecuteOpStep");
                if (processList != null)
                {
                    processList = processList.OrderBy(r => r.SEQ_NO).ToList();
                }
                foreach (var processItem in processList ?? new List<shipping_process_list>())
                {   
                    // Shipping rows carry the step in EXECUTE_OPSTEP_SC; otherwise this loop
                    // follows the receipt logic step for step.
                    string step = processItem.EXECUTE_OPSTEP_SC.ToString();
                    if (step == OrderOptionStep.New.ToString() || step == OrderOptionStep.Cancelled.ToString() || 
                        step == OrderOptionStep.Closed.ToString() )
                    {

                    }
                    else
                    {
                        string key = processItem.PROCESS_STATUS.ToString() == "0" ? "10" : processItem.PROCESS_STATUS.ToString();
                        string field = fields1[key].Name;
                        dynamic fieldValue = fields[field].GetValue(null);
                        string sourceflowname = processItem.EXECUTE_OPSTEP_DESCR;
                        string flowname = OptionStepNames.ContainsKey(step) ? OptionStepNames[step] : sourceflowname;
                        // 设定执行步骤值
                        if (!string.IsNullOrEmpty(flowname))
                        {
                            processItem.EXECUTE_OPSTEP_DESCR = flowname;
                        }

                        // 判断是否有值
                        if (listMaster.Count > 0&&!IsNew)
                        {
                            // Same search order as receipts: original description, then converted
                            // name, then the OrderOptionStep field name when the name is empty.
                            var findItem = listMaster.FirstOrDefault(f => f.Contains($">{sourceflowname}<"));
                            if (findItem == null && !string.IsNullOrEmpty(flowname))
                            {
                                findItem = listMaster.FirstOrDefault(f => f.Contains($">{flowname}<"));
                            }
                            else if (findItem == null && outstepModel.ContainsKey(step))
                            {
                                findItem = listMaster.FirstOrDefault(f => f.Contains($">{outstepModel[step]}<"));
                            }   
                            if (findItem != null)
                            {
                                // 查询有值的元素
                                var indexItem = listMaster.IndexOf(findItem);
                                if (outstepModel.ContainsKey(step) && fields2.ContainsKey(outstepModel[step])) {  
                                    // Wrapped with the FlowLink template when one exists for the
                                    // step's field name, as for receipts.
                                    listMaster[indexItem] = string.Format(fields2[outstepModel[step]], id, string.Format(fieldValue.ToString(), flowname));
                                }
                                else
                                {
                                    listMaster[indexItem] = string.Format(fieldValue.ToString(), flowname);
                                }
                                // 存入模板数据
                            }
                        }
                        else
                        {
                            if (outstepModel.ContainsKey(step) && fields2.ContainsKey(outstepModel[step]))
                            {
                                listMaster.Add(string.Format(fields2[outstepModel[step]], id, string.Format(fieldValue.ToString(), flowname)));
                            }
                            else
                            {
                                // Appended entries take no id unless the step has a FlowLink
                                // template.
                                listMaster.Add(string.Format(fieldValue.ToString(), flowname));
                            }
                        }
                    }
                }
            }
            if (flowType == "INVTRANSFER")
            {
                // Transfer rows have no step code or conversion dictionary; each row's STATUS_NAME
                // is the step text.
                var processList = objprocessList as List<inv_transfer_status>;
                if (processList != null)
                {
                    processList = processList.OrderBy(i => i.SEQ_NO).ToList();
                }
                foreach (var processItem in processList ?? new List<inv_transfer_status>())
                {
                    string step = processItem.STATUS.ToString();
                    // CommonStatus New, Cancelled and Closed rows are skipped, as in the other
                    // branches.
                    if (step == CommonStatus.New.ToString() || step==CommonStatus.Cancelled.ToString() || step == CommonStatus.Closed.ToString()
                           )
                    {

                    }
                    else
                    {
                        // The state comes from the execution dates, not a status field. No dates
                        // gives New, a begin date gives Processing, and an end date gives
                        // Complete. With both dates set, the end-date check runs last and the
                        // result is Complete.
                        string key = ProcessStatus.New.ToString();
                        if (processItem.EXECUTE_B_DATE.HasValue)
                        {
                            if (processItem.EXECUTE_B_DATE.HasValue)
                            {
                                key = ProcessStatus.Processing.ToString();
                            }
                        }
                        if (processItem.EXECUTE_E_DATE.HasValue)
                        {
                            if (processItem.EXECUTE_E_DATE.HasValue)
                            {
                                key = ProcessStatus.Complete.ToString();
                            }
                        }
                        // The key is a ProcessStatus member's ToString, which matches the
                        // value-string keys of fields1.
                        string field = fields1[key].Name;
                        dynamic fieldValue = fields[field].GetValue(null);
                        if (listMaster.Count > 0 && !IsNew)
                        {                            
                            // Inventory branches match only on STATUS_NAME, never wrap entries
                            // with FlowLink and never modify the row.
                            var findItem = listMaster.FirstOrDefault(f => f.Contains($">{processItem.STATUS_NAME}<"));
                            if (findItem == null && !string.IsNullOrEmpty(processItem.STATUS_NAME))
                            {
                                findItem = listMaster.FirstOrDefault(f => f.Contains($">{processItem.STATUS_NAME}<"));
                            }
                            if (findItem != null)
                            {
                                // 查询有值的元素
                                var indexItem = listMaster.IndexOf(findItem);
                                // 存入模板数据
                                listMaster[indexItem] = string.Format(fieldValue.ToString(), processItem.STATUS_NAME);
                            }
                        }
                        else
                        {
                            // In append mode each non-skipped row adds one entry formatted with
                            // its STATUS_NAME.
                            listMaster.Add(string.Format(fieldValue.ToString(), processItem.STATUS_NAME));
                      
                        }
                    }
                }
            }
            if (flowType == "INVOTRANSFER")
            {
                // Outbound transfer rows follow the same date-driven logic as inventory transfers.
                var processList = objprocessList as List<inv_otransfer_status>;
                if (processList != null)
                {
                    processList = processList.OrderBy(i => i.SEQ_NO).ToList();
                }
                foreach (var processItem in processList ?? new List<inv_otransfer_status>())
                {
                    string step = processItem.STATUS.ToString();
                    // Besides the common states, Voided outbound transfer rows are also skipped.
                    if (step == CommonStatus.New.ToString() || step == CommonStatus.Cancelled.ToString() || step == CommonStatus.Closed.ToString() 
                        || step == InvOtransferStatus.Voided.ToString()
                           )
                    {

                    }
                    else
                    {
                        // Same date rule: an end date gives Complete whether or not a begin date
                        // exists.
                        string key = ProcessStatus.New.ToString();
                        if (processItem.EXECUTE_B_DATE.HasValue)
                        {
                            if (processItem.EXECUTE_B_DATE.HasValue)
                            {
                                key = ProcessStatus.Processing.ToString();
                            }
                        }
                        if (processItem.EXECUTE_E_DATE.HasValue)
                        {
                            if (processItem.EXECUTE_E_DATE.HasValue)
                            {
                                key = ProcessStatus.Complete.ToString();
                            }
                        }
                        string field = fields1[key].Name;
                        dynamic fieldValue = fields[field].GetValue(null);
                        if (listMaster.Count > 0 && !IsNew)
                        {
                            var findItem = listMaster.FirstOrDefault(f => f.Contains($">{processItem.STATUS_NAME}<"));
                            if (findItem == null && !string.IsNullOrEmpty(processItem.STATUS_NAME))
                            {
                                findItem = listMaster.FirstOrDefault(f => f.Contains($">{processItem.STATUS_NAME}<"));
                            }
                            if (findItem != null)
                            {
                                // 查询有值的元素
                                var indexItem = listMaster.IndexOf(findItem);
                                // 存入模板数据
                                listMaster[indexItem] = string.Format(fieldValue.ToString(), processItem.STATUS_NAME);
                            }
                        }
                        else
                        {
                            listMaster.Add(string.Format(fieldValue.ToString(), processItem.STATUS_NAME));
                           
                        }
                    }
                }
            }
            if (flowType == "INVMOVE")
            {
                // Inventory move rows use the same status-name matching and date-driven state as
                // transfers.
                var processList = objprocessList as List<inv_move_status>;
                if (processList != null)
                {
                    processList = processList.OrderBy(i => i.SEQ_NO).ToList();
                }
                foreach (var processItem in processList ?? new List<inv_move_status>())
                {
                    string step = processItem.STATUS.ToString();
                    if (step == CommonStatus.New.ToString() || step == CommonStatus.Cancelled.ToString() || step == CommonStatus.Closed.ToString()
                        )
                    {

                    }
                    else
                    {
                        // No execution dates leaves the step in the New state.
                        string key = ProcessStatus.New.ToString();
                        if (processItem.EXECUTE_B_DATE.HasValue)
                        {
                            if (processItem.EXECUTE_B_DATE.HasValue)
                            {
                                key = ProcessStatus.Processing.ToString();
                            }
                        }
                        if (processItem.EXECUTE_E_DATE.HasValue)
                        {
                            if (processItem.EXECUTE_E_DATE.HasValue)
                            {
                                key = ProcessStatus.Complete.ToString();
                            }
                        }
                        string field = fields1[key].Name;
                        dynamic fieldValue = fields[field].GetValue(null);
                        if (listMaster.Count > 0 && !IsNew)
                        {
                            var findItem = listMaster.FirstOrDefault(f => f.Contains($">{processItem.STATUS_NAME}<"));
                            if (findItem == null && !string.IsNullOrEmpty(processItem.STATUS_NAME))
                            {
                                findItem = listMaster.FirstOrDefault(f => f.Contains($">{processItem.STATUS_NAME}<"));
                            }
                            if (findItem != null)
                            {
                                // 查询有值的元素
                                var indexItem = listMaster.IndexOf(findItem);
                                // 存入模板数据
                                listMaster[indexItem] = string.Format(fieldValue.ToString(), processItem.STATUS_NAME);
                            }
                        }
                        else
                        {
                            // An empty STATUS_NAME still appends an entry, formatted with an empty
                            // name.
                            listMaster.Add(string.Format(fieldValue.ToString(), processItem.STATUS_NAME));
                        }
                    }
                }
            }
            // Entries are re-joined with the same "-->" separator used to split the stored trail,
            // so the result can be passed back in as flowStatus on the next call.
            return string.Join("-->", listMaster.ToArray());
        }
    }
}
