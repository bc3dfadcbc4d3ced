/*
 * Part of a partial outbound helper class that holds a work context plus per-instance settings
 * (write flag, rotation rule id, lot template id, allowed pick locations). It maps DataTable rows
 * onto typed lists by reflection and writes shipping-order operation log records. It also resolves
 * a pick-to location from a location's zone and computes an order status that is raised to a
 * loading state when the process list shows a loading step after picking. The short logging
 * overloads resolve a unit of work, delegate to the full overload, then commit, and only log
 * exceptions at debug level. Other callers must pass their own unit of work, operation list or
 * wrap to the full overloads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.In;
using SCM.WMS7.DTO.Out;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Vo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Transactions;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// Set once by the constructor; Resolve and AutoFillModelData both go through this context.
        /// </summary>
        Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// Starts as true and changes only through SetIsWriteOperation.
        /// </summary>
        private bool _isWriteOperation = true;
        /// <summary>
        /// 允许拣货的库位
        /// </summary>
        public List<string> FilterLocIds { get; set; }
        public OutboundCommonMethod(Quantum.Framework.IWmsWorkContext unity)
        {
            this._unity = unity;
        }
        /// <summary>Resolves a service from the work context this instance was made with.</summary>
        public T Resolve<T>()
        {
            return _unity.Resolve<T>();
        }
        public void SetIsWriteOperation(bool isWriteOperation)
        {
            this._isWriteOperation = isWriteOperation;
        }
        /// <summary>
        /// Stored by SetAssignRotationRule for use elsewhere in the class; nothing here reads it.
        /// </summary>
        private string rotationRuleId;
        public void SetAssignRotationRule(string rotationRuleId)
        {
            this.rotationRuleId = rotationRuleId;
        }
        /// <summary>
        /// Stored by SetLotTemplateId; nothing in this part reads it.
        /// </summary>
        private string lotTemplateId;
        public void SetLotTemplateId(string lotTemplateId)
        {
            this.lotTemplateId = lotTemplateId;
        }
        /// <summary>
        /// 分配规则及货主信息
        /// </summary>
        private Common.Cache.CacheRuleInfo _cacheRuleInfo;
        private CacheOwnerInfo _cacheOwnerInfo;
        private ShippingOrderRelatedData _relatedData;
        private IDataFilter<allocate_rule_detail> ruleFilterProcess;

        /// <summary>
        /// Warehouse fields are filled from the work context first, then the base class fills the
        /// ownership fields on the same object.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            //从登录用户信息里面 设置 仓库信息
            CommonMethod.AutoFillModelData<T>(oraModel, this._unity, false, true, null);

            //从登录用户信息里面 设置 归属信息
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// Fills a property only when a column has exactly the property's name (case-sensitive) and
        /// the type GetColumnType recorded for that column equals the property's own type. A null
        /// table or one with no rows gives an empty list, not null.
        /// </summary>
        public List<T> DataTableToList<T>(DataTable Dt) where T : new()
        {
            if (Dt == null || Dt.Rows.Count == 0)
            {
                return new List<T>();
            }
            PropertyInfo[] click = typeof(T).GetProperties();
            // Each column whose lower-cased name contains a lower-cased property name is recorded,
            // keyed by column name. The type stored is that of the first such property in
            // GetProperties order; for example "PICK_QTY" is recorded under property "QTY" if QTY
            // comes first.
            Hashtable hh = GetColumnType<T>(Dt.Columns);
            // One entry per property, in property order; properties with no exact column match get
            // null here.
            IList<string> coms = GetColumnNames<T>(hh);
            List<T> result = new List<T>();
            T entity = default(T);
            foreach (DataRow row in Dt.Rows)
            {
                entity = new T();
                foreach (PropertyInfo pro in click)
                {
                    // Finds this property's matching column, or null, so unmatched properties are
                    // left at their constructor values.
                    string value = coms.Where(w => w == pro.Name).FirstOrDefault();
                    if (value != null)
                    {
                        // Any non-null cell is converted by the branches below. A DBNull cell goes
                        // to GetValue with an empty string, which gives 0, "", false or a default
                        // DateTime for plain types. Nullable types get null because their type
                        // name matches no case there.
                        if (!row[value].Equals(System.DBNull.Value) && row[value] != null)
                        {
                            // Dates are parsed from the cell's string form, so the text must parse
                            // under the current culture.
                            if (pro.PropertyType == typeof(DateTime) || pro.PropertyType == typeof(DateTime?))
                            {
                                pro.SetValue(entity, Convert.ToDateTime(row[value].ToString()));
                            }
                            else if (pro.PropertyType == typeof(decimal) || pro.PropertyType == typeof(decimal?))
                            {
                                // Decimal and int values are also round-tripped through ToString
                                // and parsed; for example a cell holding 12.50 becomes 12.50m.
                                pro.SetValue(entity, decimal.Parse(row[value].ToString()));
                            }
                            else if (pro.PropertyType == typeof(int) || pro.PropertyType == typeof(int?))
                            {
                                pro.SetValue(entity, int.Parse(row[value].ToString()));
                            }
                            else if (pro.PropertyType.IsAssignableFrom(typeof(string)))
                            {
                                pro.SetValue(entity, row[value].ToString());
                            }
                            else
                            {
                                // Other types convert from the raw cell value to the non-nullable
                                // underlying type; SetValue accepts that value for a nullable
                                // property.
                                pro.SetValue(entity, Convert.ChangeType(row[value], Nullable.GetUnderlyingType(pro.PropertyType) ?? pro.PropertyType));
                            }

                        }
                        else
                        {
                            pro.SetValue(entity, GetValue(pro.PropertyType, ""));
                        }
                    }
                }
                result.Add(entity);
            }
            return result;
        }

        /// <summary>
        /// Returns null when there are no columns; otherwise maps column name to a type-name
        /// string. Keys are added only once, so later properties cannot change a column's recorded
        /// type.
        /// </summary>
        private Hashtable GetColumnType<T>(DataColumnCollection dcc)
        {
            if (dcc == null || dcc.Count == 0)
            {
                return null;
            }
            IList<string> coms = GetColumnNames(dcc);
            PropertyInfo[] click = typeof(T).GetProperties();
            Hashtable hh = new Hashtable();
            foreach (var pro in click)
            {
                foreach (string str in coms)
                {
                    if (str.ToLower().Contains(pro.Name.ToLower()))
                    {
                        if (!hh.Contains(str))
                        {
                            hh.Add(str, pro.PropertyType.ToString());
                        }

                    }

                }
            }

            return hh;
        }
        private IList<string> GetColumnNames(DataColumnCollection dcc)
        {
            IList<string> columns = new List<string>();
            foreach (DataColumn dc in dcc)
            {
                columns.Add(dc.ColumnName);
            }
            return columns;

        }
        /// <summary>
        /// Calls GetKey once per property, so the resulting list always has as many entries as T
        /// has public properties.
        /// </summary>
        private IList<string> GetColumnNames<T>(Hashtable hh)
        {
            PropertyInfo[] click = typeof(T).GetProperties();
            IList<string> columNames = new List<string>();
            foreach (var pro in click)
            {
                columNames.Add(GetKey(pro.Name, pro.PropertyType.ToString(), hh));
            }
            return columNames;
        }
        /// <summary>
        /// Matches on both the exact name and the type-name string; with no match it returns null
        /// rather than throwing.
        /// </summary>
        private string GetKey(string name, string val, Hashtable tb)
        {
            foreach (DictionaryEntry myEntry in tb)
            {
                if (myEntry.Value.ToString() == val && name == myEntry.Key.ToString())
                    return myEntry.Key.ToString();
            }
            return null;
        }
        /// <summary>
        /// Switches on the full type name, so only the exact listed framework types are handled;
        /// any other type, including nullable forms, returns null.
        /// </summary>
        private object GetValue(Type type, string value)
        {
            object result = null;
            string typeValue = type.ToString();
            switch (typeValue)
            {
                case "System.Int32":
                    if (string.IsNullOrEmpty(value))
                    {
                        result = 0;
                    }
                    else
                    {
                        result = Convert.ToInt32(value);
                    }

                    break;
                case "System.Int64":
                    if (string.IsNullOrEmpty(value))
                    {
                        result = 0;
                    }
                    else
                    {
                        result = Convert.ToInt64(value);
                    }

                    break;
                case "System.String":

                    if (string.IsNullOrEmpty(value))
                    {
                        result = "";

                    }
                    else
                    {
                        result = value.Trim();
                    }
                    break;
                case "System.Decimal":
                    if (string.IsNullOrEmpty(value))
                    {
                        result = (decimal)0;
                    }
                    else
                    {
                        result = Convert.ToDecimal(value);
                    }
                    break;
                case "System.Double":
                    if (string.IsNullOrEmpty(value))
                    {
                        result = (double)0;
                    }
                    else
                    {
                        result = Convert.ToDouble(value);
                    }
                    break;
                case "System.Single":
                    if (string.IsNullOrEmpty(value))
                    {
                        result = (float)0;
                    }
                    else
                    {
                        result = Convert.ToSingle(value);
                    }
                    break;
                // Any non-empty value gives true, including text such as "0" or "false".
                case "System.Boolean":
                    if (string.IsNullOrEmpty(value))
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;
                case "System.DateTime":

                    if (string.IsNullOrEmpty(value))
                    {
                        var date = new DateTime();
                        result = date;
                    }
                    else
                    {
                        string dateValue = "";
                        // Text containing "-" is handed straight to Convert.ToDateTime. Any other
                        // text must be exactly eight digits in year-month-day order, or ParseExact
                        // throws.
                        if (value.Contains("-"))
                        {
                            dateValue = value;
                        }
                        else
                        {
                            var time = DateTime.ParseExact(value, "yyyyMMdd", null);
                            dateValue = time.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        result = Convert.ToDateTime(dateValue);
                    }
                    break;
            }

            return result;
        }
        /// <summary>
        /// 发货通知单操作
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="operationstatus"></param>
        /// <param name="operationname"></param>
        /// <param name="operationlog"></param>
        public void ShippingOrderOperation(string shippingOrderid, string operationstatus, string operationname, string operationlog, Quantum.Framework.IWmsWorkContext unity)
        {
            // A commit or insert failure is caught and only its message is logged, so the caller
            // gets no signal that the record was not saved.
            UnitOfWork<Model.Models.scmwmsContext> unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            try
            {
                // No list or wrap is passed, so the full overload inserts through the repository,
                // and the commit below then saves it.
                ShippingOrderOperation(shippingOrderid, operationstatus, operationname, operationlog, unity, unitofWork);
                unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
        }
        public void ShippingOrderOperationNew(string shippingOrderid, string operationstatus, string operationname, string operationlog, string operationpar, Quantum.Framework.IWmsWorkContext unity)
        {
            // Same pattern as the overload above, for the template-style record that also carries
            // a parameter string.
            UnitOfWork<Model.Models.scmwmsContext> unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            try
            {
                ShippingOrderOperationNew(shippingOrderid, operationstatus, operationname, operationlog, operationpar, unity, unitofWork);
                unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
        }
        /// <summary>
        /// 发货通知单操作
        /// </summary>
        /// <param name="shippingorderid">发货通知单主键</param>
        /// <param name="operationstatus">操作后单据状态</param>
        /// <param name="operationname">操作方法名</param>
        /// <param name="operationlog">操作备注</param>
        public void ShippingOrderOperation(string shippingOrderid, string operationstatus, string operationname, string operationlog, Quantum.Framework.IWmsWorkContext unity,
                                                        UnitOfWork<Model.Models.scmwmsContext> _unitofWork, string whGid = null,
                                                        List<shipping_operation> operations = null,
                                                        string operationType = "SHIPPING_ORDER",
                                                        UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap = null)
        {
            // The user comes from the login context, not from the work context passed in.
            var loginUserInfo = UserContext.GetLoginUser();
            // With no warehouse given, the session warehouse id is used, or an empty string when
            // the session has none.
            if (string.IsNullOrEmpty(whGid))
            {
                CacheManager.GetCache();
                whGid = CommonHelper.GetWarehouseFromSession()?.WH_GID ?? string.Empty;
            }
            // The operation name is prefixed in full-width brackets before the length check, so
            // the prefix counts toward the 500-character limit.
            operationlog = $"【{operationname}】 {operationlog}";
            var operation = new shipping_operation()
            {
                SHIPPING_ORDER_ID = shippingOrderid,
                OPERATION_ID = System.Guid.NewGuid().ToString("N"),
                OPERATION_USER = loginUserInfo.UserID,
                OPERATION_USER_NAME = loginUserInfo.UserName,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = operationstatus.Length > 10 ? operationstatus.Substring(0, 10) : operationstatus,
                OPERATION_NAME = operationname,
                OPERATION_LOG = operationlog.Length > 500 ? operationlog.Substring(0, 490) : operationlog,//500全角490字符，超过部分截取
                WH_ID = whGid,
                OPERATION_TYPE = operationType
            };
            // Destination order: the wrap if given, else the caller's list (left for the caller to
            // save), else a direct repository insert into the current context.
            if (unitOfWorkWrap != null)
            {
                unitOfWorkWrap.Insert(operation);
            }
            else
            {
                if (operations == null)
                {
                    unity.Resolve<CrudRepository<shipping_operation>>().Insert(operation);
                }
                else
                {
                    operations.Add(operation);
                }
            }
        }
        public void ShippingOrderOperationNew(string shippingOrderid, string operationstatus, string operationname, string operationlog, string operationpar, Quantum.Framework.IWmsWorkContext unity,
                                                       UnitOfWork<Model.Models.scmwmsContext> _unitofWork, string whGid = null,
                                                       List<shipping_operation> operations = null,
                                                       string operationType = "SHIPPING_ORDER",
                                                       UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap = null)
        {
            var loginUserInfo = UserContext.GetLoginUser();
            if (string.IsNullOrEmpty(whGid))
            {
                CacheManager.GetCache();
                whGid = CommonHelper.GetWarehouseFromSession()?.WH_GID ?? string.Empty;
            }
            // An empty status falls back to this fixed key rather than being stored empty.
            if (string.IsNullOrEmpty(operationstatus))
            {
                operationstatus = "BaseInfoService_000302";
            }
            if (string.IsNullOrEmpty(operationlog))
            {
                // An empty log becomes the bare "{1}" placeholder.
                operationlog = "{1}";
            }
            // The doubled braces produce a literal "{0}", so "moved {1}" is stored as "【{0}】moved
            // {1}". The log stays a template; the name is kept separately in OPERATION_NAME, and
            // unlike the other overload nothing is truncated.
            operationlog = $"【{{0}}】{operationlog}";
            var operation = new shipping_operation()
            {
                SHIPPING_ORDER_ID = shippingOrderid,
                OPERATION_ID = System.Guid.NewGuid().ToString("N"),
                OPERATION_USER = loginUserInfo.UserID,
                OPERATION_USER_NAME = loginUserInfo.UserName,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = operationstatus,
                OPERATION_NAME = operationname,
                OPERATION_LOG = operationlog,
                OPERATION_PAR = operationpar,
                WH_ID = whGid,
                OPERATION_TYPE = operationType
            };
            // Same choice of destination as the full ShippingOrderOperation.
            if (unitOfWorkWrap != null)
            {
                unitOfWorkWrap.Insert(operation);
            }
            else
            {
                if (operations == null)
                {
                    unity.Resolve<CrudRepository<shipping_operation>>().Insert(operation);
                }
                else
                {
                    operations.Add(operation);
                }
            }
        }
        /// <summary>
        /// 获取拣货位置
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="_unitofWork"></param>
        /// <returns></returns>
        public string GetPickToLoc(string loc, Quantum.Framework.IWmsWorkContext _unity, bool usedCache = false)
        {
            string pickToLoc = string.Empty;
            Model.Models.location location = null;
            if (usedCache)
            {
                // The cached path registers the location id first and then reads the location from
                // the cache object.
                CacheLocationData cacheRepo = _unity.Resolve<CacheLocationData>();
                cacheRepo.Register(loc);
                location = cacheRepo.GetLocation();
            }
            else
            {
                location = _unity.Resolve<CrudRepositoryBase>().GetByID<Model.Models.location>(loc);
            }
            if (location != null && !string.IsNullOrEmpty(location.ZONE_ID))
            {
                Model.Models.zone zone = null;
                if (usedCache)
                {
                    // Resolves the cache and registers the same id again before reading the zone.
                    CacheLocationData cacheRepo = _unity.Resolve<CacheLocationData>();
                    cacheRepo.Register(loc);
                    zone = cacheRepo.GetZone();
                }
                else
                {
                    zone = _unity.Resolve<CrudRepositoryBase>().GetByID<Model.Models.zone>(location.ZONE_ID);
                }
                if (zone != null && !string.IsNullOrWhiteSpace(zone.PICK_TO_LOC))
                {
                    pickToLoc = zone.PICK_TO_LOC;
                }
            }
            if (!string.IsNullOrWhiteSpace(pickToLoc))
            {
                return pickToLoc;
            }

            //库存拣货区，目标LOC为PICKTO
            return "PICKTO";
        }

        /// <summary>
        ///获取发货通知单的状态
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <returns>正常=0 已分配   部分分配 =1  已拣货     部分拣货=2</returns>
        public int GetShippingOrderStatus(string shippingorderid, Quantum.Framework.IWmsWorkContext unity, List<shipping_order_detail> shippingOrderDetailList, int execStep, bool isForward)
        {
            // The base status is always computed with step 0 here, whatever execStep is; execStep
            // only controls the loading check below.
            var status = GetShippingOrderStatusOld(shippingorderid, unity, shippingOrderDetailList, 0);
            // The loading adjustment applies only to a forward shipping step and only when the
            // base status is picked or part-picked.
            if (execStep == OrderOptionStep.Shipping && isForward)
            {
                if (status == OrderStatus.Picked
                    || status == OrderStatus.PartPicked)
                {
                    // Sorted by SEQ_NO descending, so FirstOrDefault returns the highest-sequence
                    // match, not the one directly after picking.
                    var allProcesses = unity.Resolve<CrudRepository<shipping_process_list>>().GetQueryableByQuery(q => q.ORDER_ID == shippingorderid).OrderByDescending(n => n.SEQ_NO).ToList();
                    // Compares the step code with the Picked status constant to find the latest
                    // pick step.
                    var pickProcess = allProcesses.FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == OrderStatus.Picked);
                    if (pickProcess != null)
                    {
                        // Skips steps still New and shipping steps. For example, with pick at 1,
                        // loading (Processing) at 2 and shipping at 3, step 3 is skipped and step
                        // 2 is chosen.
                        var processNext = allProcesses.FirstOrDefault(n => n.SEQ_NO > pickProcess.SEQ_NO
                        && n.PROCESS_STATUS != ProcessStatus.New
                        && n.EXECUTE_OPSTEP_SC != OrderOptionStep.Shipping);
                        if (processNext != null && processNext.EXECUTE_OPSTEP_SC == OrderOptionStep.Loading)
                        {
                            // A loading step still processing gives PartOrderLoading; any other
                            // non-New loading status gives OrderLoading. In the example above the
                            // result is PartOrderLoading.
                            return processNext.PROCESS_STATUS != ProcessStatus.Processing ? OrderStatus.OrderLoading : OrderStatus.PartOrderLoading;
                        }
                    }
                }
            }
            return status;
        }

        /// <summary>
        ///获取发货通知单的状态
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <returns>
        /// 正常=0 已分配   
        /// 部分分配 =1  
        /// 已拣货     
        /// 部分拣货=2
        /// 装车中 = 8
        /// 部分装车中 = 9
        ///  </returns>
        public int GetShippingOrderStatus(string shippingorderid, Quantum.Framework.IWmsWorkContext unity, List<shipping_order_detail> shippingOrderDetailList = null, int ExecStep = 0)
        {
            // Unlike the overload above, ExecStep goes through to the base status. The loading
            // check runs for step 0 or Shipping, with no direction flag.
            var status = GetShippingOrderStatusOld(shippingorderid, unity, shippingOrderDetailList, ExecStep);
            //确定执行步骤的状态
            //ExecStep == 0 不需要去判断     
            if (ExecStep == 0 || ExecStep == OrderOptionStep.Shipping)
            {
                if (status == OrderStatus.Picked
                        || status == OrderStatus.PartPicked)
                {
                    // Queries the process list from the database on each call, sorted by SEQ_NO
                    // descending as in the overload above.
                    var allProcesses = unity.Resolve<CrudRepository<shipping_process_list>>().GetQueryableByQuery(q => q.ORDER_ID == shippingorderid).OrderByDescending(n => n.SEQ_NO).ToList();
                    var pickProcess = allProcesses.FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == OrderStatus.Picked);
                    if (pickProcess != null)
                    {
                        var processNext = allProcesses.FirstOrDefault(n => n.SEQ_NO > pickProcess.SEQ_NO
                        && n.PROCESS_STATUS != ProcessStatus.New
                        && n.EXECUTE_OPSTEP_SC != OrderOptionStep.Shipping);
                        if (processNext != null && processNext.EXECUTE_OPSTEP_SC == OrderOptionStep.Loading)
                        {
                            return processNext.PROCESS_STATUS != ProcessStatus.Processing ? OrderStatus.OrderLoading : OrderStatus.PartOrderLoading;
                        }
                    }
                }
            }
            return status;
        }

        public int GetShippingOrderStatus(Quantum.Framework.IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, int ExecStep = 0)
        {
            // Same rules as the other overloads, but the status and process list come from
            // preloaded related data instead of repository queries.
            var status = GetShippingOrderStatusOld(unity, relatedData, ExecStep);
            //确定执行步骤的状态
            //ExecStep == 0 不需要去判断     
            if (ExecStep == 0 || ExecStep == OrderOptionStep.Shipping)
            {
                if (status == OrderStatus.Picked
                        || status == OrderStatus.PartPicked)
                {
                    // No sorting is done here, so which pick and loading steps match depends on
                    // the order GetAllProcess returns.
                    var allProcesses = relatedData.GetAllProcess();
                    var pickProcess = allProcesses.FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == OrderStatus.Picked);
                    if (pickProcess != null)
                    {
                        var processNext = allProcesses.FirstOrDefault(n => n.SEQ_NO > pickProcess.SEQ_NO
                                                                                   && n.PROCESS_STATUS != ProcessStatus.New && n.EXECUTE_OPSTEP_SC != OrderOptionStep.Shipping);
                        if (processNext != null && processNext.EXECUTE_OPSTEP_SC == OrderOptionStep.Loading)
                        {
                            return processNext.PROCESS_STATUS != ProcessStatus.Processing ? OrderStatus.OrderLoading : OrderStatus.PartOrderLoading;
                        }
                    }
                }
            }
            return status;
        }
    }
}
