/*
 * Shared inventory helpers: reflection-based mapping between models and data (DataTable rows to
 * typed lists, model properties to SQL WHERE text, dynamic search conditions and LINQ predicates
 * over inventory views), execution-date bookkeeping for move and transfer status rows, builders
 * for inventory and billing operation log records, and generation of allocation SQL from
 * allocation rules. The status updaters take their process rows and details from cached
 * related-data objects, change those rows in place and stamp them through AutoFillModelData,
 * leaving saving to the caller. Allocation enters through PublicAllocateFunc, which checks the
 * rule is active and hands off to AllocateDetailMethod; that method builds one SQL query per rule
 * detail in execution-sequence order and writes a readable trace into a shared log dictionary.
 * Quoted string values taken from models go through EscapeSqlValue, while rule text such as
 * ORDER_BY, CONDITION_SQL and constraint SQL is appended as stored.
 */
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InBoundAllocate;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 转上架，移位，转移，调整该方法都一样的
    /// 需要调用地方：创建转上架单(包括付款) 
    /// 移位（wip开单不用修改，因为2个计量单位要相同），
    /// 转移（含补货明细生成转移单）（wip开单不用修改，因为2个计量单位要相同；商品转换开单转移不用修改，因为2个计量单位要相同） 
    /// ，调整（）
    /// </summary>
    public partial class InvCommonMethod : BaseService
    {
        /// <summary>
        /// Work context used by AutoFillModelData and by the two operation-record builders to
        /// resolve the warehouse id; methods that also take a unity argument use that argument for
        /// their own lookups, but still stamp rows through this field.
        /// </summary>
        private IWmsWorkContext _unity;
        private IOperationLogProcessor _operationLogProcessor;

        #region table 转成LIST

        /// <summary>
        /// 将 DataTable 转成 List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Dt"></param>
        /// <returns></returns>
        public List<T> DataTableToList<T>(DataTable Dt) where T : new()
        {
            // A null table or one without rows yields an empty list rather than null, so callers
            // can enumerate the result directly.
            if (Dt == null || Dt.Rows.Count == 0)
            {
                return new List<T>();
            }
            PropertyInfo[] pps = typeof(T).GetProperties();//反射出realtable的属性(列)  
            // Two-step matching: GetColumnType records which property type each column belongs to,
            // then GetColumnNames<T> reduces that to one entry per property, holding the exact
            // column name or null when there is no match.
            Hashtable hh = GetColumnType<T>(Dt.Columns);
            IList<string> ss = GetColumnNames<T>(hh);
            List<T> lstnew = new List<T>();
            T obj = default(T);
            foreach (DataRow rr in Dt.Rows)
            {
                // A fresh T per row; properties with no matching column keep whatever the
                // parameterless constructor gave them.
                obj = new T();
                foreach (PropertyInfo pp in pps)
                {
                    // ss holds null for unmatched properties, and since a property name is never
                    // null, the lookup only succeeds when a column carries exactly the property's
                    // name.
                    string ccName = ss.Where(w => w == pp.Name).FirstOrDefault();
                    if (ccName != null)
                    {
                        // The check compares type names by containment, so a nullable property
                        // matches too: typeof(int?).ToString() is System.Nullable`1[System.Int32],
                        // which contains the column's System.Int32.
                        if (pp.PropertyType.ToString().Contains(Dt.Columns[ccName].DataType.ToString()))
                        {
                            //如果DB值不为空，正常赋值
                            if (!rr[ccName].Equals(DBNull.Value) && rr[ccName] != null)
                            {
                                // The raw cell value is assigned as is, so it must already be
                                // assignable to the property type; no conversion is done on this
                                // path.
                                pp.SetValue(obj, rr[ccName]);
                            }
                            else
                            {
                                //DB值为NULL，但是pp.Val不能为null，要重新赋值
                                pp.SetValue(obj, GetValue(pp.PropertyType, ""));
                            }
                        }
                    }
                }
                // Rows are added in table order, so the list index matches the DataTable row
                // index.
                lstnew.Add(obj);
            }
            return lstnew;
        }

        /// <summary>
        /// Builds a map from column name to the type name of the property that claims it; returns
        /// null when there are no columns.
        /// </summary>
        private Hashtable GetColumnType<T>(DataColumnCollection dcc)
        {
            if (dcc == null || dcc.Count == 0)
            {
                return null;
            }
            IList<string> ss = GetColumnNames(dcc);
            PropertyInfo[] pps = typeof(T).GetProperties();//反射出realtable的属性(列)  
            Hashtable hh = new Hashtable();
            foreach (PropertyInfo pp in pps)
            {
                foreach (string cc in ss)
                {
                    // A column is claimed by the first property, in reflection order, whose
                    // lowercase name it contains, e.g. column sku_id is claimed by a property ID
                    // if ID is reflected before SKU_ID; later properties cannot overwrite the
                    // entry.
                    if (cc.ToLower().Contains(pp.Name.ToLower()) && !hh.Contains(cc))
                    {
                        hh.Add(cc, pp.PropertyType.ToString());
                    }
                }
            }
            return hh;
        }

        /// <summary>
        /// Column names in table order, used by GetColumnType for the containment test.
        /// </summary>
        private IList<string> GetColumnNames(DataColumnCollection dcc)
        {
            IList<string> ss = new List<string>();
            foreach (DataColumn cc in dcc)
            {
                ss.Add(cc.ColumnName);
            }
            return ss;
        }

        /// <summary>
        /// Yields one entry per property of T in reflection order, so the list can be searched by
        /// property name; entries without an exact column are null.
        /// </summary>
        private IList<string> GetColumnNames<T>(Hashtable hh)
        {
            PropertyInfo[] pps = typeof(T).GetProperties();//反射出realtable的属性(列) 
            IList<string> ss = new List<string>();
            foreach (PropertyInfo pp in pps)
            {
                ss.Add(GetKey(pp.Name, pp.PropertyType.ToString(), hh));
            }
            return ss;
        }

        /// <summary>
        /// Returns the key only when it equals the property name exactly (case-sensitive) and the
        /// recorded type name equals the property's type, otherwise null; a column claimed by
        /// another property of a different type therefore does not match.
        /// </summary>
        private string GetKey(string name, string val, Hashtable tb)
        {
            foreach (DictionaryEntry dd in tb)
            {
                if (dd.Value.ToString() == val && name == dd.Key.ToString())
                {
                    return dd.Key.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Turns text into a value of the given type, with empty text giving that type's zero
        /// value; DataTableToList calls it with an empty string to fill non-nullable properties
        /// whose cell is DBNull.
        /// </summary>
        private object GetValue(Type type, string value)
        {
            object ss = null;
            // Cases are matched on the full type name, so nullable and any other unlisted types
            // fall through and return null, which is what a nullable property should receive for a
            // DBNull cell.
            switch (type.ToString())
            {
                case "System.Int32":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = 0;
                    }
                    else
                    {
                        ss = Convert.ToInt32(value);
                    }
                    break;
                case "System.Int64":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = 0;
                    }
                    else
                    {
                        ss = Convert.ToInt64(value);
                    }
                    break;
                case "System.String":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = "";
                    }
                    else
                    {
                        ss = value.Trim();
                    }
                    break;
                case "System.Decimal":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = Decimal.Zero;
                    }
                    else
                    {
                        ss = Convert.ToDecimal(value);
                    }
                    break;
                case "System.Double":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = 0d;
                    }
                    else
                    {
                        ss = Convert.ToDouble(value);
                    }
                    break;
                case "System.Single":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = 0f;
                    }
                    else
                    {
                        ss = Convert.ToSingle(value);
                    }
                    break;
                // Any non-empty text gives true, whatever it says; only null or empty gives false.
                case "System.Boolean":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = false;
                    }
                    else
                    {
                        ss = true;
                    }
                    break;
                // Empty text gives DateTime.MinValue; text with a dash is parsed directly by
                // Convert.ToDateTime, while text without one must be exactly eight digits in
                // yyyyMMdd order or ParseExact throws.
                case "System.DateTime":
                    if (string.IsNullOrEmpty(value))
                    {
                        ss = DateTime.MinValue;
                    }
                    else
                    {
                        string tar;
                        if (value.Contains("-"))
                        {
                            tar = value;
                        }
                        else
                        {
                            DateTime dt = DateTime.ParseExact(value, "yyyyMMdd", null);
                            // The parsed compact date is formatted back into a dashed form so both
                            // branches end in the same Convert.ToDateTime call.
                            tar = dt.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        ss = Convert.ToDateTime(tar);
                    }
                    break;
            }
            return ss;
        }
        #endregion

        #region 赋予默认值
        /// <summary>
        /// 赋予默认值
        /// </summary>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared CommonMethod fill runs first with this class's work context, then the
            // base service fill; both act on the same instance in place.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);

            base.AutoFillModelData(oraModel);
        }

        #endregion

        /// <summary>
        /// 修改移位状态
        /// </summary>
        /// <param name="unity">工作上下文</param>
        /// <param name="relatedData">移位单相关数据</param>
        /// <param name="execStep">执行状态</param>
        /// <param name="IsExcess">是否是多货</param>
        public void UpdateInvMoveStatus(IWmsWorkContext unity, CacheInvMoveRelatedData relatedData, int execStep, bool IsForward = false, bool IsExcess = false)
        {
            // Recomputes execution begin and end times on every move status row: the stored status
            // of each row is compared with the status GetInvMoveStatus derives from the current
            // details, and dates are set, kept or cleared to match; the rows are only modified in
            // memory.
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            // 状态明细
            List<inv_move_status> process = relatedData.GetAllProcess();
            relatedData.GetOrder();

            // Each row is handled independently; a row that hits a continue keeps its previous
            // dates and executor untouched.
            foreach (inv_move_status nowStatus in process)
            {
                // 已关闭，且已有开始执行时间：不减更新 执行时间，撤单可以用到
                if (execStep.Equals(InvMoveStatus.Closed))
                {
                    // When closing, the Closed row gets its end time set to now and a begin time
                    // equal to that end if none was recorded, e.g. a close that never passed
                    // through a started state ends with begin and end identical.
                    if (nowStatus.STATUS.Equals(InvMoveStatus.Closed))
                    {
                        nowStatus.EXECUTE_E_DATE = DateTime.Now;
                        nowStatus.EXECUTE_B_DATE = (nowStatus.EXECUTE_B_DATE == null) ? nowStatus.EXECUTE_E_DATE : nowStatus.EXECUTE_B_DATE;
                        nowStatus.EXECUTE_BY = loginUser.UserID;
                        AutoFillModelData<inv_move_status>(nowStatus);
                        continue;

                    }
                }
                // New and Closed rows are never recalculated from detail progress; Closed rows are
                // only touched by the closing branch above.
                if (nowStatus.STATUS.Equals(InvMoveStatus.New)) continue;
                if (nowStatus.STATUS.Equals(InvMoveStatus.Closed)) continue;

                // The derived status depends on the details, the excess flag and the row's own
                // status, so it can differ per row in the same loop.
                int invOrderStatus = GetInvMoveStatus(relatedData.OrderId, unity, relatedData.GetDetails(), IsExcess, nowStatus.STATUS);
                // A row whose status still matches and that already has both dates is left alone,
                // so repeated calls do not move finished timestamps.
                if (nowStatus.EXECUTE_B_DATE != null && nowStatus.EXECUTE_E_DATE != null &&
                    invOrderStatus.Equals(nowStatus.STATUS)) continue;

                // A derived status of New means nothing has started, so both execution dates end
                // up cleared.
                if (invOrderStatus.Equals(InvMoveStatus.New))
                {
                    if (invOrderStatus != InvMoveStatus.PartAllocated ||
                       invOrderStatus != InvMoveStatus.PartConfirmed)
                    {
                        nowStatus.EXECUTE_B_DATE = null;
                    }

                    nowStatus.EXECUTE_E_DATE = null;
                }
                // 已开始
                else if (invOrderStatus == InvMoveStatus.PartAllocated ||invOrderStatus == InvMoveStatus.PartConfirmed)
                {
                    // A partly allocated or confirmed order is treated as started: begin is set to
                    // now and end is cleared because the step is not finished.
                    nowStatus.EXECUTE_B_DATE = DateTime.Now;
                    nowStatus.EXECUTE_E_DATE = null;
                }
                else if (invOrderStatus != InvMoveStatus.PartAllocated ||
                    invOrderStatus != InvMoveStatus.PartConfirmed)
                {
                    // Any other derived status counts as finished: end is set to now and begin is
                    // filled from end only when it was never recorded.
                    nowStatus.EXECUTE_E_DATE = DateTime.Now;
                    nowStatus.EXECUTE_B_DATE = (nowStatus.EXECUTE_B_DATE == null) ? nowStatus.EXECUTE_E_DATE : nowStatus.EXECUTE_B_DATE;

                }

                // Every row that reaches here is stamped with the current user and refilled
                // through AutoFillModelData.
                nowStatus.EXECUTE_BY = loginUser.UserID;
                AutoFillModelData<inv_move_status>(nowStatus);
            }
        }

        #region model 转为sql
        /// <summary>
        /// 将model的非空属性拼接为sql条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        /// <returns></returns>
        public string GetSqlWhereByModel<T>(T model, string prefix) where T : new()
        {
            // Builds text like " t.QTY = 5 and t.OWNER_ID = 'X' " from every non-null property of
            // the model, using prefix as the table alias exactly as given.
            string sql = string.Empty;
            if (model == null)
                return sql;

            var type = typeof(T);
            foreach (var property in type.GetProperties())
            {
                // Make string like this  Acetab = '2111' and City = 'IL' and ....   Column Names = Whatever Database/Entity's Column Names.
                var v = property.GetValue(model, null);
                if (v == null)
                    continue;

                // Decimal and nullable decimal values are written unquoted as numbers; every other
                // type is written as a quoted, escaped string via ToString.
                if (property.PropertyType == typeof(decimal?) || property.PropertyType == typeof(decimal))
                {//数据型
                    sql += string.Format(" {0}.{1} = {2} and", prefix, property.Name, v.ToString());
                }
                else
                {
                    // The value goes through EscapeSqlValue so a quote or backslash in it stays
                    // inside the string literal.
                    sql += string.Format(" {0}.{1} = '{2}' and", prefix, property.Name, EscapeSqlValue(v.ToString()));
                }
            }

            // Each condition ends with " and"; the trailing one is dropped. Example:
            // " t.A = '1' and t.B = 2 and" becomes " t.A = '1' and t.B = 2 ". A null
            // model, or one with all properties null, gives an empty string.
            if (sql.EndsWith("and"))
            {
                sql = sql.Substring(0, sql.Length - 3);
            }

            return sql;
        }
        #endregion


        #region Model解析成查询条件
        /// <summary>
        /// 转成查询条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        /// <returns></returns>
        public SearchParameters GetSearchParaByModel<T>(T model) where T : new()
        {
            // Turns non-null properties of a model into dynamic search conditions; a null model
            // yields an empty parameter set with default paging.
            SearchParameters serchPara = new SearchParameters();
            if (model == null)
                return serchPara;
            // Page size is raised so a single page returns up to 9999 rows.
            serchPara.PageInfo.PageSize = 9999;
            var type = typeof(T);
            foreach (var property in type.GetProperties())
            {
                // Quantity and GUID properties are never used as filters, whatever their values.
                if (property.Name.Contains("QTY") || property.Name.Contains("GUID"))
                {
                    continue;
                }
                var propertyVal = property.GetValue(model, null);
                if (propertyVal == null)
                    continue;

                //这里数量过滤为0的情况
                if (((propertyVal.GetType() == typeof(decimal)) || propertyVal.GetType() == typeof(decimal?))
                    && ((Decimal.Parse(propertyVal.ToString()) == Decimal.Zero)
                    || (!property.Name.Contains("LINE_ID"))))
                {
                    // Decimals are skipped unless they are both non-zero and in a property whose
                    // name contains LINE_ID, e.g. LINE_ID = 3 becomes a condition while QTY-free
                    // amounts or LINE_ID = 0 are dropped.
                    continue;
                }

                //这里过滤N/A的情况
                if (propertyVal.ToString().Equals("N/A"))
                {
                    continue;
                }

                //这里是过滤日期的情况
                if (propertyVal.GetType() == typeof(DateTime))
                {//数据型
                    // A date in a property named like PRODUCE_DATE becomes a lower bound (stock
                    // produced on or after it), and an EXPIRE_DATE one an upper bound; other dates
                    // fall through to an equality test on their text.
                    if (property.Name.Contains("PRODUCE_DATE"))
                    {
                        serchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = property.Name,
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterOrEqual,
                            Value = Convert.ToDateTime(propertyVal.ToString())
                        });
                        continue;
                    }

                    if (property.Name.Contains("EXPIRE_DATE"))
                    {
                        serchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field = property.Name,
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.LessOrEqual,
                            Value = Convert.ToDateTime(propertyVal.ToString())
                        });
                        continue;
                    }
                }

                //下面是通用匹配的情况
                if (propertyVal != null && !String.IsNullOrEmpty(propertyVal.ToString()))
                {
                    // Everything left is matched by equality on the value's string form.
                    serchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field = property.Name,
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = propertyVal.ToString()
                    });
                }
            }
            return serchPara;
        }
        #endregion

        public Expression<Func<vinventory, bool>> GetLotWhere<T>(T objModel)
        {
            // Builds x => x.A == a && x.B == b ... over vinventory for every property of the model
            // whose value is not null or empty text; vinventory must expose a member with each
            // such name, or Expression.Equal throws.
            List<PropertyInfo> p = typeof(T).GetProperties().ToList();
            Expression<Func<vinventory, bool>> expression = null;
            ParameterExpression param = Expression.Parameter(typeof(vinventory), "x");

            List<Expression> ex = new List<Expression>();
            foreach (var propertyInfo in p)
            {
                var v = propertyInfo.GetValue(objModel);

                if (v != null && !String.IsNullOrEmpty(v.ToString()))
                {
                    // The constant is typed as the model property, so a nullable model property
                    // compares against a nullable view member without a conversion node.
                    Type type = propertyInfo.PropertyType;
                    //constant 这里必须选择和p.v相同的类型
                    BinaryExpression b = Expression.Equal(Expression.PropertyOrField(param, propertyInfo.Name), Expression.Constant(v, type));
                    ex.Add(b);
                }
            }

            if (ex.Count > 0)
            {
                // AndAlso folds the comparisons left to right; with no usable property the method
                // returns null rather than an always-true lambda, so callers must check for null.
                expression = Expression.Lambda<Func<vinventory, bool>>(ex.Aggregate(Expression.AndAlso), param);
            }
            return expression;
        }

        public Expression<Func<vinventory_std, bool>> GetStdLotWhere<T>(T objModel)
        {
            // Same construction as GetLotWhere but over vinventory_std, including the null result
            // when the model supplies no values.
            List<PropertyInfo> p = typeof(T).GetProperties().ToList();
            Expression<Func<vinventory_std, bool>> expression = null;
            ParameterExpression param = Expression.Parameter(typeof(vinventory_std), "x");

            List<Expression> ex = new List<Expression>();
            foreach (var propertyInfo in p)
            {
                var v = propertyInfo.GetValue(objModel);

                if (v != null && !String.IsNullOrEmpty(v.ToString()))
                {
                    Type type = propertyInfo.PropertyType;
                    //constant 这里必须选择和p.v相同的类型
                    BinaryExpression b = Expression.Equal(Expression.PropertyOrField(param, propertyInfo.Name), Expression.Constant(v, type));
                    ex.Add(b);
                }
            }

            if (ex.Count > 0)
            {
                expression = Expression.Lambda<Func<vinventory_std, bool>>(ex.Aggregate(Expression.AndAlso), param);
            }
            return expression;
        }




        #region 修改转移状态
        /// <summary>
        /// 修改转移状态
        /// </summary>
        /// <param name="unity">工作上下文</param>
        /// <param name="IsForward">是否往前状态 不改变执行明细表</param>
        /// <param name="execStep">执行状态</param>
        /// <param name="relatedData">转移单相关数据</param>
        public void UpdateInvOtransferStatusNew(IWmsWorkContext unity, CacheInvOtransferRelatedData relatedData, int execStep, bool IsForward = false)
        {
            // Updates the status row matching execStep on a transfer order, deriving its execution
            // dates from the status GetInvOtransferStatus computes from the details, then
            // refreshes the order's operation flow text; execStep 0 means roll back to whatever
            // the details currently imply.
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            // 状态明细
            List<inv_otransfer_status> process = relatedData.GetAllProcess();
            inv_otransfer order = relatedData.GetOrder();
            Dictionary<string, string> operationDicStatus = CommonMethod.GetSysCodeDictonary("OtransferStatus", unity);
            // Reaching Confirmed stamps the confirming user and time on the order header; reaching
            // Allocated stamps the reviewer.
            if (order != null && execStep.Equals(InvOtransferStatus.Confirmed))
            {
                order.OTRANSFER_CONFIRM_BY = loginUser.UserID;
                order.OTRANSFER_CONFIRM_DATE = DateTime.Now;
            }
            if (order != null && execStep.Equals(InvOtransferStatus.Allocated))
            {
                order.REVIEWED_BY = loginUser.UserID;
                order.REVIEWED_DATE = DateTime.Now;
            }

            // The status row is looked up by exact status code; a missing row for a non-zero step
            // raises a business error whose text names the step from the OtransferStatus code
            // dictionary.
            inv_otransfer_status invOptransferstatus = process.FirstOrDefault(n => n.STATUS == execStep);
            if (invOptransferstatus == null && execStep!=0)
                throw new BusinessException(StringExtensions.FormatStr(C.R("InvCommonMethod_00001"), operationDicStatus[execStep.ToString()]));
            // 已关闭，且已有结束执行时间：不减更新 执行时间
            if (execStep.Equals(InvOtransferStatus.Closed) && invOptransferstatus.STATUS.Equals(InvOtransferStatus.Closed))
            {
                invOptransferstatus.EXECUTE_E_DATE = DateTime.Now;
                invOptransferstatus.EXECUTE_B_DATE = (invOptransferstatus.EXECUTE_B_DATE == null)
                    ? invOptransferstatus.EXECUTE_E_DATE
                    : invOptransferstatus.EXECUTE_B_DATE;
            }
            else
            {
                // order must be non-null here, since its id is read before any further check.
                int invOrderStatus = GetInvOtransferStatus(order.OTRANSFER_ID, unity, relatedData.GetDetails(), execStep);
                if (execStep == 0) //按实际单据状态回滚
                {
                    // For a rollback the derived status is rounded up to a multiple of ten, e.g.
                    // 25 becomes 30 while 30 stays 30, and the row for that code must exist or the
                    // same business error is raised.
                    execStep = invOrderStatus % 10 == 0 ? invOrderStatus : invOrderStatus + 5;

                    invOptransferstatus = process.FirstOrDefault(n => n.STATUS == execStep);
                    if(invOptransferstatus == null)
                        throw new BusinessException(StringExtensions.FormatStr(C.R("InvCommonMethod_00001"), operationDicStatus[execStep.ToString()]));
                }
                // Status unchanged and both dates present: the row's dates are kept so repeated
                // calls do not move finished timestamps.
                if (invOrderStatus.Equals(invOptransferstatus.STATUS) && invOptransferstatus.EXECUTE_B_DATE != null && invOptransferstatus.EXECUTE_E_DATE != null)
                {
                    //如果没有状态改变且执行日期都已存在 不操作
                }
                else if (invOrderStatus.Equals(InvOtransferStatus.New) || (invOrderStatus == InvOtransferStatus.CostCheck && IsForward)) //回滚或者处于费用复核状态往前状态
                {
                    // A New order, or a cost-check order moving forward, has its execution dates
                    // cleared.
                    invOptransferstatus.EXECUTE_B_DATE = null;
                    invOptransferstatus.EXECUTE_E_DATE = null;
                }
                else if (invOrderStatus == InvOtransferStatus.PartAllocated || invOrderStatus == InvOtransferStatus.PartConfirmed || (invOrderStatus == InvOtransferStatus.CostCheck && execStep.Equals(invOrderStatus)))//执行中部分  费用审核执行 开始时间赋值 往前赋值
                {
                    // Partial states, or cost check when it is the requested step, mark the row as
                    // started: an existing begin time is kept, otherwise now, and end is cleared.
                    invOptransferstatus.EXECUTE_B_DATE =
                        invOptransferstatus.EXECUTE_B_DATE == null
                        ? DateTime.Now
                        : invOptransferstatus.EXECUTE_B_DATE;
                    invOptransferstatus.EXECUTE_E_DATE = null;
                }
                else if (invOrderStatus != InvOtransferStatus.PartAllocated || invOrderStatus != InvOtransferStatus.PartConfirmed)
                {
                    // Remaining statuses count as finished and get end set to now, except cost
                    // check, whose row dates are left as they were when moving forward.
                    if (invOrderStatus != InvOtransferStatus.CostCheck) //费用复核往前不改变执行明细表
                    {
                        invOptransferstatus.EXECUTE_E_DATE = DateTime.Now;
                        invOptransferstatus.EXECUTE_B_DATE = (invOptransferstatus.EXECUTE_B_DATE == null)
                        ? DateTime.Now
                        : invOptransferstatus.EXECUTE_B_DATE;
                    }              
                }
            }
            // The executor and autofill apply on every path, including the no-change branch;
            // afterwards the order's INV_OTRANSFER_OPERATION_FLOW is recomputed from all process
            // rows.
            invOptransferstatus.EXECUTE_BY = loginUser.UserID;
            AutoFillModelData<inv_otransfer_status>(invOptransferstatus);


            // 修改转移单操作流程
            order.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.OTRANSFER_ID, order.INV_OTRANSFER_OPERATION_FLOW, process, "INVOTRANSFER");
        }
        #endregion

        #region 操作日志内容
        /// <summary>
        /// 库存操作日志
        /// </summary>
        /// <param name="inventoryid"></param>
        /// <param name="operationtype"></param>
        /// <param name="operationstatus"></param>
        /// <param name="operationname"></param>
        /// <param name="operationlog"></param>
        /// <returns></returns>
        public inventory_operation BuildOperation(string inventoryid, string operationtype, string operationstatus, string operationname , string operationlog)
        {
            // Builds an inventory operation record for the current login user with a new
            // 32-character GUID id, the warehouse id from _unity and a log text of the form
            // 【name】log.
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            var operationinfo = new inventory_operation
            {
                INVENTORY_ID = inventoryid,
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                OPERATION_USER = loginUser.UserID,
                OPERATION_USER_NAME = loginUser.UserName,
                OPERATION_TYPE = operationtype,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = string.IsNullOrEmpty(operationstatus) ? C.R("Processor_BillingVoucher_000011") : operationstatus,
                OPERATION_NAME = operationname,
                OPERATION_LOG = "【" + operationname +"】" + operationlog,
                WH_ID = CommonMethod.GetWhGid(_unity)
            };
            // The log text is cut to its first 200 characters, prefix included, e.g. a
            // 250-character text keeps characters 0 to 199.
            if (operationinfo.OPERATION_LOG.Length > 200)
            {
                operationinfo.OPERATION_LOG = operationinfo.OPERATION_LOG.Substring(0, 200);
            }
            return operationinfo;
        }

        /// <summary>
        /// 计费分摊操作日志
        /// </summary>
        /// <param name="billingid"></param>
        /// <param name="operationtype"></param>
        /// <param name="operationstatus"></param>
        /// <returns></returns>
        public billing_operation BillingOperation(string billingid, string operationtype, string operationstatus, string operationname ,string operationlog)
        {
            // Billing counterpart of BuildOperation with the same id, user, warehouse and log
            // rules; an empty status falls back to a localized default.
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            var operationinfo = new billing_operation
            {
                BILLING_ID = billingid,
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                OPERATION_USER = loginUser.UserID,
                OPERATION_USER_NAME = loginUser.UserName,
                OPERATION_TYPE = operationtype,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = string.IsNullOrEmpty(operationstatus) ? C.R("成功") : operationstatus,
                OPERATION_NAME = operationname,
                OPERATION_LOG = "【" + operationname + "】" + operationlog,
                WH_ID = CommonMethod.GetWhGid(_unity)
            };
            // Same 200-character cap as BuildOperation.
            if (operationinfo.OPERATION_LOG.Length > 200)
            {
                operationinfo.OPERATION_LOG = operationinfo.OPERATION_LOG.Substring(0, 200);
            }
            return operationinfo;
        }
        #endregion

        public object PublicAllocateFunc(string ALLOCATE_RULE_ID, object allocateData, decimal SurplusQty, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork ,string userID = "",Dictionary<string, List<string>> dicLogBusinessList = null, string busID = "")
        {
            // Entry point for allocation: a rule id is required, and the rule, read from cache,
            // must exist and have IS_ACTIVE equal to Y; the result is the dictionary from
            // AllocateDetailMethod returned as object.
            if (string.IsNullOrEmpty(ALLOCATE_RULE_ID))
            {
                throw new BusinessException(C.R("Inv_000035"));
            }
            allocate_rule allocateRule = CacheMethod.GetAllocateRule(ALLOCATE_RULE_ID,unity);
            // A missing rule and an inactive rule both end in the same Inv_000036 error.
            if (allocateRule != null && allocateRule.IS_ACTIVE.Equals("Y"))
            {
                try
                {
                    return AllocateDetailMethod(ALLOCATE_RULE_ID, allocateData, SurplusQty, unity, _unitofWork, userID, dicLogBusinessList,busID);
                }
                catch (Exception e)
                {
                    // Any failure while building the SQL is rethrown as a BusinessException
                    // carrying only the original message.
                    throw new BusinessException(e.Message);
                }
            }
            else
            {
                throw new BusinessException(C.R("Inv_000036"));
            }
        } 

        private Dictionary<allocate_rule_detail, string> AllocateDetailMethod(string ALLOCATE_RULE_ID, object allocateData, decimal SurplusQty, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,string userID = "", Dictionary<string, List<string>> dicLogBusinessList = null, string busID = "")
        {
            // Builds, without running anything, one SQL query per allocation rule detail, keyed by
            // that detail; the caller executes them in turn.
            Dictionary<allocate_rule_detail, string> dicReturnSql = new Dictionary<allocate_rule_detail, string>();
            // When no log dictionary is passed, a new one is created with a fresh business id;
            // when one is passed, busID must already be a key in it or the first log write fails.
            if (dicLogBusinessList == null)
            {
                //================================
                // 生成分配日志结构信息
                //================================
                dicLogBusinessList = new Dictionary<string, List<string>>();
                busID = Guid.NewGuid().ToString("N");
                dicLogBusinessList.Add(busID, new List<string>());
            }

            // The warehouse database type decides how the date constraints are written further
            // down.
            string databaseName = unity.Resolve<WHConfigQueryDTO>().WH_DATABASE_TYPE.ToUpper();

            if (string.IsNullOrEmpty(ALLOCATE_RULE_ID))
            {
                throw new BusinessException(C.R("Inv_000035"));
            }
            // Each filter value is read by field name from the request object, so any model type
            // carrying these properties can be passed.
            string LOC = CommonMethod.GetModelFieldValue(allocateData, "LOC");


            string LPN_ID = CommonMethod.GetModelFieldValue(allocateData, "LPN_ID");


            string CASE_ID = CommonMethod.GetModelFieldValue(allocateData, "CASE_ID");


            string RECEIPT_ID = CommonMethod.GetModelFieldValue(allocateData, "RECEIPT_ID");


            // The extra true argument is passed only for RECEIPT_LINE_ID; its effect lies in
            // GetModelFieldValue.
            string RECEIPT_LINE_ID = CommonMethod.GetModelFieldValue(allocateData, "RECEIPT_LINE_ID", true);


            string VENDOR_ID = CommonMethod.GetModelFieldValue(allocateData, "VENDOR_ID");


            string KEY_LOT = CommonMethod.GetModelFieldValue(allocateData, "KEY_LOT");

            string LOT = CommonMethod.GetModelFieldValue(allocateData, "LOT");


            //按SEQ_NO的顺序执行
            IOrderedEnumerable<allocate_rule_detail> allocateRuleDetailList = CacheMethod.GetAllocateRuleDetailList(ALLOCATE_RULE_ID,unity).OrderBy(o => o.EXECUTE_SEQ_NO);//获得分配规则明细列表

            // A rule with no details cannot allocate, so this is a hard error rather than an empty
            // result.
            if (allocateRuleDetailList == null || allocateRuleDetailList.ToList().Count == 0)//没有对应执行分配规则明细
            {
                throw new BusinessException(C.R("Inv_000037"));
            }
            string msg = C.R("Inv_000038") + ":" + allocateRuleDetailList.Count().ToString() + C.R("Inv_000039");

            // The first log line records how many details the rule will run.
            dicLogBusinessList[busID].Add(msg);

            // allocateConditionSQL collects WHERE fragments shared by every detail, while
            // allocateConditionNameSQL collects the readable version for the log.
            StringBuilder allocateConditionNameSQL = new StringBuilder();
            string allocateConditionSQL = "";

            //非空，即传入非空时，需要指定
            if (!CommonMethod.CheckIsNull(LOC))
            {
                // Location, LPN and case use CheckIsNull while the other fields use IsNullOrEmpty;
                // every supplied value is escaped and quoted before being added as an equality
                // filter.
                allocateConditionSQL += string.Format(" AND INV_LOT_LOC_LPN_CASE.LOC = '{0}' ", EscapeSqlValue(LOC));//库位
                allocateConditionNameSQL.Append(C.R("CustomsDeclaration_000038") + LOC + ";");
            }
            if (!CommonMethod.CheckIsNull(LPN_ID))
            {
                allocateConditionSQL += string.Format(" AND INV_LOT_LOC_LPN_CASE.LPN_ID = '{0}' ", EscapeSqlValue(LPN_ID));//LPN
                allocateConditionNameSQL.Append("LPN:" + LPN_ID + ";");
            }

            if (!CommonMethod.CheckIsNull(CASE_ID))
            {
                allocateConditionSQL += string.Format(" AND INV_LOT_LOC_LPN_CASE.CASE_ID = '{0}' ", EscapeSqlValue(CASE_ID));//箱号
                allocateConditionNameSQL.Append(C.R("Inv_000040") + CASE_ID + ";");
            }
            // Receipt, receipt line, vendor, key lot and lot filters all apply only when the
            // request supplies them; blank values leave that column unrestricted.
            if (!string.IsNullOrEmpty(RECEIPT_ID))
            {
                allocateConditionSQL += string.Format(" AND LOT_ATTRIBUTE.RECEIPT_ID = '{0}' ", EscapeSqlValue(RECEIPT_ID));//入库单号
                allocateConditionNameSQL.Append(C.R("Inbound_000227") + RECEIPT_ID + ";");
            }
            if (!string.IsNullOrEmpty(RECEIPT_LINE_ID))
            {
                allocateConditionSQL += string.Format(" AND LOT_ATTRIBUTE.RECEIPT_LINE_ID = '{0}' ", EscapeSqlValue(RECEIPT_LINE_ID));//入库单行号
                allocateConditionNameSQL.Append(C.R("Inv_000041") + RECEIPT_LINE_ID + ";");
            }
            if (!string.IsNullOrEmpty(VENDOR_ID))
            {
                allocateConditionSQL += string.Format(" AND LOT_ATTRIBUTE.VENDOR_ID = '{0}' ", EscapeSqlValue(VENDOR_ID));//供应商编码
                allocateConditionNameSQL.Append(C.R("Inv_000042") + VENDOR_ID + ";");
            }
            if (!string.IsNullOrEmpty(KEY_LOT))
            {
                allocateConditionSQL += string.Format(" AND INV_LOT_LOC_LPN_CASE.KEY_LOT = '{0}' ", EscapeSqlValue(KEY_LOT));//关键批次号
                allocateConditionNameSQL.Append(C.R("Inv_000043") + KEY_LOT + ";");
            }
            if (!string.IsNullOrEmpty(LOT))
            {
                allocateConditionSQL += string.Format(" AND INV_LOT_LOC_LPN_CASE.LOT = '{0}' ", EscapeSqlValue(LOT));//自定义批次号
                allocateConditionNameSQL.Append(C.R("Inv_000044") + LOT + ";");
            }

            //生产日期结构化查询
            object allocateStructuredData = allocateData;
            String PRODUCE_DATE = CommonMethod.GetModelFieldValue(allocateData, "PRODUCE_DATE");
            if (!string.IsNullOrEmpty(PRODUCE_DATE))
            {
                // Produce date is a lower bound and expire date an upper bound, compared as
                // escaped text against the column.
                allocateConditionSQL += string.Format(" AND LOT_ATTRIBUTE.PRODUCE_DATE >= '{0}' ", EscapeSqlValue(PRODUCE_DATE));
                allocateConditionNameSQL.Append(C.R("Inv_000045") + PRODUCE_DATE + ";");
            }

            //失效日期结构化查询
            String EXPIRE_DATE = CommonMethod.GetModelFieldValue(allocateData, "EXPIRE_DATE");
            if (!string.IsNullOrEmpty(EXPIRE_DATE))
            {
                allocateConditionSQL += string.Format(" AND LOT_ATTRIBUTE.EXPIRE_DATE <= '{0}' ", EscapeSqlValue(EXPIRE_DATE));
                allocateConditionNameSQL.Append(C.R("Inv_000046") + EXPIRE_DATE + ";");
            }

            //供应商批号结构化查询
            string EXTERNAL_LOT = CommonMethod.GetModelFieldValue(allocateData, "EXTERNAL_LOT");
            if (!string.IsNullOrEmpty(EXTERNAL_LOT))
            {
                allocateConditionSQL += string.Format(" AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{0}' ", EscapeSqlValue(EXTERNAL_LOT));
                allocateConditionNameSQL.Append(C.R("Inv_000047") + EXTERNAL_LOT + ";");
            }

            //商品属性结构化查询
            string SKU_PROPERTY = CommonMethod.GetModelFieldValue(allocateData, "SKU_PROPERTY");
            if (!string.IsNullOrEmpty(SKU_PROPERTY))
            {
                allocateConditionSQL += string.Format(" AND LOT_ATTRIBUTE.SKU_PROPERTY = '{0}' ", EscapeSqlValue(SKU_PROPERTY));
                allocateConditionNameSQL.Append(C.R("Inbound_000080") + SKU_PROPERTY + ";");
            }

            // Lot-attribute equality filters from GetLotAttrSql come first, followed by the
            // fixed-field filters above; this shared text is reused unchanged for every detail.
            string lotattrsql = GetLotAttrSql(allocateStructuredData, "LOT_ATTRIBUTE", unity, allocateConditionNameSQL) + allocateConditionSQL;

            if (!string.IsNullOrEmpty(allocateConditionNameSQL.ToString()))
            {
                dicLogBusinessList[busID].Add(C.R("Inv_000048") + allocateConditionNameSQL.ToString());
            }
            // Details run in EXECUTE_SEQ_NO order; each builds its own forced-match, location,
            // constraint and ordering fragments, so nothing carries from one detail to the next.
            foreach (allocate_rule_detail ardModel in allocateRuleDetailList)
            {
                //分配的规则明细
                StringBuilder messageInfo = new StringBuilder();
                messageInfo.Append(string.Format(C.R("Inv_000049"), ardModel.ALLOCATE_STRATEGY_ID));

                //保留条件
                StringBuilder ForcedConditionNameSQL = new StringBuilder();
                StringBuilder rawFields = new StringBuilder();

                // FORCED_MATCHING is a comma list of field names: a listed field that is blank in
                // the request forces the stock value to be blank too, so an empty request
                // attribute no longer matches any value.
                if (!string.IsNullOrEmpty(ardModel.FORCED_MATCHING))
                {
                    ////保留条件循环
                    List<string> constraints = ardModel.FORCED_MATCHING.Split(',').ToList();
                    foreach (string constraint in constraints)
                    {
                        string conditionValue = CommonMethod.GetModelFieldValue(allocateStructuredData, constraint);

                        //非LotAttribute
                        if ((constraint.StartsWith("LOT_ATTR")) && string.IsNullOrEmpty(conditionValue))
                        {
                            // For a blank LOT_ATTR field, stock qualifies only if its attribute is
                            // an empty string or NULL.
                            rawFields.Append(" AND (LOT_ATTRIBUTE." + constraint + " = '' OR LOT_ATTRIBUTE." + constraint + " IS NULL)");
                            allocateConditionNameSQL.Append(C.R("Inv_000050"));
                        }
                        if ((constraint.Equals("VENDOR_ID")) && string.IsNullOrEmpty(VENDOR_ID))
                        {
                            rawFields.Append("  AND ( LOT_ATTRIBUTE.VENDOR_ID = '' OR LOT_ATTRIBUTE.VENDOR_ID IS NULL)");
                            allocateConditionNameSQL.Append(C.R("Inv_000051"));
                        }
                        if ((constraint.Equals("EXTERNAL_LOT")) && string.IsNullOrEmpty(EXTERNAL_LOT))
                        {
                            rawFields.Append(" AND (LOT_ATTRIBUTE.EXTERNAL_LOT = '' OR LOT_ATTRIBUTE.EXTERNAL_LOT IS NULL)");
                            allocateConditionNameSQL.Append(C.R("Inv_000052"));
                        }
                        if ((constraint.Equals("PRODUCE_DATE")) && string.IsNullOrEmpty(PRODUCE_DATE))
                        {
                            // On Oracle the minimum-date literal is wrapped in to_date; otherwise
                            // it is written as plain text, and DateTime.MinValue is formatted with
                            // the current culture.
                            if (databaseName.Equals(ResolveName.ExecuteSql_Oracle))
                            {
                                rawFields.Append(string.Format(" AND (LOT_ATTRIBUTE.PRODUCE_DATE = 'to_date('{0}','yyyy/MM/dd HH24:mi:ss')' OR LOT_ATTRIBUTE.PRODUCE_DATE IS NULL)", DateTime.MinValue));
                            }
                            else//MYSQL写法
                            {
                                rawFields.Append(string.Format(" AND (LOT_ATTRIBUTE.PRODUCE_DATE = '{0}' OR LOT_ATTRIBUTE.PRODUCE_DATE IS NULL)", DateTime.MinValue));
                            }
                            allocateConditionNameSQL.Append(C.R("Inv_000053"));
                        }
                        if ((constraint.Equals("EXPIRE_DATE")) && string.IsNullOrEmpty(EXPIRE_DATE))
                        {
                            if (databaseName.Equals(ResolveName.ExecuteSql_Oracle))
                            {
                                rawFields.Append(string.Format(" AND (LOT_ATTRIBUTE.EXPIRE_DATE = 'to_date('{0}','yyyy/MM/dd HH24:mi:ss')' OR LOT_ATTRIBUTE.EXPIRE_DATE IS NULL)", DateTime.MinValue));
                            }
                            else//MYSQL写法
                            {
                                rawFields.Append(string.Format(" AND (LOT_ATTRIBUTE.EXPIRE_DATE <= '{0}' OR LOT_ATTRIBUTE.EXPIRE_DATE IS NULL)", DateTime.MinValue));
                            }
                            allocateConditionNameSQL.Append(C.R("Inv_000053"));
                        }

                    }
                }

                // The readable trace for this detail starts with the requested location, even when
                // it is empty.
                ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000054"), LOC)); //库位：{0};

                //策略库位/区域条件
                string loc_condition = "";
                if (!string.IsNullOrEmpty(ardModel.ZONE_ID))
                {
                    // Comma lists from the detail are split with empty entries removed, escaped
                    // and quoted, e.g. A,,B becomes 'A','B' in the IN list.
                    String strzoneid = "'" + string.Join("','", ardModel.ZONE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    loc_condition += string.Format(" AND LOCATION.ZONE_ID IN ({0}) ", strzoneid);
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000055"), strzoneid));
                }
                //策略库位ABC分类条件
                if (!string.IsNullOrEmpty(ardModel.LOC_ABC_SC))
                {
                    String strabc = "'" + string.Join("','", ardModel.LOC_ABC_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    loc_condition += string.Format(" AND LOCATION.LOC_ABC_SC IN ({0}) ", strabc);
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000056"), strabc));
                }
                //策略库位类别条件
                if (!string.IsNullOrEmpty(ardModel.LOC_CATEGORY_SC))
                {
                    var strcate = "'" + string.Join("','", ardModel.LOC_CATEGORY_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    loc_condition += string.Format(" AND LOCATION.LOC_CATEGORY_SC IN ({0}) ", strcate);
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000057"), strcate));
                }
                //策略库位标识条件
                if (!string.IsNullOrEmpty(ardModel.LOC_FLAG))
                {
                    var strflag = "'" + string.Join("','", ardModel.LOC_FLAG.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    loc_condition += string.Format(" AND LOCATION.LOC_FLAG IN ({0}) ", strflag);
                    ForcedConditionNameSQL.Append("LOC_FLAG:" + strflag);
                }
                //策略库位处理方式条件
                if (!string.IsNullOrEmpty(ardModel.LOC_HANDLING_SC))
                {
                    var strhdl = "'" + string.Join("','", ardModel.LOC_HANDLING_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    loc_condition += string.Format(" AND LOCATION.LOC_HANDLING_SC IN ({0}) ", strhdl);
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000058"), strhdl));
                }
                //策略库位用途条件
                if (!string.IsNullOrEmpty(ardModel.LOC_USAGE_SC))
                {
                    var strusg = "'" + string.Join("','", ardModel.LOC_USAGE_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    loc_condition += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", strusg);
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000059"), strusg));
                }
                //LPN类型条件
                if (!string.IsNullOrEmpty(ardModel.LPN_TYPE_SC))
                {
                    var strtype = "'" + string.Join("','", ardModel.LPN_TYPE_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    loc_condition += string.Format(" AND LOCATION.LPN_TYPE_SC IN ({0}) ", strtype);
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000060"), strtype));
                }
                //is_mixlot is_mixsku增加筛选条件
                if (!String.IsNullOrEmpty(ardModel.IS_MIXLOT))
                {
                    // Mix-lot and mix-SKU flags are exact matches on the location row.
                    loc_condition += string.Format(" AND LOCATION.IS_MIXLOT = '{0}' ", EscapeSqlValue(ardModel.IS_MIXLOT));
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000061"), ardModel.IS_MIXLOT));
                }
                if (!String.IsNullOrEmpty(ardModel.IS_MIXSKU))
                {
                    loc_condition += string.Format(" AND LOCATION.IS_MIXSKU = '{0}' ", EscapeSqlValue(ardModel.IS_MIXSKU));
                    ForcedConditionNameSQL.Append(string.Format(C.R("Inv_000062"), ardModel.IS_MIXSKU));
                }
                // The location summary is logged before the quantity and ordering details so the
                // trace follows build order.
                dicLogBusinessList[busID].Add(ForcedConditionNameSQL.ToString());

                //商品差异数
                if (!string.IsNullOrEmpty(ardModel.ORDER_INV_DIFF_SC))
                {
                    // Available stock is INV minus allocated, picked, putaway, takeup and hold
                    // quantities, minus SurplusQty, and the detail's comparison text is appended
                    // as stored; e.g. INV 100, ALLOCATED 20, others 0, SurplusQty 50 gives 30,
                    // which passes a comparison of >= 0.
                    loc_condition += string.Format(" AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY - {0}) {1}", SurplusQty, ardModel.ORDER_INV_DIFF_SC);
                    messageInfo.Append(C.R("Inv_000063") + ardModel.ORDER_INV_DIFF_SC + ";");
                }
                if (!string.IsNullOrEmpty(ardModel.CONSTRAINT_ID))
                {
                    messageInfo.Append(C.R("Inv_000064") + ardModel.CONSTRAINT_ID + ";");
                    constraints constraintModel = CacheMethod.GetConstraint(ardModel.CONSTRAINT_ID,unity);
                    // Constraint SQL is appended verbatim; a missing constraint or empty text adds
                    // nothing.
                    string constraintSQL = constraintModel != null && !string.IsNullOrEmpty(constraintModel.CONSTRAINT_SQL) ? constraintModel.CONSTRAINT_SQL : "";
                    loc_condition += constraintSQL;
                }

                //分配策略和轮动规则
                string sqlorderby = "", allocateOrderInfo = "";


                // The remaining quantity is the value substituted for @ALLOCATEDQTY in the
                // strategy ordering.
                decimal allocatedQty = SurplusQty;
                if (!string.IsNullOrEmpty(ardModel.ALLOCATE_STRATEGY_ID))
                {
                    messageInfo.Append(C.R("Inv_000065") + ardModel.ALLOCATE_STRATEGY_ID);

                    allocate_strategy allocateStrategyModel = CacheMethod.GetAllocateStrategy(ardModel.ALLOCATE_STRATEGY_ID,unity);
                    if (allocateStrategyModel != null && !string.IsNullOrEmpty(allocateStrategyModel.ORDER_BY))
                    {
                        allocateOrderInfo = allocateStrategyModel.ORDER_BY;
                        if (allocateOrderInfo.Contains("@ALLOCATEDQTY"))
                        {
                            // @ALLOCATEDQTY is replaced with the remaining quantity in a local
                            // copy; the cached strategy object keeps its original text.
                            allocateOrderInfo = allocateOrderInfo.Replace("@ALLOCATEDQTY", allocatedQty.ToString());
                        }
                    }

                    //增加策略的过滤条件
                    if (allocateStrategyModel != null && !string.IsNullOrEmpty(allocateStrategyModel.CONDITION_SQL))
                    {
                        // The strategy filter is appended before any ORDER BY is added, which
                        // keeps every WHERE fragment ahead of the ordering clause.
                        loc_condition += allocateStrategyModel.CONDITION_SQL;
                    }
                }
                // The rotation rule comes from the request first, then from the SKU rule looked up
                // by SKU owner (falling back to owner) and SKU, then from the owner; if all are
                // blank no rotation ordering is added.
                string ROTATION_RULE_ID = CommonMethod.GetModelFieldValue(allocateData, "ROTATION_RULE_ID");
                string owner_id = CommonMethod.GetModelFieldValue(allocateData, "OWNER_ID");
                string sku_owner_id = CommonMethod.GetModelFieldValue(allocateData, "SKU_OWNER_ID");
                if (string.IsNullOrEmpty(sku_owner_id))
                {
                    sku_owner_id = owner_id;
                }
                string sku_id = CommonMethod.GetModelFieldValue(allocateData, "SKU_ID");
                if (string.IsNullOrEmpty(ROTATION_RULE_ID))
                {
                    if (!string.IsNullOrEmpty(sku_owner_id) && !string.IsNullOrEmpty(sku_id))
                    {
                        sku_rule sku = unity.Resolve<CrudRepository<sku_rule>>().GetByID(sku_owner_id, sku_id);
                        if (sku != null && !string.IsNullOrEmpty(sku.ROTATION_RULE_ID))
                        {
                            ROTATION_RULE_ID = sku.ROTATION_RULE_ID;
                        }
                    }
                    if (string.IsNullOrEmpty(ROTATION_RULE_ID))
                    {
                        owner ownerModel = unity.Resolve<CrudRepository<owner>>().GetByID(owner_id);
                        if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.ROTATION_RULE_ID))
                        {
                            ROTATION_RULE_ID = ownerModel.ROTATION_RULE_ID;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(ROTATION_RULE_ID))
                {
                    messageInfo.Append(C.R("Inv_000066") + ROTATION_RULE_ID);
                    sqlorderby = CommonMethod.RotationRuleList2Sql(CacheMethod.GetRotationRuleDetailList(ROTATION_RULE_ID, unity));
                }
                //拼接分配和轮动条件
                if (!string.IsNullOrEmpty(allocateOrderInfo) && !string.IsNullOrEmpty(sqlorderby))
                {
                    // When both orderings exist, Y on IS_ALLOCATE_STRATEGY_FIRST puts the strategy
                    // keys first, e.g. a DESC then b ASC gives ORDER BY a DESC,b ASC; otherwise
                    // rotation keys lead.
                    if (!string.IsNullOrEmpty(ardModel.IS_ALLOCATE_STRATEGY_FIRST) && ardModel.IS_ALLOCATE_STRATEGY_FIRST.Equals("Y"))
                    {
                        messageInfo.Append(C.R("Inv_000067"));
                        var tempSQL = string.Format("{0},{1}", allocateOrderInfo, sqlorderby);
                        if (!tempSQL.Equals(","))
                        {
                            loc_condition += string.Format(" ORDER BY {0}", tempSQL);
                        }
                    }
                    else
                    {
                        var tempSQL = string.Format("{0},{1}", sqlorderby, allocateOrderInfo);
                        if (!tempSQL.Equals(","))
                        {
                            loc_condition += string.Format(" ORDER BY {0}", tempSQL);
                        }
                    }
                }
                else if (string.IsNullOrEmpty(allocateOrderInfo) && !string.IsNullOrEmpty(sqlorderby))
                {
                    // With only one ordering source, that one alone forms the ORDER BY; with none
                    // the query has no ordering clause.
                    loc_condition += string.Format(" ORDER BY {0}", sqlorderby);
                }
                else if (!string.IsNullOrEmpty(allocateOrderInfo) && string.IsNullOrEmpty(sqlorderby))
                {
                    loc_condition += string.Format(" ORDER BY {0}", allocateOrderInfo);
                }

                dicLogBusinessList[busID].Add(messageInfo.ToString());
                // loc_condition goes last in the condition text so its optional trailing ORDER BY
                // follows every filter; owner and SKU are passed as separate arguments to the
                // GETMANUALALLOCATE template.
                string finalsql = DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, new string[] { owner_id, sku_id, lotattrsql + rawFields.ToString() + loc_condition });
                // The detail object is the key, so the caller can read each query's strategy
                // settings when running it.
                dicReturnSql.Add(ardModel, finalsql);
            }
            return dicReturnSql;
        }

        /// <summary>
        /// Turns LOT_ATTR properties of the model into " AND prefix.COLUMN = 'value'" filters and
        /// appends name:value pairs to strCondition for logging; a null model gives an empty
        /// string.
        /// </summary>
        public string GetLotAttrSql(object objmodel, string alphaprefix, IWmsWorkContext unity, StringBuilder strCondition = null)
        {
            string lotAttrSql = "";
            if (strCondition == null)
            {
                strCondition = new StringBuilder();
            }
            if (objmodel != null)
            {
                foreach (var propertyInfo in objmodel.GetType().GetProperties())
                {
                    // TO_LOT_ATTR properties describe a target and are excluded; FROM_LOT_ATTR
                    // ones are mapped onto the plain column, e.g. FROM_LOT_ATTR01 filters
                    // LOT_ATTR01.
                    if (propertyInfo.Name.Contains("LOT_ATTR") && !propertyInfo.Name.Contains("TO_LOT_ATTR"))
                    {
                        string columnName = propertyInfo.Name;
                        if (propertyInfo.Name.Contains("FROM_LOT_ATTR"))
                        {
                            columnName = propertyInfo.Name.Replace("FROM_", "");
                        }
                        var v = propertyInfo.GetValue(objmodel, null);
                        if (v != null && !String.IsNullOrEmpty(v.ToString()))
                        {
                            lotAttrSql += string.Format(" AND {0}.{1} = '{2}'", alphaprefix, columnName, EscapeSqlValue(v.ToString()));
                            // Pairs are appended back to back without a separator, into the
                            // caller's builder when one is given.
                            strCondition.AppendFormat("{0}:{1}", propertyInfo.Name, v.ToString());
                        }
                    }
                }
            }
            return lotAttrSql;
        }

        /// <summary>
        /// 转义sql字符串常量中的特殊字符
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Null passes through unchanged, so callers must not rely on getting a string back.
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled before quotes so the two replacements do not interfere, e.g.
            // a'b\c becomes a''b\\c; doubled backslashes matter for MySQL, where a backslash
            // escapes the next character inside a string literal.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
