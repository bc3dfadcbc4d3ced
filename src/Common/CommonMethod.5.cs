/*
 * Converts lists of process-step records into the JSON step array kept on an order, patches one
 * step's status inside that JSON, and renders the "-->" joined flow-status text for receipt and
 * shipping flows. The flow-status rendering looks up status and step names through reflection over
 * constant classes, so those classes must keep their value/name pairing. The rest are shared query
 * helpers: page slicing, turning an operator and value into a SQL fragment, checking which DTO
 * fields carry values, and building DELETE statements that either run at once or are appended to a
 * caller's batch.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.Common;
using SCM.Contract.ConvertValue.WMS7;
using SCM.Contract.Message.DefaultMessage;
using SCM.Contract.Log.LogService;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork.Controllers;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork.ServiceAnt;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Common;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExcelDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.WMS7Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// Builds the step JSON for one order by keeping the active steps of the list, ordering
        /// them by SEQ_NO and mapping each to a FlowJsonDTO; when flowType is omitted, the runtime
        /// type of objprocessList selects the branch, so a list of an unrecognised type yields
        /// null.
        /// </summary>
        public static string GetOperationFlowStatus(string id, string flowStatus, object objprocessList, string flowType = null, bool IsNew = false)
        {
            // Without a flow type, the type of the process list tells it.
            flowType ??= objprocessList is List<receipt_process_list> ? "IN" : objprocessList is List<shipping_process_list> ? "OT"
                : objprocessList is List<inv_transfer_status> ? "INVTRANSFER" : objprocessList is List<inv_otransfer_status> ? "INVOTRANSFER"
                : objprocessList is List<inv_move_status> ? "INVMOVE" : null;
            // Steps whose code is New, Cancelled or Closed never appear in the JSON, so for every
            // list type the same three codes are filtered out.
            List<int> flowNotStatus = new List<int>() { CommonStatus.New, CommonStatus.Cancelled, CommonStatus.Closed };
            if (flowType == "IN")
            {
                // The cast must match flowType: when flowType is passed explicitly and the list is
                // another type, the cast yields null and the Where call throws.
                var inJsonObj = (objprocessList as List<receipt_process_list>)
                    .Where(w => !flowNotStatus.Contains(w.EXECUTE_RPSTEP_SC))
                    .OrderBy(o => o.SEQ_NO)
                    .Select(s => new FlowJsonDTO()
                    {
                        ID = s.RECEIPT_ID,
                        STEP = s.EXECUTE_RPSTEP_SC,
                        STEP_NAME = s.EXECUTE_RPSTEP_DESCR,
                        STATUS = s.PROCESS_STATUS,
                        SEQ_NO = s.SEQ_NO,
                    })
                    .ToList();
                // The false argument is passed unchanged to the project's serializer, and the same
                // call is used in every branch, so all flow types produce the same JSON shape.
                return JsonConvert.JsonSerializer(inJsonObj, false);
            }
            if (flowType == "OT")
            {
                var outJsonObj = (objprocessList as List<shipping_process_list>)
                    .Where(w => !flowNotStatus.Contains(w.EXECUTE_OPSTEP_SC))
                    .OrderBy(o => o.SEQ_NO)
                    .Select(s => new FlowJsonDTO()
                    {
                        ID = s.ORDER_ID,
                        STEP = s.EXECUTE_OPSTEP_SC,
                        STEP_NAME = s.EXECUTE_OPSTEP_DESCR,
                        STATUS = s.PROCESS_STATUS,
                        SEQ_NO = s.SEQ_NO,
                    })
                    .ToList();
                return JsonConvert.JsonSerializer(outJsonObj, false);
            }
            if (flowType == "INVTRANSFER")
            {
                // Transfer and move records carry no process status, so it is derived from the two
                // execute dates: both set gives Complete, no begin date gives New, and a begin
                // date without an end date gives Processing.
                var inJsonObj = (objprocessList as List<inv_transfer_status>)
                    .Where(w => !flowNotStatus.Contains(w.STATUS))
                    .OrderBy(o => o.SEQ_NO)
                    .Select(s => new FlowJsonDTO()
                    {
                        ID = s.ORDER_ID,
                        STEP = s.STATUS,
                        STEP_NAME = s.STATUS_NAME,
                        STATUS = s.EXECUTE_B_DATE != null && s.EXECUTE_E_DATE != null ? ProcessStatus.Complete : (s.EXECUTE_B_DATE == null ? ProcessStatus.New : ProcessStatus.Processing),
                        SEQ_NO = s.SEQ_NO,
                    })
                    .ToList();
                return JsonConvert.JsonSerializer(inJsonObj, false);
            }
            if (flowType == "INVOTRANSFER")
            {
                var inJsonObj = (objprocessList as List<inv_otransfer_status>)
                    .Where(w => !flowNotStatus.Contains(w.STATUS))
                    .OrderBy(o => o.SEQ_NO)
                    .Select(s => new FlowJsonDTO()
                    {
                        ID = s.ORDER_ID,
                        STEP = s.STATUS,
                        STEP_NAME = s.STATUS_NAME,
                        STATUS = s.EXECUTE_B_DATE != null && s.EXECUTE_E_DATE != null ? ProcessStatus.Complete : (s.EXECUTE_B_DATE == null ? ProcessStatus.New : ProcessStatus.Processing),
                        SEQ_NO = s.SEQ_NO,
                    })
                    .ToList();
                return JsonConvert.JsonSerializer(inJsonObj, false);
            }
            if (flowType == "INVMOVE")
            {
                var inJsonObj = (objprocessList as List<inv_move_status>)
                    .Where(w => !flowNotStatus.Contains(w.STATUS))
                    .OrderBy(o => o.SEQ_NO)
                    .Select(s => new FlowJsonDTO()
                    {
                        ID = s.ORDER_ID,
                        STEP = s.STATUS,
                        STEP_NAME = s.STATUS_NAME,
                        STATUS = s.EXECUTE_B_DATE != null && s.EXECUTE_E_DATE != null ? ProcessStatus.Complete : (s.EXECUTE_B_DATE == null ? ProcessStatus.New : ProcessStatus.Processing),
                        SEQ_NO = s.SEQ_NO,
                    })
                    .ToList();
                return JsonConvert.JsonSerializer(inJsonObj, false);
            }
            // Null is returned only when flowType matches none of the five known kinds.
            return null;
        }

        /// <summary>
        /// 根据单据步骤更新流程状态FlowStatus
        /// </summary>
        /// <param name="orderOperationFlow"></param>
        /// <param name="step"></param>
        /// <param name="processStatus"></param>
        /// <returns></returns>
        public static string JsonGenerateOperationFlowStatus(string orderOperationFlow, int step, int processStatus)
        {
            // Scans the raw JSON text for each "STEP" key rather than parsing the whole array,
            // then reads the value up to the next comma or closing brace. For example, in
            // [{"ID":"R1","STEP":20,"STEP_NAME":"X","STATUS":10}] with step 20 the value text is
            // "20", so the enclosing object is deserialized, its STATUS is set and that object's
            // text is replaced.
            int index = 0;
            string key = "STEP";
            while (index < orderOperationFlow.Length)
            {
                // IndexOf also matches "STEP_NAME", whose value fails int.TryParse and so is
                // passed over; once no further key exists, the input is returned untouched.
                index = orderOperationFlow.IndexOf(key, index);
                if (index < 0)
                {
                    return orderOperationFlow;
                }

                // A closing brace is used only when no comma follows at all, which happens for the
                // last property of the last object.
                int startIndex = orderOperationFlow.IndexOf(",", index);
                if (startIndex < 0)
                {
                    startIndex = orderOperationFlow.IndexOf("}", index);
                }

                if (startIndex < 0)
                {
                    return orderOperationFlow;
                }

                // Splitting on ":" and taking the second part works only while the key and value
                // text themselves contain no colon.
                string sdt = orderOperationFlow.Substring(index, (startIndex - index)).Split(":")[1].Trim();

                int outVal = 0;
                if (int.TryParse(sdt, out outVal) && outVal == step)
                {
                    // The object bounds are the nearest "{" before the key and the first "}" after
                    // its value, which assumes the flow objects hold no nested objects.
                    int jsonSIndex = orderOperationFlow.LastIndexOf("{", index);
                    int jsonEIndex = orderOperationFlow.IndexOf("}", startIndex);
                    if (jsonSIndex < 0 || jsonEIndex < 0)
                    {
                        return orderOperationFlow;
                    }

                    // subJson is the exact text of the matched object, so that the Replace below
                    // can locate it again.
                    var subJson = orderOperationFlow.Substring(jsonSIndex, jsonEIndex - jsonSIndex + 1);
                    try
                    {
                        var flowJsonObj = JsonConvert.DeserializeObject<FlowJsonDTO>(subJson);
                        if (flowJsonObj != null && flowJsonObj.STATUS != processStatus)
                        {
                            flowJsonObj.STATUS = processStatus;
                            var newJson = JsonConvert.JsonSerializer(flowJsonObj, false);
                            // Replace swaps every occurrence of the matched object's text, and
                            // only the first STEP equal to step is handled before returning.
                            return orderOperationFlow.Replace(subJson, newJson);
                        }
                        else
                        {
                            return orderOperationFlow;
                        }
                    }
                    catch
                    {
                        // Any deserialization error leaves the stored flow string exactly as it
                        // was.
                        return orderOperationFlow;
                    }
                }
                // Resuming at the value's end makes each later IndexOf search start past the key
                // just read.
                index = startIndex;
            }
            return orderOperationFlow;
        }


        /// <summary>
        /// Renders the "--&gt;" joined flow-status string: for each step code in flowStatusDic it
        /// picks a display name and a colour format by status, then either rewrites the matching
        /// segment of the existing flowStatus or appends a new one. Any flowType other than "IN" is
        /// treated as a shipping flow, and matched process-list entries get their description
        /// overwritten in place.
        /// </summary>
        public static string GetFlowStatus(string id, string flowStatus, object objprocessList, Dictionary<string, string> FlowNameDic, Dictionary<string, string> flowStatusDic, string flowType, bool IsNew = false)
        {
            if (string.IsNullOrEmpty(flowStatus))
            {
                flowStatus = "";
            }
            // An existing string such as "A-->B" becomes ["A","B"]; RemoveEmptyEntries drops empty
            // parts, so a null or empty flowStatus gives an empty list.
            List<string> flowStatusList = flowStatus.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The three reflection maps share one chain: a status value string leads to the
            // ProcessStatus field, that field's name leads to the FlowStatus field holding a
            // colour format, and FlowLink maps a step constant's name to a link format.
            var flowModel = typeof(FlowStatus).GetFields().ToDictionary(d => d.Name);
            var processStatusModel = typeof(ProcessStatus).GetFields().ToDictionary(d => d.GetValue(null)?.ToString());
            var flowLink = typeof(FlowLink).GetFields().ToDictionary(k => k.Name, v => v.GetValue(null)?.ToString());
            var convertValue = ConvertValueRegister.ResolveConvertValue<IConvertSysCode>();
            // IsNew discards the existing segments, so every step is appended in flowStatusDic
            // order.
            if (IsNew)
            {
                flowStatusList = new List<string>();
            }

            if (flowType == "IN")
            {
                var processList = objprocessList as List<receipt_process_list>;
                // This map goes from a ReceiptStep constant's value text to the constant's name,
                // which is used both to search old segments and to look up a link format.
                var instepModel = typeof(ReceiptStep).GetFields().ToDictionary(k => k.GetValue(null)?.ToString(), v => v.Name);
                var instepSMSModel = convertValue.GetConvertDictionary("ExecuteRpStep");
                foreach (var item in flowStatusDic)
                {
                    // A status of "0" is shown as "10"; any status missing from ProcessStatus, or
                    // whose name has no FlowStatus field, throws KeyNotFoundException.
                    string status = item.Value == "0" ? "10" : item.Value;
                    string statusName = processStatusModel[status].Name;
                    object color = flowModel[statusName].GetValue(null);
                    // The system-code conversion takes priority over FlowNameDic, and a step code
                    // found in neither throws.
                    string flowname = instepSMSModel.ContainsKey(item.Key) ? instepSMSModel[item.Key] : FlowNameDic[item.Key];
                    // The chosen display name is written back onto the caller's process-list entry
                    // for this step code.
                    var module = processList.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC.ToString() == item.Key);
                    if (module != null)
                    {
                        module.EXECUTE_RPSTEP_DESCR = flowname;
                    }
                    if (flowStatusList.Count > 0 && !IsNew)
                    {
                        // A segment is found first by the current display name; the second lookup
                        // uses the step constant's name, and FlowNameDic is tried only when the
                        // step has no ReceiptStep constant, because the two lookups are chained
                        // with else-if.
                        var tempFlow = flowStatusList.FirstOrDefault(f => f.Contains(flowname));
                        if (tempFlow == null && instepModel.ContainsKey(item.Key))
                        {
                            tempFlow = flowStatusList.FirstOrDefault(f => f.Contains(instepModel[item.Key]));
                        }
                        else if (tempFlow == null && FlowNameDic.ContainsKey(item.Key))
                        {
                            tempFlow = flowStatusList.FirstOrDefault(f => f.Contains(FlowNameDic[item.Key]));
                        }
                        if (tempFlow != null)
                        {
                            if (instepModel.ContainsKey(item.Key) && flowLink.ContainsKey(instepModel[item.Key]))
                            {
                                // A link format takes the order id as {0} and the colour-formatted
                                // name as {1}; steps without a link format get only the colour
                                // format.
                                flowStatusList[flowStatusList.IndexOf(tempFlow)] = string.Format(flowLink[instepModel[item.Key]], id, string.Format(color.ToString(), flowname));
                            }
                            else
                            {
                                flowStatusList[flowStatusList.IndexOf(tempFlow)] = string.Format(color.ToString(), flowname);
                            }
                        }
                    }
                    else
                    {
                        // On an empty or new flow each step adds a segment, so segments follow
                        // flowStatusDic enumeration order.
                        if (instepModel.ContainsKey(item.Key) && flowLink.ContainsKey(instepModel[item.Key]))
                        {
                            flowStatusList.Add(string.Format(flowLink[instepModel[item.Key]], id, string.Format(color.ToString(), flowname)));
                        }
                        else
                        {
                            flowStatusList.Add(string.Format(color.ToString(), flowname));
                        }
                    }
                }
            }
            else
            {
                var processList = objprocessList as List<shipping_process_list>;
                // Same as the receipt branch, with OrderOptionStep constants and the
                // "ExecuteOpStep" conversion dictionary supplying the step names.
                var outstepModel = typeof(OrderOptionStep).GetFields().ToDictionary(k => k.GetValue(null)?.ToString(), v => v.Name);
                var outstepSMSModel = convertValue.GetConvertDictionary("ExecuteOpStep");
                foreach (var item in flowStatusDic)
                {
                    string status = item.Value == "0" ? "10" : item.Value;
                    string statusName = processStatusModel[status].Name;
                    object color = flowModel[statusName].GetValue(null);
                    string flowname = outstepSMSModel.ContainsKey(item.Key) ? outstepSMSModel[item.Key] : FlowNameDic[item.Key];
                    var moduel = processList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC.ToString() == item.Key);
                    if (moduel != null)
                    {
                        moduel.EXECUTE_OPSTEP_DESCR = flowname;
                    }
                    if (flowStatusList.Count > 0 && !IsNew)
                    {
                        var tempFlow = flowStatusList.FirstOrDefault(f => f.Contains(flowname));
                        if (tempFlow == null && outstepModel.ContainsKey(item.Key))
                        {
                            tempFlow = flowStatusList.FirstOrDefault(f => f.Contains(outstepModel[item.Key]));
                        }
                        else if (tempFlow==null&&FlowNameDic.ContainsKey(item.Key))
                        {
                            tempFlow = flowStatusList.FirstOrDefault(f => f.Contains(FlowNameDic[item.Key]));
                        }
                        if (tempFlow != null)
                        {
                            if (outstepModel.ContainsKey(item.Key) && flowLink.ContainsKey(outstepModel[item.Key]))
                            {
                                flowStatusList[flowStatusList.IndexOf(tempFlow)] = string.Format(flowLink[outstepModel[item.Key]], id, string.Format(color.ToString(), flowname));
                            }
                            else
                            {
                                flowStatusList[flowStatusList.IndexOf(tempFlow)] = string.Format(color.ToString(), flowname);
                            }
                        }
                    }
                    else
                    {
                        if (outstepModel.ContainsKey(item.Key) && flowLink.ContainsKey(outstepModel[item.Key]))
                        {
                            flowStatusList.Add(string.Format(flowLink[outstepModel[item.Key]], id, string.Format(color.ToString(), flowname)));
                        }
                        else
                        {
                            flowStatusList.Add(string.Format(color.ToString(), flowname));
                        }
                    }
                }
            }
            // Segments that matched no step in flowStatusDic stay as they were.
            return string.Join("-->", flowStatusList.ToArray());
        }
        /// <summary>
        /// 分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="search"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public static List<T> Pagation<T>(IQueryable<T> search, PageInfo pageInfo)
        {
            // CurrentPage is 1-based: PageSize 20 with CurrentPage 3 skips 40 rows and takes 20.
            if (pageInfo == null)
            {
                throw new ArgumentNullException("pageInfo", "分页信息为空".R());
            }
            return search.Skip<T>(pageInfo.PageSize * (pageInfo.CurrentPage - 1)).Take<T>(pageInfo.PageSize).ToList();
        }

        /// <summary>
        /// LINQ操作字符实例转换
        /// </summary>
        /// <param name="Operator"></param>
        /// <param name="fieldvalue"></param>
        /// <returns></returns>
        public static string GetOperator(string Operator, string fieldvalue)
        {
            // Returns the text that follows a column name in a WHERE clause; the value passes
            // through ReplaceSQLInject before it is concatenated.
            String condition = string.Empty;
            if (!string.IsNullOrEmpty(fieldvalue))
            {
                fieldvalue = fieldvalue.ReplaceSQLInject();
            }
            switch (Operator)
            {
                // The symbol operators mean contains and does not contain, so "ab" gives " LIKE
                // '%ab%'".
                case "⊂":
                    condition = " LIKE " + "'%" + fieldvalue + "%'";
                    break;
                case "⊄":
                    condition = " NOT LIKE  '%" + fieldvalue + "%'";
                    break;
                case "==":
                    condition = " = " + "'" + fieldvalue + "'";
                    break;
                // Range comparisons use an unquoted number: ">=" with "12.5" gives " >=12.5", and
                // empty or non-numeric text gives " >=0".
                case ">=":
                case "<=":
                    decimal testVal=0;
                    condition = " " + Operator + (string.IsNullOrEmpty(fieldvalue) || !decimal.TryParse(fieldvalue, out testVal) ? "0" : fieldvalue);
                    break;
                // The value is a comma list: "a,b" gives "  IN ('a','b')", while an empty value
                // gives "  IN ('')".
                case "IN":
                    List<string> strIN = string.IsNullOrEmpty(fieldvalue) ? new List<string>() : fieldvalue.Split(',').ToList();
                    condition = "  IN (" + ("'" + string.Join("','", strIN) + "'") + ")";
                    break;
                case "NOTIN":
                    List<string> strNotIn = string.IsNullOrEmpty(fieldvalue) ? new List<string>() : fieldvalue.Split(',').ToList();
                    condition = " NOT IN (" + ("'" + string.Join("','", strNotIn) + "'") + ")";
                    break;
                // Any other operator is placed between spaces with the value quoted, e.g. "<>" and
                // "x" give " <> 'x'".
                default:
                    condition = " " + Operator + " '" + fieldvalue + "'";
                    break;
            }
            return condition;
        }
        /// <summary>
        /// dto中值都为空
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dto"></param>
        /// <param name="primaryNames"></param>
        /// <returns></returns>
        public static bool DTOValueIsNull<T>(T dto, params string[] primaryNames) where T : new()
        {
            // Returns true when every checked property is unset; OWNER_ID, WH_ID, LINE_ID and the
            // given primaryNames are skipped, and only decimal, string and DateTime properties are
            // inspected, so int and other types never make the DTO count as filled.
            var properTys = typeof(T).GetProperties();
            foreach (var item in properTys)
            {
                if (item.Name== "OWNER_ID" || item.Name == "WH_ID" || item.Name == "LINE_ID") continue;
                if (primaryNames.Any() && primaryNames.Contains(item.Name)) continue;
                object val = item.GetValue(dto);
                // Decimal zero counts as empty, so a DTO whose only values are 0 amounts still
                // returns true.
                if (item.PropertyType == typeof(decimal?) || item.PropertyType == typeof(decimal))
                {
                    if (val != null && decimal.Parse(val.ToString()) != 0) return false;
                }
                else if (item.PropertyType == typeof(string))
                {
                    if (val != null && !string.IsNullOrEmpty(val.ToString())) return false;
                }
                else if (item.PropertyType == typeof(DateTime?) || item.PropertyType == typeof(DateTime))
                {
                    // A non-nullable DateTime is never null and its text is never empty, so such a
                    // property always makes the result false.
                    if (val != null && !string.IsNullOrEmpty(val.ToString())) return false;
                }
            }
            return true;
        }
        /// <summary>
        ///返回字段值不为空的字段集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dto"></param>
        /// <param name="primaryNames">忽略主键</param>
        /// <returns></returns>
        public static List<string> GetValueIsNotNullFields<T, TCheck>(T dto, params string[] primaryNames) where T : new()
        {
            // Collects the names of T's properties that hold a value and that also exist by name
            // on TCheck, skipping the same key columns and primaryNames as DTOValueIsNull.
            List<string> lst = new List<string>();
            var properTys = typeof(T).GetProperties();
            var checkProperTys = typeof(TCheck).GetProperties();
            foreach (var item in properTys)
            {
                if (item.Name == "OWNER_ID" || item.Name == "WH_ID" || item.Name == "LINE_ID") continue;
                if (primaryNames.Any() && primaryNames.Contains(item.Name)) continue;
                if (!checkProperTys.Any(a => a.Name == item.Name)) continue;
                object val = item.GetValue(dto);
                if (item.PropertyType == typeof(decimal?) || item.PropertyType == typeof(decimal))
                {
                    // A decimal of zero or null is left out, so a nonzero value such as 5 adds the
                    // name.
                    if (val == null || decimal.Parse(val.ToString()) == 0) continue;
                    else lst.Add(item.Name);
                }
                if (item.PropertyType == typeof(string))
                {
                    if (val == null || string.IsNullOrEmpty(val.ToString())) continue;
                    else lst.Add(item.Name);
                }
                else if (item.PropertyType == typeof(DateTime?) || item.PropertyType == typeof(DateTime))
                {
                    if (val == null || string.IsNullOrEmpty(val.ToString())) continue;
                    else lst.Add(item.Name);
                }
                else if (item.PropertyType == typeof(int?) || item.PropertyType == typeof(int))
                {
                    // Int properties with "STATUS_" or "_STATUS" in their names are never
                    // reported, since status codes hold values even on an otherwise empty DTO.
                    if (item.Name.Contains("_STATUS_") || item.Name.Contains("STATUS_") || item.Name.Contains("_STATUS"))
                    {
                        continue;
                    }
                    // Unlike decimals, an int of 0 still counts as set, because only null is
                    // treated as empty here.
                    if (val != null && !string.IsNullOrEmpty(val.ToString())) lst.Add(item.Name);
                }
            }
            return lst;
        }

        /// <summary>
        /// 生成数据库删除语句
        /// </summary>
        /// <param name="_unitofWork"></param>
        /// <param name="tableName"></param>
        /// <param name="fieldID"></param>
        /// <param name="id"></param>
        /// <param name="execsql">不为空拼接为执行语句保存至execsql,为空计执行至数据库</param>
        /// <returns></returns>
        public static int ExecuteDeleteSqlCommand(UnitOfWork<scmwmsContext> _unitofWork, string tableName, string fieldID, string id,StringBuilder execsql = null)
        {
            // Table and column names go through ReplaceSpecialCharacter and the id through
            // ReplaceSQLInject; the id is always compared as a quoted string literal.
            string sql = string.Format(@" DELETE FROM {0} WHERE {1} = '{2}'", tableName.ReplaceSpecialCharacter(), fieldID.ReplaceSpecialCharacter(), id.ReplaceSQLInject());
            // With a batch builder the statement is only queued with a trailing ";", and 1 is
            // returned as a nominal count because nothing has run yet.
            if (execsql != null)
            {
                execsql.Append(sql + ";");
                return 1;
            }
            // Without a batch, the statement runs immediately on the unit of work's context and
            // the database's affected-row count is returned.
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Same statement building and batching as the unit-of-work overload, but immediate
        /// execution goes through the repository's ExecuteSqlCommand.
        /// </summary>
        public static int ExecuteDeleteSqlCommand(CrudRepositoryBase repo, string tableName, string fieldID, string id, StringBuilder execsql = null)
        {

            string sql = string.Format(@" DELETE FROM {0} WHERE {1} = '{2}'", tableName.ReplaceSpecialCharacter(), fieldID.ReplaceSpecialCharacter(), id.ReplaceSQLInject());
            if (execsql != null)
            {
                execsql.Append(sql + ";");
                return 1;
            }
            return repo.ExecuteSqlCommand(sql);
        }
    }
}
