/*
 * Static helpers in the partial CommonMethod class that build and run raw SQL DELETE and UPDATE
 * statements from table names, column/value pairs and key lists, write business log entries, and
 * turn data-isolation rules and lot attributes into dynamic search conditions. Identifiers go
 * through StringUtil.ReplaceSpecialCharacter and values through StringUtil.ReplaceSQLInject before
 * being spliced into the SQL text, which runs through EF Core's ExecuteSqlRaw or a repository.
 * Several builders take an optional StringBuilder; when it is given, the statement is appended to
 * it with a trailing semicolon instead of being executed. The query helpers read the current login
 * user from UserContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.CommonModels;
using System.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ThirdParty;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// Deletes every row whose single key column matches any of the ids and returns the
        /// affected row count. For ids ["A","B"] the text becomes DELETE FROM T WHERE F IN
        /// ('A','B'); an empty list yields IN ('').
        /// </summary>
        public static int ExecuteDeleteSqlCommandInId(UnitOfWork<scmwmsContext> _unitofWork, string tableName, string fieldID, List<string> ids)
        {
            // Each id is passed through ReplaceSQLInject before being quoted into the IN list.
            ids = ids.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(string.Format(" DELETE FROM {0} WHERE {1} IN ('{2}')", StringUtil.ReplaceSpecialCharacter(tableName), StringUtil.ReplaceSpecialCharacter(fieldID), string.Join("','", ids.ToArray())));
        }

        /// <summary>
        /// Builds a DELETE whose WHERE clause ANDs one equality per key column, pairing fieldIDs[i]
        /// with ids[i]. ids must have at least as many entries as fieldIDs or indexing throws. With
        /// no key columns the filter is just 1=1 and matches every row.
        /// </summary>
        public static int ExecuteDeleteSqlCommand(UnitOfWork<scmwmsContext> _unitofWork, string tableName, List<string> fieldIDs, List<string> ids, StringBuilder execsql = null)
        {
            tableName = StringUtil.ReplaceSpecialCharacter(tableName);
            fieldIDs = fieldIDs.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();
            ids = ids.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();
            // The leading 1=1 lets every key condition start with AND, whatever the number of
            // columns.
            string sql = string.Format(" DELETE FROM {0} WHERE 1=1 ", tableName);
            for (int i = 0; i < fieldIDs.Count; i++)
            {
                sql += string.Format(" AND {0} = '{1}' ", fieldIDs[i], ids[i]);
            }
            // With a batch buffer, nothing runs: the statement is queued with a semicolon and 1 is
            // returned as a nominal count.
            if (execsql != null)
            {
                execsql.Append(sql + ";");
                return 1;
            }
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Same as the UnitOfWork overload, but the statement runs through the repository's
        /// ExecuteSqlCommand.
        /// </summary>
        public static int ExecuteDeleteSqlCommand(CrudRepositoryBase repo, string tableName, List<string> fieldIDs, List<string> ids, StringBuilder execsql = null)
        {
            tableName = StringUtil.ReplaceSpecialCharacter(tableName);
            fieldIDs = fieldIDs.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();
            ids = ids.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();
            string sql = string.Format(" DELETE FROM {0} WHERE 1=1 ", tableName);
            for (int i = 0; i < fieldIDs.Count; i++)
            {
                sql += string.Format(" AND {0} = '{1}' ", fieldIDs[i], ids[i]);
            }
            // Queues the statement instead of executing it and returns 1, matching the other
            // delete overload.
            if (execsql != null)
            {
                execsql.Append(sql + ";");
                return 1;
            }
            return repo.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// Updates the given columns to quoted string values on rows matched by index-paired key
        /// columns and ids, returning the affected row count.
        /// </summary>
        public static int ExecuteUpdateSqlCommand(UnitOfWork<scmwmsContext> _unitofWork,
            string tableName, Dictionary<string, string> updatekeyValues,
            List<string> fieldIDs, List<string> ids)
        {
            tableName = StringUtil.ReplaceSpecialCharacter(tableName);
            fieldIDs = fieldIDs.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();
            ids = ids.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();

            string sql = string.Format(" UPDATE {0} SET ", tableName);
            foreach (var item in updatekeyValues)
            {
                // Each assignment ends in ", " so the loop can append any number of columns; the
                // last comma is trimmed afterwards.
                sql += string.Format(" {0} = '{1}', ", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSQLInject(item.Value));
            }
            // Cuts the text at the last comma, which is always the separator after the final
            // assignment. Example: {A:"1",B:"2"} gives "SET A = '1', B = '2'" before WHERE. An
            // empty dictionary leaves no comma, LastIndexOf returns -1 and Substring throws.
            sql = sql.Substring(0, sql.LastIndexOf(',')) + " WHERE 1=1 ";
            for (int i = 0; i < fieldIDs.Count; i++)
            {
                sql += string.Format(" AND {0} = '{1}' ", fieldIDs[i], ids[i]);
            }
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Single-key variant: updates the given columns on rows where one column equals one id.
        /// </summary>
        public static int ExecuteUpdateSqlCommand(UnitOfWork<scmwmsContext> _unitofWork,
            string tableName, Dictionary<string, string> updatekeyValues, string fieldID, string id)
        {
            tableName = StringUtil.ReplaceSpecialCharacter(tableName);
            string sql = string.Format(" UPDATE {0} SET ", tableName);
            foreach (var item in updatekeyValues)
            {
                sql += string.Format(" {0} = '{1}', ", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSQLInject(item.Value));
            }
            // Same trailing-comma trim as above, so updatekeyValues must not be empty.
            sql = sql.Substring(0, sql.LastIndexOf(',')) + " WHERE 1=1 ";
            sql += string.Format(" AND {0} = '{1}' ", StringUtil.ReplaceSpecialCharacter(fieldID), StringUtil.ReplaceSQLInject(id));
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Most general update: a null value writes SQL NULL, and each key column may match zero,
        /// one or many values. It can be queued into execsql instead of executed.
        /// </summary>
        public static int ExecuteUpdateSqlCommand(UnitOfWork<scmwmsContext> _unitofWork, string tableName, Dictionary<string, string> updatekeyValues, Dictionary<string, List<string>> fieldIds, StringBuilder execsql = null)
        {
            tableName = StringUtil.ReplaceSpecialCharacter(tableName);
            string sql = string.Format(" UPDATE {0} SET ", tableName);
            foreach (var item in updatekeyValues)
            {
                // A null value becomes an unquoted null so the column is cleared rather than set
                // to an empty string.
                if (item.Value == null)
                {
                    sql += string.Format(" {0} = null, ", StringUtil.ReplaceSpecialCharacter(item.Key));
                }
                else
                    sql += string.Format(" {0} = '{1}', ", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSQLInject(item.Value));
            }
            sql = sql.Substring(0, sql.LastIndexOf(',')) + " WHERE 1=1 ";
            foreach (var item in fieldIds)
            {
                // An empty value list adds a condition that is always false, so the statement
                // updates no rows instead of ignoring that column.
                if (item.Value.Count == 0)
                {
                    sql += string.Format(" AND 1 != 1 ");
                    continue;
                }
                // A single value uses plain equality; two or more use IN. Example: {ID:["1","2"]}
                // gives AND ID in ('1','2').
                if (item.Value.Count == 1)
                {
                    sql += string.Format(" AND {0} = '{1}' ", StringUtil.ReplaceSpecialCharacter(item.Key),
                        StringUtil.ReplaceSQLInject(item.Value.First()));
                    continue;
                }
                sql += string.Format(" AND {0} in ({1}) ", StringUtil.ReplaceSpecialCharacter(item.Key),
                    string.Join(",", item.Value.Select(n => "'" + StringUtil.ReplaceSQLInject(n) + "'")));
            }

            // Queued statements return 0 here, unlike the delete builders, which return 1.
            if (execsql != null)
            {
                execsql.Append(sql + ";");
                return 0;
            }
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Variant whose filter values are typed: null becomes IS NULL, strings are quoted, and
        /// anything else is written unquoted as its string form, for example {QTY: 5} gives AND QTY
        /// = 5.
        /// </summary>
        public static int ExecuteUpdateSqlCommand2(UnitOfWork<scmwmsContext> _unitofWork,
            string tableName, Dictionary<string, string> updatekeyValues, Dictionary<string, object> fields)
        {
            tableName = StringUtil.ReplaceSpecialCharacter(tableName);
            string sql = string.Format(" UPDATE {0} SET ", tableName);
            foreach (var item in updatekeyValues)
            {
                if (item.Value == null)
                {
                    sql += string.Format(" {0} = null, ", StringUtil.ReplaceSpecialCharacter(item.Key));
                }
                else
                    sql += string.Format(" {0} = '{1}', ", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSQLInject(item.Value));
            }
            sql = sql.Substring(0, sql.LastIndexOf(',')) + " WHERE 1=1 ";
            foreach (var item in fields)
            {
                if (item.Value == null)
                {
                    // Only the column name is used by this format string; the second argument does
                    // not appear in the output.
                    sql += string.Format(" AND {0} IS NULL ", StringUtil.ReplaceSpecialCharacter(item.Key),
                   StringUtil.ReplaceSQLInject(string.Format("{0}", item.Value)));
                    continue;
                }
                if (item.Value is string)
                {
                    sql += string.Format(" AND {0} = '{1}' ", StringUtil.ReplaceSpecialCharacter(item.Key),
                   StringUtil.ReplaceSQLInject(string.Format("{0}", item.Value)));
                    continue;
                }
                // Non-string values are formatted with string.Format and the current culture, so
                // their text form must already be valid SQL for the column type.
                sql += string.Format(" AND {0} = {1} ", StringUtil.ReplaceSpecialCharacter(item.Key),
                   StringUtil.ReplaceSQLInject(string.Format("{0}", item.Value)));
            }
            return _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Sets the logical login user first so the log entries are attributed to it, then writes
        /// every message under its dictionary key as the log id.
        /// </summary>
        public static void LogBusiness(Dictionary<string, List<string>> dicLogBusinessList, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in dicLogBusinessList)
            {
                foreach (var item2 in item.Value)
                {
                    LogEx.LogBusinessByID(item.Key, item2);
                }
            }
        }

        /// <summary>
        /// For each message list, the first string is logged alone as a bold HTML title. The rest
        /// are wrapped to 200-character lines and written together as one further entry under the
        /// same log id.
        /// </summary>
        public static void LogBusiness2(string logid, Dictionary<int, List<string>> dicLogBusinessList, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in dicLogBusinessList)
            {
                var i = 0;
                var sbStr = new StringBuilder();
                foreach (var s in item.Value)
                {
                    if (i == 0)
                    {
                        LogEx.LogBusinessByID(logid, string.Format("<b class=\"title\">{0}</b>", s));
                    }
                    else
                    {
                        sbStr.AppendLine(GetStrBuilder(s));
                    }
                    i += 1;
                }
                // Skips the second entry when the list held only the title.
                if (!string.IsNullOrEmpty(sbStr.ToString()))
                {
                    LogEx.LogBusinessByID(logid, sbStr.ToString()); //就是追加到一条日志记录里面            
                }
            }
        }

        /// <summary>
        /// Breaks strings longer than 200 characters into 200-character lines. For 450 characters
        /// the lines are 200, 200 and 50; for exactly 400 they are 200 and 200. Shorter strings are
        /// returned unchanged, without a newline.
        /// </summary>
        private static string GetStrBuilder(string str)
        {
            if (str.Length > 200)
            {
                StringBuilder sb = new StringBuilder();
                string overstr = str;
                do
                {
                    string tempstr = overstr.Substring(0, 200);
                    sb.AppendLine(tempstr);
                    overstr = overstr.Substring(200);
                }
                while (overstr.Length > 200);
                sb.AppendLine(overstr);
                return sb.ToString();
            }
            return str;
        }

        /// <summary>
        /// For each item, reads the string stored in fieldName and, when an entity type has a
        /// property of that name, rewrites it as "TypeName.value". Items with a null value are left
        /// as they are.
        /// </summary>
        public static void FullTableName<T>(List<T> data, string fieldName, List<Type> EntityTypes)
        {
            if (data == null || data.Count == 0)
                return;
            // Returns early if T lacks the property, so the later GetProperty on each item's
            // runtime type is expected to find it.
            if (typeof(T).GetProperty(fieldName) == null)
                return;

            foreach (var item in data)
            {
                var field = item.GetType().GetProperty(fieldName);
                var tableName = field.GetValue(item)?.ToString();
                if (tableName == null)
                    continue;
                // Every matching entity type overwrites the value, so the last type in EntityTypes
                // that has the property wins. The comparison always uses the value read before any
                // rewrite.
                foreach (var s in EntityTypes)
                {
                    if (s.GetProperty(tableName) != null)
                    {
                        field.SetValue(item, s.Name + "." + tableName);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each data-isolation rule to a RuleSetValue, fills placeholders in its value from
        /// the current user and domain, and converts the list with ToSearchQuery. No rules yields
        /// an empty QueryModel.
        /// </summary>
        public static QueryModel CovertFilterData2Query(List<data_insulate_rule> rules)
        {
            QueryModel result = new QueryModel();
            if (!rules.Any())
                return result;

            //将数据隔离查询变量转换成对应的真实传
            var user = UserContext.GetLoginUser();
            // The user and domain are fetched once and reused for every rule rather than once per
            // rule.
            var domainInfo = GetUserDomainInfo();
            return rules.Select(dataInsulateRule => new RuleSetValue()
            {
                FiledValue = dataInsulateRule.FIELD,
                Group = dataInsulateRule.GROUPS,
                Logic = dataInsulateRule.LOGIC,
                Op = dataInsulateRule.QUERY_METHOD,
                Val = ObjValueConvert(dataInsulateRule.OBJ_VALUE, user, domainInfo),
                SortId = DataConver.GetInt(dataInsulateRule.SORTID),
            }).ToList().ToSearchQuery();
        }

        /// <summary>
        /// Replaces placeholder tokens, whose text comes from the C.R resource lookups, with the
        /// matching fields of the login user. The display-domain token is wrapped in @ signs.
        /// </summary>
        private static string ObjValueConvert(string objValue, DTO_LOGIN_USER_INFO user, DTOQueryDomain domainInfo)
        {
            return objValue.Replace(C.R("Common_000012"), user.UserID)
                .Replace(C.R("Common_000013"), user.CustomerGID)
                .Replace(C.R("Common_000014"), user.CustomerID)
                .Replace(C.R("Common_000015"), user.ServiceProviderGID)
                .Replace(C.R("Common_000019"), user.ServiceProviderID)
                .Replace(C.R("Common_000016"), user.LOCATION_GID)
                .Replace(C.R("Common_000017"), user.LOCATION_ID)
                .Replace(C.R("Common_000018"), user.DomainName)
                .Replace("@" + C.R("DISPLAY_DOMAIN_NAME") + "@", domainInfo?.DomainName);
        }

        /// <summary>
        /// 单据对应的实体
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetTypeFullNameDic()
        {
            // Builds a new dictionary on every call. Several document types share the same query
            // DTO, and a class that cannot be resolved maps to null. A repeated key would make the
            // initializer throw.
            return new Dictionary<string, string>()
            {
                //单据号查询
                {MercyType.Receipt,GetTypeName("SCM.WMS7.DTO.Query.VReceiptListQueryDTO")},
                {MercyType.Palletized,GetTypeName("SCM.WMS7.DTO.Query.VReceiptListQueryDTO")},
                {MercyType.Receiving,GetTypeName("SCM.WMS7.DTO.Query.VReceiptListQueryDTO")},
                {MercyType.Putaway,GetTypeName("SCM.WMS7.DTO.Query.VReceiptListQueryDTO")},
                {MercyType.Qc,GetTypeName("SCM.WMS7.DTO.Query.QcQueryDTO")},
                {MercyType.ReceiptEquipment,GetTypeName("SCM.WMS7.DTO.Query.VReceiptEquipmentQueryDTO")},
                {MercyType.ShippingOrder,GetTypeName("SCM.WMS7.DTO.Query.ShippingOrderQueryDTO")},
                {MercyType.ShippingExec,GetTypeName("SCM.WMS7.DTO.Query.ShippingOrderPickQueryDTO")},
                {MercyType.ShippingPacking,GetTypeName("SCM.WMS7.DTO.Query.ShippingPackingQueryDTO")},
                {MercyType.Shipping,GetTypeName("SCM.WMS7.DTO.Query.ShippingOrderShipQueryDTO")},
                {MercyType.ShippingIntransit,GetTypeName("SCM.WMS7.DTO.Query.ShippingIntransitQueryDTO")},
                {MercyType.Wave,GetTypeName("SCM.WMS7.DTO.Query.WaveQueryDTO")},
                {MercyType.WaveTemplate,GetTypeName("SCM.WMS7.DTO.Query.WaveTemplateQueryDTO")},
                {MercyType.LoadOrde,GetTypeName("SCM.WMS7.DTO.Query.LoadOrderQueryDTO")},

                {MercyType.InvMove,GetTypeName("SCM.WMS7.DTO.Query.InvMoveQueryDTO")},
                {MercyType.InvAdj,GetTypeName("SCM.WMS7.DTO.Query.InvAdjQueryDTO")},
                {MercyType.InvTransfer,GetTypeName("SCM.WMS7.DTO.Query.InvTransferQueryDTO")},
                {MercyType.InvCount,GetTypeName("SCM.WMS7.DTO.Query.InvCountQueryDTO")},
                {MercyType.InvHold,GetTypeName("SCM.WMS7.DTO.Query.InvHoldQueryDTO")},
                {MercyType.VasCharge,GetTypeName("SCM.WMS7.DTO.Query.VasChargeQueryDTO")},
                {MercyType.InvQueryByLot_LOC_LPN_CASE,GetTypeName("SCM.WMS7.DTO.Query.VInvLotLocLpnCaseQueryDTO")},
                {MercyType.InvQueryByLot_LOC_LPN,GetTypeName("SCM.WMS7.DTO.Query.VInvLotLocLpnQueryDTO")},
                {MercyType.InvQueryBySku,GetTypeName("SCM.WMS7.DTO.Query.VInvSkuQueryDTO")},
                {MercyType.InvQueryBySku_LOC,GetTypeName("SCM.WMS7.DTO.Query.VInvSkuLocQueryDTO")},
                {MercyType.InvQueryByLot,GetTypeName("SCM.WMS7.DTO.Query.VInvLotQueryDTO")},
                {MercyType.InvQueryByKeyLot,GetTypeName("SCM.WMS7.DTO.Query.VInvKeyLotQueryDTO")},
                {MercyType.InvTransQuery,GetTypeName("SCM.WMS7.DTO.Query.InvTransQueryDTO")},

                {MercyType.Contract,GetTypeName("SCM.WMS7.DTO.Query.BillingContractQueryDTO")},
                {MercyType.ContractRate,GetTypeName("SCM.WMS7.DTO.Query.BillingRateQueryDTO")},
                {MercyType.Payable, GetTypeName("SCM.WMS7.DTO.Query.BillingPayableQueryDTO") },
                {MercyType.Receivable,GetTypeName("SCM.WMS7.DTO.Query.BillingReceivableQueryDTO")},
                {MercyType.PaymentStatement,GetTypeName("SCM.WMS7.DTO.Query.PaymentStatementQueryDTO")},

                {MercyType.Vas,GetTypeName("SCM.WMS7.DTO.Query.VasOrderQueryDTO")},
                {MercyType.DisassemblyOrde,GetTypeName("SCM.WMS7.DTO.Query.DisassemblyOrderQueryDTO")},
                {MercyType.AssemblyOrde,GetTypeName("SCM.WMS7.DTO.Query.AssemblyOrderQueryDTO")},
                {MercyType.HandLabelOrder,GetTypeName("SCM.WMS7.DTO.Query.HandLabelOrderQueryDTO")},
                {MercyType.HandoverOrder,GetTypeName("SCM.WMS7.DTO.Query.HandoverOrderQueryDTO")},
                {MercyType.InvOtransfer,GetTypeName("SCM.WMS7.DTO.Query.InvOtransferQueryDTO")},

                {MercyType.PalletizedDetail,GetTypeName("SCM.WMS7.DTO.Query.VPalletizedDetailListQueryDTO")},
                {MercyType.PersonnelManage,GetTypeName("SCM.WMS7.DTO.Query.PersonnelManageQueryDTO")},
                {MercyType.QcCIQ,GetTypeName("SCM.WMS7.DTO.Query.QcCIQQueryDTO")},
                {MercyType.QcDetail,GetTypeName("SCM.WMS7.DTO.Query.QcDetailQueryDTO")},
                {MercyType.Replenishment,GetTypeName("SCM.WMS7.DTO.Query.ReplenishmentQueryDTO")},
                {MercyType.ReplenishmentTemplate,GetTypeName("SCM.WMS7.DTO.Query.ReplenishmentTemplateQueryDTO")},
                {MercyType.ShippingContainer,GetTypeName("SCM.WMS7.DTO.Query.ShippingContainerQueryDTO")},
                {MercyType.ShippingDetail,GetTypeName("SCM.WMS7.DTO.Query.ShippingOrderDetailQueryDTO")},
                {MercyType.ReceiptDetail,GetTypeName("SCM.WMS7.DTO.Query.VReceiptDetailForListQueryDTO")},

                {MercyType.StockupTask,GetTypeName("SCM.WMS7.DTO.Query.ShippingStockupDetailQueryDTO2")},
                {MercyType.ShippingPickDetail,GetTypeName("SCM.WMS7.DTO.Query.ShippingPickDetailWithLotQueryDTO")},
                {MercyType.ReceiptDetailHistroy,GetTypeName("SCM.WMS7.DTO.Query.VReceiptDetailHistoryQueryDTO")},
                {MercyType.PutawayTaskDetail,GetTypeName("SCM.WMS7.DTO.Query.PutawayTaskDetailListQueryDTO")},
                {MercyType.InventoryHistory,GetTypeName("SCM.WMS7.DTO.Edit.InventoryHistoryQueryDTO")},
                {MercyType.InvSerial,GetTypeName("SCM.WMS7.DTO.Query.InvSerialQueryDTO")},
            };
        }

        /// <summary>
        /// 获取类名 传类的全名
        /// </summary>
        /// <param name="className"></param>
        private static string GetTypeName(string className)
        {
            // Returns "FullName,AssemblyName", the assembly-qualified form that Type.GetType can
            // resolve, or null when DDLHelper cannot find the class.
            var type = DDLHelper.GetClassType(className);
            if (type != null)
            {
                return string.Format("{0},{1}", type.FullName, type.Assembly.GetName().Name);
            }
            return default(string);
        }

        /// <summary>
        /// 获取用户在域控中分配的注册域
        /// </summary>
        /// <returns></returns>
        public static DTOQueryDomain GetUserDomainInfo()
        {
            // Returns null when there is no logged-in user or the user has no domain name, so
            // callers must handle a null result.
            var userInfo = UserContext.GetLoginUser();
            if (string.IsNullOrEmpty(userInfo?.DomainName))
                return null;
            //这里直接调用方法（返回域关系表+注册域数据表的数据库中间层的数据），然后外面的参数传参
            return SCMRoleManageClinet.GetInstance().GetDomainInfo(userInfo.TTID, userInfo?.DomainName);
        }

        /// <summary>
        /// Adds equality conditions on a lot attribute field from one property of the model.
        /// Non-null values are matched directly, while a null value is matched as null only when
        /// the template marks the attribute as mandatory or visible.
        /// </summary>
        private static void BuildLotAttributeSearchParamters<T>(T objModel, ref SearchParameters searchparameters,
            System.Reflection.PropertyInfo objpro, lot_template_detail lotTemplateDetail)
        {
            if (objpro == null)
                return;
            object value = objpro.GetValue(objModel);
            if (null != value)
            {
                // For int and decimal properties a value of 0 counts as unset. The method returns
                // before adding any condition, including the mandatory or visible check below.
                if (objpro.PropertyType == typeof(int?) || objpro.PropertyType == typeof(int) ||
                    objpro.PropertyType == typeof(decimal?) || objpro.PropertyType == typeof(decimal))
                {
                    if (decimal.Parse(value.ToString()) == 0)
                        return;
                }
                searchparameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = lotTemplateDetail.LOT_ATTR_FIELD,
                    Method = QueryMethod.EqualTo,
                    Value = value
                });
            }
            // Any of the four flags set to "Y" makes an absent value a condition in its own right:
            // the field must equal null.
            if (lotTemplateDetail.LOT_ATTR_MANDATORY_KEY == "Y" || lotTemplateDetail.LOT_ATTR_RF_VISIBLE == "Y" ||
                lotTemplateDetail.LOT_ATTR_MANDATORY_IN == "Y" || lotTemplateDetail.LOT_ATTR_WEB_VISIBLE == "Y")
            {
                if (value == null)
                {
                    searchparameters.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = lotTemplateDetail.LOT_ATTR_FIELD,
                        Method = QueryMethod.EqualTo,
                        Value = value
                    });
                }
            }
        }
    }
}
