/*
 * Static helpers for the warehouse service. They map inventory-count scan data to a parameter
 * object, read a system switch, and build constraint error messages. They also query attachments
 * for the logged-in tenant, read chosen property values by reflection, and compose a caller chain
 * from the stack. Other helpers generate batched conditional INSERT SQL from entity lists and turn
 * operation-log data and counts into text and status. The methods do not call one another, except
 * that the SQL generator relies on the private EscapeSqlValue and GetValue.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Service;
using Quantum.FrameworkCore.Common;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Wms.Framework;
using Quantum.Wms.Model;
using SCM.Configration.DTO.Enum;
using SCM.Configration.DTO.Query;
using SCM.Contract.Common;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Message.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.SysMgr;
using SCM.WMS7.Model.SysMgr.Entity;
using SCM.WMS7.Model.SysMgr.EntityNoDB;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ProxyApi;
using SCM.WMS7.Proxy.ProxyCloud;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.BaseDataMgr.Warehouse;
using SCM.WMS7.Service.BizIn.Receipt.Processor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 公共方法类
    /// </summary>
    public partial class CommonMethod
    {
        /// <summary>
        /// 盘点数据模型转换盘点参数模型
        /// </summary>
        /// <param name="scanData">盘点数据模型</param>
        /// <returns></returns>
        public static InvCountScanPara InvCountMapData(InvCountScanDataModel scanData)
        {
            // One-to-one copy from the upper-case scan columns to the parameter fields, with no
            // conversion or defaulting; a null scanData throws NullReferenceException here.
            var para = new InvCountScanPara()
            {
                lineId = scanData.LINE_ID,
                ownerid = scanData.OWNER_ID,
                skuid = scanData.SKU_ID,
                qty = scanData.COUNT_QTY,
                lpnId = scanData.LPN_ID,
                lot = scanData.LOT,
                loc = scanData.LOC,
                caseid = scanData.CASE_ID,
                externallot = scanData.EXTERNAL_LOT,
                producedate = scanData.PRODUCE_DATE,
                expiredate = scanData.EXPIRE_DATE,
                lotattr01 = scanData.LOT_ATTR01,
                lotattr02 = scanData.LOT_ATTR02,
                lotattr03 = scanData.LOT_ATTR03,
                lotattr04 = scanData.LOT_ATTR04,
                lotattr05 = scanData.LOT_ATTR05,
                lotattr06 = scanData.LOT_ATTR06,
                lotattr07 = scanData.LOT_ATTR07,
                lotattr08 = scanData.LOT_ATTR08,
                lotattr09 = scanData.LOT_ATTR09,
                lotattr10 = scanData.LOT_ATTR10,
                lotattr11 = scanData.LOT_ATTR11,
                lotattr12 = scanData.LOT_ATTR12,
                lotattr13 = scanData.LOT_ATTR13,
                lotattr14 = scanData.LOT_ATTR14,
                lotattr15 = scanData.LOT_ATTR15,
                lotattr16 = scanData.LOT_ATTR16,
                lotattr17 = scanData.LOT_ATTR17,
                lotattr18 = scanData.LOT_ATTR18,
                lotattr19 = scanData.LOT_ATTR19,
                lotattr20 = scanData.LOT_ATTR20,
                lotattr21 = scanData.LOT_ATTR21,
                lotattr22 = scanData.LOT_ATTR22,
                lotattr23 = scanData.LOT_ATTR23,
                lotattr24 = scanData.LOT_ATTR24,
                lotattr25 = scanData.LOT_ATTR25,
                lotattr26 = scanData.LOT_ATTR26,
                lotattr27 = scanData.LOT_ATTR27,
                lotattr28 = scanData.LOT_ATTR28,
                lotattr29 = scanData.LOT_ATTR29,
                lotattr30 = scanData.LOT_ATTR30,
                factorycode = scanData.FACTORY_CODE,
                storagelocation = scanData.STORAGE_LOCATION,
                keylot = scanData.KEY_LOT,
                skuproperty = scanData.SKU_PROPERTY,
                receiptid = scanData.RECEIPT_ID,
                type = scanData.TYPE,
                Udf = scanData.Udf
            };
            return para;

        }
        /// <summary>
        /// 判断当前仓库是否为灰盒
        /// </summary>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static bool IsGrayBoxMode(IWmsWorkContext unity)
        {
            // The result is whatever the settings cache reports for the "SYS-10189" switch, called
            // with null and false as its last two arguments.
            return CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189", null, false);
        }
        /// <summary>
        /// 约束模板替换
        /// </summary>
        /// <param name="ruleSetValues">约束规则值</param>
        /// <param name="errTemplateMsg">错误提示模板</param>
        /// <param name="tableName">表名（翻译后）</param>
        /// <param name="execstep">执行步骤</param>
        /// <returns></returns>
        public static string ConstraintsErrTemplateReplace(List<RuleSetValue> ruleSetValues, string errTemplateMsg, string tableName, string execstep = "")
        {
            // When execstep is a key of execstepName, the mapped value replaces it before the
            // template is filled; the default empty string goes through the same lookup.
            if (execstepName.ContainsKey(execstep))
            {
                execstep = execstepName[execstep];
            }
            // Each rule yields one copy of the template with all five placeholders filled; an Op
            // missing from operatorDic throws KeyNotFoundException.
            var list = ruleSetValues.Select(s => errTemplateMsg.Replace("$TABLE$", C.R(tableName)).Replace("$FILED$", C.R(s.FiledValue)).Replace("$OPERATOR$", operatorDic[s.Op]).Replace("$VALUE$", s.Val).Replace("$EXECSTEP$", C.R(execstep)));
            // Rules that produce identical text collapse to one message, e.g. two rules differing
            // only in a field that the template never mentions.
            list = list.Distinct().ToList();
            // An empty ruleSetValues list gives an empty string.
            return string.Join(",", list);
        }
        /// <summary>
        /// 根据已读取的集合获取附件列表，用于在表格列表中显示附件信息
        /// </summary>
        /// <param name="relatedkey"></param>
        /// <param name="relatedtype"></param>
        /// <returns></returns>
        public static List<AttachmentQueryDTO> GetAttatchmentDataList(List<string> relatedkey, string relatedtype = null, List<ConditionItem> conditionItems = null)
        {
            var dto_login_user_info = UserSession.UserContext.GetLoginUser();
            // The tenant filter uses the TTID of the current login user, and records with
            // IS_COM_SOURCE equal to "Y" are excluded.
            var searchParam = BuildSearchParameters(
                new ConditionItem() { Field = "RELATED_KEY", Method = QueryMethod.In, Value = relatedkey },
                new ConditionItem() { Field = "IS_COM_SOURCE", Method = QueryMethod.NotEqual, Value = "Y" },
                //租户id条件不能少
                new ConditionItem() { Field = "TT_ID", Method = QueryMethod.Equal, Value = dto_login_user_info.TTID });
            if (conditionItems != null)
            {
                // Caller conditions are appended to the same item list, so they are combined with
                // the base filters.
                searchParam.QueryModel.Items.AddRange(conditionItems);
            }
            if (!string.IsNullOrEmpty(relatedtype))
            {
                // Either code "230" or "210" widens the filter to match both codes; any other
                // non-empty value is matched exactly, and null or empty adds no type filter.
                if (relatedtype.Equals("230") || relatedtype.Equals("210"))
                {
                    searchParam.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_TYPE", Method = QueryMethod.In, Value = new string[] { "230", "210" } });
                }
                else
                {
                    searchParam.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_TYPE", Method = QueryMethod.Equal, Value = relatedtype });
                }
            }
            var list = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(searchParam);

            return list;
        }



        /// <summary>
        /// 点击可维护列表行上的附件列，调出附件窗口
        /// 传入你的附件属性
        /// </summary>
        /// <param name="filedName">指定的属性name，多个用,连接</param>
        /// <param name="data">选择的行数据</param>
        /// <returns></returns>
        public static string GetAttachMentControl<T>(string filedName, T data)
        {
            List<string> param = new List<string>();
            // Empty segments are dropped, so "A,,B" and "A,B" select the same properties.
            List<string> array = filedName.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var t = typeof(T);
            // Values follow the order GetProperties returns, not the order in filedName, and a
            // name listed twice still yields one value; matching is case-sensitive.
            foreach (var field in t.GetProperties().Select(s => s.Name).Where(s => array.Contains(s)))
            {
                var val = t.GetProperty(field).GetValue(data);
                // A null property value becomes an empty string so the separator positions stay
                // aligned.
                param.Add(val == null ? "" : val.ToString());
            }
            // The collected values and the "|" separator are passed to Plain.
            return param.Plain("|");
        }

        /// <summary>
        /// Builds the chain of calling methods as "Type.Method()" entries joined by "-&gt;",
        /// outermost caller first.
        /// </summary>
        public static string GetStackTraceModelName()
        {
            StackFrame[] sf = new StackTrace().GetFrames();
            // A frame is left out only when its full "Namespace.Type.Method" text is a substring
            // of this list.
            string strInclude = "ResponseWrite,ResponseWriteError,";
            string tempStr = string.Empty;
            string tempModelName = string.Empty;
            for (int i = 1; i < sf.Length; i++) //i从1开始的，0为GetStackTraceModelName()，本身
            {
                // The walk stops at the first frame whose IL offset is unknown, so frames beyond
                // it are never reported.
                if (sf[i].GetILOffset() == -1)
                {
                    break;
                } //当方法名为本机码时，跳出循环

                tempModelName = sf[i].GetMethod().DeclaringType.FullName + "." + sf[i].GetMethod().Name; //取得当前类及方法名
                if (!strInclude.Contains(tempModelName))
                {
                    // Prepending reverses the stack order: callers A (direct) ← B ← C give
                    // "C.x()->B.y()->A.z()->" before trimming.
                    tempStr = tempModelName + "()->" + tempStr;
                }
            }

            // TrimEnd strips every trailing '-' and '>' character, removing the final "->"; with
            // no frames collected the result is empty.
            return tempStr.TrimEnd(new char[] { '-', '>' });
        }

        /// <summary>
        /// 实体类转换成insert语句
        /// </summary>
        /// <returns>The convert to insert.</returns>
        /// <param name="datas">Datas.</param>
        /// <param name="mysqlIgorePK">如果是mysql 数据库 是否使用INSERT IGNORE</param>
        /// <param name="specWhere">Spec where.</param>
        public static List<string> EntityConvertToIgnoreKeyInsertSqlStr<T>(bool IsOracle, List<T> datas, bool mysqlIgorePK, List<string> specWhere, params string[] keys)
        {
            List<string> result = new List<string>();

            // The insert only runs when no row with the same key values exists; {3} receives the
            // key and extra conditions.
            string baseSql = "INSERT INTO {0} ({1}) SELECT {2} FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM {0} WHERE {3})";//Oracle的insert语句

            // With mysqlIgorePK off, MySQL uses the same NOT EXISTS form, relying on MySQL's DUAL
            // table.
            string mysqlSql = mysqlIgorePK ? "INSERT IGNORE INTO {0} ({1}) VALUES({2})" : baseSql;//MySQL的insert语句

            // 每200个数据为一个批次
            var tp = typeof(T);
            PropertyInfo[] props = tp.GetProperties();

            var count = 0;
            // Rows are cut into batches of 200, each producing one result string; 450 rows give
            // batches of 200, 200 and 50, so three strings. 400 rows give two, because the third
            // Skip is empty. An empty list returns an empty result.
            while (true)
            {
                var batchDatas = datas.Skip(count * 200).Take(200).ToList();
                if (!batchDatas.Any()) break;
                var sqlList = new List<string>();
                foreach (var data in batchDatas)
                {
                    var dic = new Dictionary<string, string>();
                    var dicDate = new Dictionary<string, string>();
                    foreach (var prop in props)
                    {
                        var val = GetValue(prop, data);
                        // Null properties are left out of both the column list and the value list.
                        if (val != null)
                        {
                            if (IsOracle
                                && (prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?)))
                            {
                                // Oracle dates go in unquoted through to_date; GetValue's
                                // "yyyy-MM-dd HH:mm:ss" text matches this mask. On MySQL dates
                                // fall to the else branch and are quoted like strings.
                                dicDate.Add(prop.Name.ToUpper(), $"to_date('{val}', 'yyyy-mm-dd hh24:mi:ss')");
                            }
                            else
                            {
                                // Column names are upper-cased, so entries in keys must be upper
                                // case to match in the WHERE clause.
                                dic.Add(prop.Name.ToUpper(), EscapeSqlValue(val, IsOracle));
                            }

                        }
                    }
                    if (!IsOracle)
                    {
                        if (mysqlIgorePK)
                        {
                            // Non-date columns come first and date columns after, in both the
                            // column list and the value list. Keys and Values of one dictionary
                            // enumerate in matching order, so each value lines up with its column.
                            sqlList.Add(string.Format(
                                                   mysqlSql,
                                                   tp.Name.ToUpper(),
                                                   string.Join(",", dic.Keys.ToArray()) + (dicDate.Any() ? "," + string.Join(",", dicDate.Keys.ToArray()) : ""),
                                                   "'" + string.Join("','", dic.Values.ToArray()) + "'" + (dicDate.Any() ? "," + string.Join(",", dicDate.Values.ToArray()) : "")
                                                   ));
                        }
                        else
                        {
                            // Key conditions reuse the escaped values, so a key like O'Neil is
                            // compared as 'O''Neil'; date properties are never key conditions
                            // because they live in dicDate.
                            var whereList = dic.Where(w => keys.Contains(w.Key)).Select(s => string.Format("{0} = '{1}'", s.Key, s.Value)).ToList();
                            sqlList.Add(string.Format(
                                       mysqlSql,
                                       tp.Name.ToUpper(),
                                       string.Join(",", dic.Keys.ToArray()) + (dicDate.Any() ? "," + string.Join(",", dicDate.Keys.ToArray()) : ""),
                                       "'" + string.Join("','", dic.Values.ToArray()) + "'" + (dicDate.Any() ? "," + string.Join(",", dicDate.Values.ToArray()) : ""),
                                       string.Join(" AND ", whereList.ToArray()) + (specWhere != null && specWhere.Any() ? " AND " + string.Join(" AND ", specWhere.ToArray()) : "")
                                       ));
                        }
                    }
                    else
                    {
                        var whereList = dic.Where(w => keys.Contains(w.Key)).Select(s => string.Format("{0} = '{1}'", s.Key, s.Value)).ToList();
                        // Oracle always uses the NOT EXISTS form, whatever mysqlIgorePK is.
                        sqlList.Add(string.Format(
                            baseSql,
                            tp.Name.ToUpper(),
                            string.Join(",", dic.Keys.ToArray()) + (dicDate.Any() ? "," + string.Join(",", dicDate.Keys.ToArray()) : ""),
                            "'" + string.Join("','", dic.Values.ToArray()) + "'" + (dicDate.Any() ? "," + string.Join(",", dicDate.Values.ToArray()) : ""),
                            string.Join(" AND ", whereList.ToArray()) + (specWhere != null && specWhere.Any() ? " AND " + string.Join(" AND ", specWhere.ToArray()) : "")
                            ));
                    }
                }
                // Statements in a batch are joined by ';' and the string ends with ';', so callers
                // get one multi-statement string per batch.
                result.Add(string.Join(";", sqlList.ToArray()) + ";");
                // A short batch must be the last one, which saves one empty Skip/Take pass.
                if (batchDatas.Count < 200) break;
                count++;
            }

            return result;
        }

        /// <summary>
        /// Doubles single quotes for both databases; for MySQL it first doubles backslashes, so
        /// a\b'c becomes a\\b''c, while Oracle gives a\b''c.
        /// </summary>
        private static string EscapeSqlValue(string val, bool isOracle)
        {
            if (!isOracle)
            {
                val = val.Replace("\\", "\\\\");
            }
            return val.Replace("'", "''");
        }

        /// <summary>
        /// Returns null for a null property, a fixed-format text for DateTime and DateTime? values,
        /// and ToString() for everything else.
        /// </summary>
        private static string GetValue(PropertyInfo prop, object data)
        {
            if (prop.GetValue(data, null) == null) return null;
            if (prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?))
            {
                return ((DateTime)prop.GetValue(data, null)).ToString("yyyy-MM-dd HH:mm:ss");
            }
            return prop.GetValue(data, null).ToString();
        }

        /// <summary>
        /// Tells whether a time-of-day text parses when placed after today's short date in the
        /// current culture. For example "08:30" is true and "25:00" false; the parsed value itself
        /// is discarded.
        /// </summary>
        public static bool ParseTime(string time)
        {
            DateTime outTime = DateTime.Now;
            if (DateTime.TryParse(DateTime.Now.ToShortDateString() + " " + time, out outTime))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 操作日志模板转换为操作内容
        /// </summary>
        /// <returns></returns>
        public static string ConvertOperationLog(CreateOperationInfo data)
        {
            if (!string.IsNullOrEmpty(data.OPERATION_PAR) && !string.IsNullOrEmpty(data.OPERATION_TEMPALATE))
            {
                // Each comma-separated parameter goes through C.R and gets a trailing space; the
                // first is trimmed, and the final Trim removes the last part's space.
                var parts = data.OPERATION_PAR.Split(',').Select(c => C.R(c) + " ").ToList();
                parts[0] = parts[0].Trim();
                // The parts fill {0}, {1}, … in order; a template that needs more placeholders
                // than parts throws FormatException. The result is also written back onto data.
                data.OPERATION_LOG = string.Format(data.OPERATION_TEMPALATE, parts.ToArray());
            }

            if (!string.IsNullOrEmpty(data.OPERATION_STATUS))
            {
                // The translated status is appended after two spaces, whether or not the template
                // branch ran.
                data.OPERATION_LOG = String.Format("{0}  {1}", data.OPERATION_LOG, C.R(data.OPERATION_STATUS));
            }
            return data.OPERATION_LOG.Trim();
        }
        /// <summary>
        /// 操作日志转换为操作状态
        /// </summary>
        /// <returns></returns>
        public static OperationStatus ConvertOperationStatus(int successNum, int failNum)
        {
            var operationStatus = OperationStatus.Success;
            // Zero successes is Failure even when failNum is also zero. For example (0,3) gives
            // Failure, (2,1) PartSuccess and (2,0) Success.
            if (successNum == 0)
            {
                operationStatus = OperationStatus.Failure;
            }
            if (successNum > 0 && failNum > 0)
            {
                operationStatus = OperationStatus.PartSuccess;
            }
            return operationStatus;
        }

        /// <summary>
        /// Enum.Parse accepts a member name or a numeric string, matched case-sensitively. A null
        /// or unknown string, or a T that is not an enum, lands in the catch.
        /// </summary>
        public static T ToEnum<T>(string str)
        {
            try
            {   //泛型因为值类型或者是引用类型都行

                return (T)Enum.Parse(typeof(T), str);
            }
            catch
            {
                // For an enum type this is the member whose value is 0, or plain 0 if no member
                // has it.
                return default(T);
            }

        }
    }
}
