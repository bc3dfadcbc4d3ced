/*
 * Shared inventory helpers for the inv_move, inv_transfer and inv_otransfer documents, for
 * allocation and for operation logs. For each document kind a status is rolled up from detail
 * quantities or detail statuses. The status rows' EXECUTE_B_DATE and EXECUTE_E_DATE stamps are
 * kept per node, and a Check method enforces node order before a step runs. The Update methods
 * change tracked entities but never commit, so the caller's unit of work saves them. Other helpers
 * map DataTable rows onto objects, turn a model into SQL text, conditions or an expression, build
 * log rows, pick an owner setting and compose one allocation SQL per rule line.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Utility;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebKit;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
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
    /// Inherits BaseService, whose AutoFillModelData the local AutoFillModelData calls after
    /// CommonMethod's.
    /// </summary>
    public class InvCommonMethod : BaseService
    {
        private IWmsWorkContext _unity;
        private IOperationLogProcessor _operationLogProcessor;

        public InvCommonMethod(IWmsWorkContext unity)
        {
            _unity = unity;
            // Resolved once here. UpdateInvTransferStatus logs through it, while
            // UpdateInvMoveStatus resolves its own from the unity it is given.
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
        }

      /// <summary>
        /// datatable 转成 T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Dt"></param>
        /// <returns></returns>
        public List<T> DataTableToList<T>(DataTable Dt) where T : new()
        {

            // A null or empty table gives an empty list, never null.
            if (Dt == null || Dt.Rows.Count == 0)
            {
                return new List<T>();
            }
            Type t = typeof(T);
            PropertyInfo[] pArray = t.GetProperties();

            // HT maps each column name to the type name of the first property whose name it
            // contains, ignoring case. Coumn then keeps, for each property, the column with
            // exactly that name and that recorded type, or null.
            Hashtable HT = GetColumnType<T>(Dt.Columns);
            IList<string> Coumn = GetColumnNames<T>(HT);
            List<T> lists = new List<T>();
            T t1 = default(T);
            foreach (DataRow item in Dt.Rows)
            {
                t1 = new T();
                foreach (PropertyInfo p in pArray)
                {

                    // Matching here is exact and case-sensitive. A SKU_ID property fills from a
                    // SKU_ID column but not from sku_id, which GetColumnType records and GetKey
                    // then rejects.
                    string columnName = Coumn.Where(w => w == p.Name).FirstOrDefault();
                    if (null != columnName)
                    {
                        // Types are compared as text, so a nullable property accepts its base
                        // column type. System.Nullable`1[System.Decimal] contains System.Decimal
                        // and takes a decimal column, while an Int32 property skips a Decimal
                        // column.
                        if ((p.PropertyType).ToString().Contains(Dt.Columns[columnName].DataType.ToString()))
                        {
                            // A real value is stored as the boxed database value; DBNull goes to
                            // the else branch and gets GetValue's empty default.
                            if (!item[columnName].Equals(DBNull.Value) && item[columnName] != null)
                            {
                                p.SetValue(t1, item[columnName]);
                        }
                        else
                        {
                                // With an empty string, GetValue returns 0, empty text, false or
                                // default(DateTime), depending on the type. It returns null for
                                // any other type, nullable ones included, so a nullable property
                                // stays null.
                                p.SetValue(t1,GetValue(p.PropertyType, ""));
                            }
                       }
                    }

                }
                // Every row yields an object even when no column matched, so the list length
                // equals the row count.
                lists.Add(t1);

            }

            return lists;
        }

        /// <summary>
        /// 获取反射类与表中的字段类型 map
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dcc"></param>
        /// <returns></returns>
        private Hashtable GetColumnType<T>(DataColumnCollection dcc)
        {
            // A table without columns gives null rather than an empty map.
            if (dcc == null || dcc.Count == 0)
            {
                return null;
            }
            IList<string> coumn = GetColumnNames(dcc);

            PropertyInfo[] pArray = (typeof(T)).GetProperties();
            Hashtable HT = new Hashtable();

            // Properties are taken in GetProperties order, and a column keeps the type of the
            // first property whose name it contains. If ID comes before SKU_ID, a SKU_ID column is
            // recorded with ID's type, and GetKey accepts it for SKU_ID only when the two types
            // are the same.
            foreach (PropertyInfo p in pArray)
            {
                foreach (string column in coumn)
                {
                    //数据表中列名是否包含反射类的属性，属性大小写无所谓，不存在时添加
                    if (column.ToLower().Contains(p.Name.ToLower()) && !HT.Contains(column))
                    {
                        HT.Add(column, p.PropertyType.ToString());
                    }
                }
            }
            return HT;
        }

        /// <summary>
        /// 获取DataTable集合的的类型
        /// </summary>
        /// <param name="dcc"></param>
        /// <returns></returns>
        private IList<string> GetColumnNames(DataColumnCollection dcc)
        {
            IList<string> lists = new List<string>();
            foreach (DataColumn Id in dcc)
            {
                lists.Add(Id.ColumnName);
            }
            return lists;
        }

        /// <summary>
        /// 获取实体反射类的属性类型与数据表字段类型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="hh"></param>
        /// <returns></returns>
        private IList<string> GetColumnNames<T>(Hashtable hh)
        {
            PropertyInfo[] pArray = (typeof(T)).GetProperties();
            IList<string> lists = new List<string>();
            foreach (PropertyInfo info in pArray)
            {
                // One entry per property, in property order, with null where GetKey finds no
                // column of that exact name and type.
                lists.Add(GetKey(info.Name, info.PropertyType.ToString(), hh));
            }

            return lists;
        }

        private string GetKey(string name, string val, Hashtable tb)
        {
            foreach (DictionaryEntry entry in tb)
            {
                // A linear scan for each property; a key is returned only when it is the
                // property's own name and was recorded with the property's type.
                if (entry.Value.ToString() == val && name == entry.Key.ToString())
                {
                    return entry.Key.ToString();
                }

            }
            return null;
        }

        /// <summary>
        /// Converts text to a value of the named type. DataTableToList always passes an empty
        /// string, so only the empty branches run there. Types are compared by full name, so a
        /// nullable type such as int? and every type not listed reach default and give null.
        /// </summary>
        private object GetValue(Type type, string value)
        {
            object ret = null;
            switch (type.ToString())
            {
                case "System.Int32":
                    if(string.IsNullOrEmpty(value))
                    {
                        ret = 0;
                    }
                    else
                {
                        // Convert.ToInt32 throws on text that is not a number, and so do the other
                        // Convert calls below.
                        ret = Convert.ToInt32(value);
                    }                   
                   
                    break;
                case "System.Int64":
                    if (string.IsNullOrEmpty(value))
                    {
                        ret = 0;
                    }
                    else
                    {
                        ret = Convert.ToInt64(value);
                    }
                    break;
                case "System.String":
                    if (string.IsNullOrEmpty(value))
                    {  
                        ret = "";
                    }
                    else
                    {
                        ret = value.Trim();
                    }
                    break;
                case "System.Decimal":
                    if (string.IsNullOrEmpty(value))
                    {
                        ret = 0m;
                    }
                    else
                    {
                        ret = Convert.ToDecimal(value);
                    }                                  
                    break;
                case "System.Double":
                    if (string.IsNullOrEmpty(value))
                    {
                        ret = 0d;
                    }
                    else
                    {
                        ret = Convert.ToDouble(value);
                    }
                    break;
                case "System.Single":
                    if (string.IsNullOrEmpty(value))
                    {
                        ret = 0f;
                    }
                    else
                    {
                        ret = Convert.ToSingle(value);
                    }
                    break;
                case "System.Boolean":
                    if (string.IsNullOrEmpty(value))
                    {
                        ret = false;
                    }
                    else
                    {
                        // Any non-empty text gives true, including false and 0.
                        ret = true;
                    }
                    break;
                case "System.DateTime":
                    if (string.IsNullOrEmpty(value))
                    {
                        // An empty date gives default(DateTime), which is the minimum value, not
                        // null.
                        ret = default(DateTime);
                    }
                    else
                    {
                        string dd = "";
                        // Text containing a dash goes to Convert.ToDateTime as it is. Otherwise it
                        // must be an eight-digit yyyyMMdd value, or ParseExact throws. It is then
                        // rewritten with the time 00:00:00 before conversion.
                        if (value.Contains("-"))
                        {
                            dd = value;
                        }
                        else
                        {
                            var date = DateTime.ParseExact(value, "yyyyMMdd", null);
                            dd = date.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        ret = Convert.ToDateTime(dd);
                    }

                    break;
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 操作日志公共AutoFillModelData
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Runs CommonMethod's filler with its two flags false and true, then the base
            // service's filler; where both set a field, the base service's value is kept.
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 获得汇总移库状态
        /// </summary>
        /// <param name="moveid">单据编码</param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public int GetInvMoveStatus(string moveid, IWmsWorkContext unity, List<inv_move_detail> invMoveDetail = null, bool IsExcess = false, int status = 0)
        {
            var _invMoveDetailCrud = unity.Resolve<CrudRepository<inv_move_detail>>();
            var _invMoveDetail = new List<inv_move_detail>();
            // A supplied list is used as it is, so callers that hold details in memory, such as
            // the relatedData overload, roll up their current unsaved quantities. Otherwise rows
            // are read by MOVE_ID and each is passed to Reload.
            if (invMoveDetail != null)
            {
                _invMoveDetail = invMoveDetail;
            }
            else
            {
                _invMoveDetail = _invMoveDetailCrud.GetByQuery(q => q.MOVE_ID == moveid);
                _invMoveDetail.ForEach(f =>
                {
                    _invMoveDetailCrud.Reload(f);
                });
            }
            var statusList = _invMoveDetail.Select(s => s.MOVE_STATUS_SC).Distinct().ToList();
            // With no detail at all, the result is New.
            if (statusList.Count == 0)
            {
                return InvMoveStatus.New;
            }
            // A non-zero status asks whether that one status node is reached, judged from summed
            // quantities; 0 rolls up the distinct detail statuses instead.
            if (status != 0)
            {
                // Nulls count as 0 in each sum.
                var MOVE_QTY = _invMoveDetail.Sum(s => s.MOVE_QTY).GetValueOrDefault();
                var MOVE_ALLOCATED_QTY = _invMoveDetail.Sum(s => s.MOVE_ALLOCATED_QTY).GetValueOrDefault();
                var MOVE_CONFIRM_QTY = _invMoveDetail.Sum(s => s.MOVE_CONFIRM_QTY).GetValueOrDefault();
                switch (status)
                {
                    // Case 20 compares the allocated quantity with what is still unconfirmed. With
                    // qty 10 and 4 confirmed, 6 allocated gives Allocated and 3 gives
                    // PartAllocated. 7 allocated gives Allocated only with IsExcess, because
                    // without it equality is required, and 7 falls through to New.
                    case 20:
                        if (IsExcess)
                        {
                            if (MOVE_ALLOCATED_QTY >= MOVE_QTY - MOVE_CONFIRM_QTY)
                            {
                                return InvMoveStatus.Allocated;
                            }
                            else if (MOVE_ALLOCATED_QTY > 0 || MOVE_CONFIRM_QTY > 0)
                            {
                                if (MOVE_ALLOCATED_QTY < MOVE_QTY - MOVE_CONFIRM_QTY)
                                {
                                    return InvMoveStatus.PartAllocated;
                                }
                            }
                        }
                        else
                        {
                            if (MOVE_ALLOCATED_QTY == MOVE_QTY - MOVE_CONFIRM_QTY)
                            {
                                return InvMoveStatus.Allocated;
                            }
                            else if (MOVE_ALLOCATED_QTY > 0 || MOVE_CONFIRM_QTY > 0)
                            {
                                if (MOVE_ALLOCATED_QTY < MOVE_QTY - MOVE_CONFIRM_QTY)
                                {
                                    return InvMoveStatus.PartAllocated;
                                }
                            }
                        }

                        break;
                    // Case 30 compares the confirmed quantity with the total. With qty 10, 12
                    // confirmed gives Confirmed only under IsExcess and New otherwise; 6 confirmed
                    // gives PartConfirmed either way; 0 confirmed gives New.
                    case 30:
                        if (IsExcess)
                        {
                            if (MOVE_CONFIRM_QTY >= MOVE_QTY)
                            {
                                return InvMoveStatus.Confirmed;
                            }
                            else if (MOVE_CONFIRM_QTY > 0)
                            {
                                // Under IsExcess, a confirmed quantity below the allocated
                                // quantity also counts as partial.
                                if (MOVE_CONFIRM_QTY < MOVE_QTY || MOVE_CONFIRM_QTY < MOVE_ALLOCATED_QTY)
                                {
                                    return InvMoveStatus.PartConfirmed;
                                }
                            }
                        }
                        else
                        {
                            if (MOVE_CONFIRM_QTY == MOVE_QTY)
                            {
                                return InvMoveStatus.Confirmed;
                            }
                            else if (MOVE_CONFIRM_QTY > 0)
                            {
                                if (MOVE_CONFIRM_QTY < MOVE_QTY)
                                {
                                    return InvMoveStatus.PartConfirmed;
                                }
                            }
                        }

                        break;
                    default:
                        break;
                }
                // Status 20 or 30 without a match, and any other non-zero status, end here as New;
                // UpdateInvMoveStatus then clears that node's dates.
                return InvMoveStatus.New;
            }
            else
            {
                // A single distinct detail status is returned as it is.
                if (statusList.Count == 1)
                {
                    return statusList.FirstOrDefault();

                }
                // Mixed statuses: any Confirmed or PartConfirmed detail gives PartConfirmed;
                // otherwise any Allocated or PartAllocated detail gives PartAllocated; otherwise
                // New. FirstOrDefault gives 0 when a status is absent, so != 0 tests that it is
                // present. Details in New and Confirmed give PartConfirmed.
                if (statusList.FirstOrDefault(f => f.Equals(InvMoveStatus.Confirmed)) != 0)
                {
                    return InvMoveStatus.PartConfirmed;
                }

                if (statusList.FirstOrDefault(f => f.Equals(InvMoveStatus.PartConfirmed)) != 0)
                {
                    return InvMoveStatus.PartConfirmed;
                }

                if (statusList.FirstOrDefault(f => f.Equals(InvMoveStatus.Allocated)) != 0)
                {
                    return InvMoveStatus.PartAllocated;
                }

                if (statusList.FirstOrDefault(f => f.Equals(InvMoveStatus.PartAllocated)) != 0)
                {
                    return InvMoveStatus.PartAllocated;
                }
            }
            return InvMoveStatus.New;
        }


        /// <summary>
        /// 获得明细移库状态
        /// </summary>
        /// <param name="moveid">单据编码</param>
        /// <param name="lineid">行号</param>
        /// <param name="unity"></param>
        /// <param name="invMoveDetailModel"></param>
        /// <returns></returns>
        public int GetInvMoveDetailStatus(string moveid, string lineid, IWmsWorkContext unity, inv_move_detail invMoveDetailModel = null)
        {
            var _invMoveDetailCrud = unity.Resolve<CrudRepository<inv_move_detail>>();
            var _invMoveDetailModel = new inv_move_detail();
            // A supplied detail is used as it is. Otherwise it is read by moveid and lineid, which
            // decimal.Parse must accept as a number, and then passed to Reload.
            if (invMoveDetailModel != null)
            {
                _invMoveDetailModel = invMoveDetailModel;
            }
            else
            {
                _invMoveDetailModel = _invMoveDetailCrud.GetByID(moveid, decimal.Parse(lineid));
                _invMoveDetailCrud.Reload(_invMoveDetailModel);
            }
            CommonMethod.CheckQty(_invMoveDetailModel);

            if (_invMoveDetailModel != null)
            {
                // Confirmation is checked before allocation, so any confirmed quantity decides the
                // result. With qty 10, 10 or more confirmed gives Confirmed, and 3 confirmed gives
                // PartConfirmed whatever is allocated. With nothing confirmed, 10 allocated gives
                // Allocated, 4 gives PartAllocated and 0 gives New. A null quantity makes its
                // comparisons false.
                if (_invMoveDetailModel.MOVE_CONFIRM_QTY > 0 && _invMoveDetailModel.MOVE_CONFIRM_QTY >= _invMoveDetailModel.MOVE_QTY)
                {
                    return InvMoveStatus.Confirmed;
                }
                if (_invMoveDetailModel.MOVE_CONFIRM_QTY > 0)
                {
                    return InvMoveStatus.PartConfirmed;

                }
                if (_invMoveDetailModel.MOVE_ALLOCATED_QTY > 0 && _invMoveDetailModel.MOVE_ALLOCATED_QTY >= _invMoveDetailModel.MOVE_QTY)
                {
                    return InvMoveStatus.Allocated;
                }
                if (_invMoveDetailModel.MOVE_ALLOCATED_QTY > 0)
                {
                    return InvMoveStatus.PartAllocated;

                }
                else
                {
                    return InvMoveStatus.New;
                }
                
            }
            return InvMoveStatus.New;
        }


        /// <summary>
        ///更新移库状态
        /// </summary>
        /// <param name="moveid">单据编号</param>
        /// <param name="targetstatus">目标状态</param>
        /// <param name="execStep"></param>
        /// <param name="unity"></param>
        /// <param name="IsForward"></param>
        /// <returns></returns>
        public string UpdateInvMoveStatus(string moveid, int targetstatus, int execStep, IWmsWorkContext unity, bool IsForward = false, bool IsExcess = false)
        {
            // Errors are not thrown. The catch puts the exception message into this string, so an
            // empty result means success, and changes made before a failure stay on the entities.
            var result = string.Empty;
            var _invMoveCrud = unity.Resolve<CrudRepository<inv_move>>();
            var _invMoveStatusCrud = unity.Resolve<CrudRepository<inv_move_status>>();
            var _unitOfWork = unity.Resolve<UnitOfWork<WMS7.Model.Models.scmwmsContext>>();

            var operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            // The login user is read once and used for every stamp and for EXECUTE_BY.
            var loginUser = UserContext.GetLoginUser();
            // Inside the try, the first step writes a change log with the header's old status and
            // targetstatus, before anything is changed.
            try
            {
                //获取移库运行单大状态
                var invmove_status = CommonMethod.GetSysCodeDictonary("MoveStatus", unity);

                //获得移库单
                var _invMove = _invMoveCrud.GetByID(moveid);

                //结果日志
                operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = moveid,
                    OperationModule = OperationModule.MOVE,
                    Status = OperationStatus.Success,
                    OperationLog = $"#状态变更##原状态#:{_invMove.MOVE_STATUS_SC}#变更后状态#:{targetstatus}"
                });
                if (_invMove != null)
                {
                    // The header takes targetstatus as given; the node dates below are worked out
                    // separately from the details.
                    _invMove.MOVE_STATUS_SC = targetstatus;
                }
                //获得运行状态列表
                var _invMoveStatusList = _invMoveStatusCrud
                    .GetByQuery(q => q.ORDER_ID == moveid).ToList();
                // The confirming or assigning user and time are stamped on the header only for the
                // matching execStep.
                if (execStep.Equals(InvMoveStatus.Confirmed))
                {
                    _invMove.MOVE_CONFIRM_BY = loginUser.UserID;
                    _invMove.MOVE_CONFIRM_DATE = DateTime.Now;

                }

                if (execStep.Equals(InvMoveStatus.Allocated))
                {
                    _invMove.MOVE_ASSIGN_BY = loginUser.UserID;
                    _invMove.MOVE_ASSIGN_DATE = DateTime.Now;


                }
                // Every status node of the order is revisited, so one call can move the dates of
                // several nodes.
                foreach (var _invMoveStatus in _invMoveStatusList)
                {

                    // For a Closed step, the Closed node is stamped as finished, keeping any
                    // earlier begin date, and it skips the roll-up.
                    if (execStep.Equals(InvMoveStatus.Closed))
                    {
                        if (_invMoveStatus.STATUS.Equals(InvMoveStatus.Closed))
                        {
                            _invMoveStatus.EXECUTE_E_DATE = DateTime.Now;
                            _invMoveStatus.EXECUTE_B_DATE = _invMoveStatus.EXECUTE_B_DATE == null ? _invMoveStatus.EXECUTE_E_DATE : _invMoveStatus.EXECUTE_B_DATE;
                            goto DEAL;
                        }
                    }
                    // The New node never gets dates.
                    if (_invMoveStatus.STATUS.Equals(InvMoveStatus.New))
                    {
                        continue;
                    }
                    // The node's own status is passed, and the details are read again by moveid. A
                    // node status other than 0, 20 or 30 always rolls up to New.
                    var invMoveStatus = GetInvMoveStatus(moveid, unity,IsExcess: IsExcess, status: _invMoveStatus.STATUS);
                    // A finished node whose roll-up still equals its status is left untouched,
                    // EXECUTE_BY included.
                    if (_invMoveStatus.EXECUTE_B_DATE != null && _invMoveStatus.EXECUTE_E_DATE != null)
                    {
                        if (invMoveStatus.Equals(_invMoveStatus.STATUS))
                        {
                            continue;
                        }
                    }
                    // A roll-up of New clears both dates, which reopens the node.
                    if (invMoveStatus.Equals(InvMoveStatus.New))
                    {
                        if (invMoveStatus != InvMoveStatus.PartAllocated || invMoveStatus != InvMoveStatus.PartConfirmed)
                        {
                            _invMoveStatus.EXECUTE_B_DATE = null;
                        }

                        _invMoveStatus.EXECUTE_E_DATE = null;
                    }
                    else
                    {
                        // A partial roll-up restarts the node: begin is set to now even if it
                        // already had a value, and end is cleared.
                        if (invMoveStatus == InvMoveStatus.PartAllocated || invMoveStatus == InvMoveStatus.PartConfirmed)
                        {
                            _invMoveStatus.EXECUTE_B_DATE = DateTime.Now;
                            _invMoveStatus.EXECUTE_E_DATE = null;
                        }
                        else if (invMoveStatus != InvMoveStatus.PartAllocated || invMoveStatus != InvMoveStatus.PartConfirmed)
                        {
                            // Any other roll-up finishes the node: end is set to now, and begin
                            // keeps its value or takes the end value.
                            _invMoveStatus.EXECUTE_E_DATE = DateTime.Now;
                            _invMoveStatus.EXECUTE_B_DATE = _invMoveStatus.EXECUTE_B_DATE == null ? _invMoveStatus.EXECUTE_E_DATE : _invMoveStatus.EXECUTE_B_DATE;
                        }

                    }
                    // Every node that reaches this point, the Closed one included, records the
                    // current user and is auto-filled.
                    DEAL:
                    _invMoveStatus.EXECUTE_BY = loginUser.UserID;

                    AutoFillModelData(_invMoveStatus);


                }

            }
            catch (Exception ex)
            {
                result += ex.Message;
            }
            return result;
          }

        /// <summary>
        /// 更新状态
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="relatedData"></param>
        /// <param name="execStep"></param>
        /// <param name="IsForward"></param>
        public void UpdateInvMoveStatus(IWmsWorkContext unity, CacheInvMoveRelatedData relatedData, int execStep, bool IsForward = false, bool IsExcess = false)
        {
           
            // Does the same node bookkeeping as the overload above, but on relatedData's cached
            // status rows and details. It does not change the header status, write a log or catch
            // errors.
            var loginUser = UserContext.GetLoginUser();
            //获取移库运行单大状态
            var _invMoveStatusList = relatedData.GetAllProcess();
           var _invMoveTsk= relatedData.GetOrder();
            foreach (var _invTransferStatus in _invMoveStatusList)
            {
                if (execStep.Equals(InvMoveStatus.Closed))
                {
                    if (_invTransferStatus.STATUS.Equals(InvMoveStatus.Closed))
                    {
                        _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                        _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? _invTransferStatus.EXECUTE_E_DATE : _invTransferStatus.EXECUTE_B_DATE;
                        goto DEAL;
                    }
                }
                if (_invTransferStatus.STATUS.Equals(InvMoveStatus.New))
                {
                    continue;
                }
                // Outside a Closed step, Closed nodes are skipped, so they keep their dates.
                if (_invTransferStatus.STATUS.Equals(InvMoveStatus.Closed))
                {
                    continue;
                }
                // The in-memory details are passed, so quantities changed earlier in the same
                // request count.
                var invMoveStatus = GetInvMoveStatus(relatedData.OrderId, unity, relatedData.GetDetails(), IsExcess,status:_invTransferStatus.STATUS);
                if (_invTransferStatus.EXECUTE_B_DATE != null && _invTransferStatus.EXECUTE_E_DATE != null)
                {
                    if (invMoveStatus.Equals(_invTransferStatus.STATUS))
                    {
                        continue;
                    }
                }
                if (invMoveStatus.Equals(InvMoveStatus.New))
                {
                    if (invMoveStatus != InvMoveStatus.PartAllocated || invMoveStatus != InvMoveStatus.PartConfirmed)
                    {
                        _invTransferStatus.EXECUTE_B_DATE = null;
                    }

                    _invTransferStatus.EXECUTE_E_DATE = null;
                }
                else
                {
                    if (invMoveStatus == InvMoveStatus.PartAllocated || invMoveStatus == InvMoveStatus.PartConfirmed)
                    {
                        _invTransferStatus.EXECUTE_B_DATE = DateTime.Now;
                        _invTransferStatus.EXECUTE_E_DATE = null;
                    }
                    else if (invMoveStatus != InvMoveStatus.PartAllocated || invMoveStatus != InvMoveStatus.PartConfirmed)
                    {
                        _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                        _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? _invTransferStatus.EXECUTE_E_DATE : _invTransferStatus.EXECUTE_B_DATE;
                    }

                }
            DEAL:
                _invTransferStatus.EXECUTE_BY = loginUser.UserID;
                AutoFillModelData(_invTransferStatus);


            }
           
        }

        /// <summary>
        /// 检查库房移转状态节点，是否正确
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="invtransferid"></param>
        /// <param name="execstep"></param>
        /// <param name="IsForward"></param>
        public void CheckInvMoveStatus(IWmsWorkContext unity, string invtransferid, int execstep, bool IsForward = false)
        {
            var _invMoveStatusCrud = unity.Resolve<CrudRepository<inv_move_status>>();
            // A missing id fails before any node is read.
            if (invtransferid == null || string.IsNullOrWhiteSpace(invtransferid))
            {
                throw new BusinessException(string.Format(C.R("Inv_000033")));
            }
            // Nodes are sorted by SEQ_NO, so when several nodes break a rule, the message names
            // the one with the lowest number.
            var statusList = _invMoveStatusCrud.GetByQuery(q => q.ORDER_ID == invtransferid).OrderBy(n => n.SEQ_NO);

            // With IsForward, the execstep node must have begun, and no node with a higher SEQ_NO
            // may be finished. With node 3 finished, an execstep at node 2 fails.
            if (IsForward)
            {
                var nowstatusModel = statusList.FirstOrDefault(f => f.STATUS == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));//"执行节点不存在."
                }
                if (nowstatusModel.EXECUTE_B_DATE == null || nowstatusModel.EXECUTE_B_DATE == null)
                {
                    //如果 之前团体误，理念执行，前提节点执行完毕

                    throw new BusinessException(string.Format(C.R("Inbound_000145"), C.R(nowstatusModel.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));

                }
                var dealstatus = statusList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.EXECUTE_B_DATE != null && w.EXECUTE_B_DATE != null && w.EXECUTE_E_DATE != null && w.EXECUTE_E_DATE != null).FirstOrDefault();
                if (dealstatus != null)
                {
                    throw new BusinessException(string.Format(C.R("Processor_BillingPayStatement_000011"), C.R(dealstatus.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));

                }


            }
            else
            {

                // Otherwise, the node must not be finished yet, and every node with a lower SEQ_NO
                // must have begun. With node 1 finished and node 2 not started, running node 3
                // fails on node 2.
                var nowstatusModel = statusList.FirstOrDefault(f => f.STATUS == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                if (nowstatusModel.EXECUTE_B_DATE != null && nowstatusModel.EXECUTE_B_DATE != null)
                {
                    if (nowstatusModel.EXECUTE_E_DATE != null && nowstatusModel.EXECUTE_E_DATE != null)
                    {
                        throw new BusinessException(string.Format(C.R("Common_000027") , C.R(nowstatusModel.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));
                    }
                }

                var dealstatus = statusList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && (w.EXECUTE_B_DATE == null || w.EXECUTE_B_DATE == null)).FirstOrDefault();
                if (dealstatus != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000030"), C.R(dealstatus.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));
                }


            }
        }

        /// <summary>
        /// 根据model类，返回Sql条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        /// <returns></returns>
        public string GetSqlWhereByModel<T>(T model, string prefix) where T : new()
        {
            // Builds equality conditions, joined by and, from every non-null property in property
            // order. With prefix t, SKU_ID A'1 and LINE_ID 2, the result is " t.SKU_ID = 'A''1'
            // and t.LINE_ID = 2 ", with the leading space kept and the last and removed.
            var strWhere = string.Empty;
            // A null model gives an empty string, which adds no condition.
            if (model == null)
            {
                return strWhere;
            }
            var properties = typeof(T).GetProperties();
            foreach (var it in properties)
            {

                object value = it.GetValue(model, null);
                if (value != null)
                {
                    // Decimals are written unquoted through ToString; every other type, dates and
                    // empty strings included, is quoted and escaped.
                    if (it.PropertyType == typeof(decimal?) || it.PropertyType == typeof(decimal))
                    {
                        strWhere += string.Format(" {0}.{1} = {2} and", prefix, it.Name, value.ToString());
                    }
                    else
                    {
                        strWhere += string.Format(" {0}.{1} = '{2}' and", prefix, it.Name, EscapeSqlValue(value.ToString()));
                    }

                }
            }
            if (strWhere.EndsWith("and"))
            {
                strWhere = strWhere.Substring(0, strWhere.Length - 3);
            }
            return strWhere;
        }

        /// <summary>
        /// 根据model类，返回
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        /// <returns></returns>
        public SearchParameters GetSearchParaByModel<T>(T model) where T : new()
        {
            // A null model returns parameters with no conditions and the default page size.
            var searchPara = new SearchParameters();
            if (model == null)
            {
                return searchPara;
            }
            // A single page of up to 9999 rows, so the search returns everything up to that size.
            searchPara.PageInfo.PageSize = 9999;
            var properties = typeof(T).GetProperties();
            foreach (var it in properties)
            {

                // Quantity and GUID properties never become conditions.
                if (it.Name.Contains("QTY") || it.Name.Contains("GUID"))
                {
                    continue;
                }
                object value = it.GetValue(model, null);
                if (value != null)
                {
                    // A boxed decimal? has the type decimal, so both type tests land here. Only a
                    // non-zero decimal whose name contains LINE_ID passes: LINE_ID 3 becomes an
                    // Equal condition on "3", while LINE_ID 0 or any other decimal is skipped.
                    if (value.GetType() == typeof(decimal) || value.GetType() == typeof(decimal?))
                    {
                        if (decimal.Parse(value.ToString()) == 0 || !it.Name.Contains("LINE_ID"))
                        {
                            continue;
                        }
                    }
                    // The text N/A is skipped, like an empty value.
                    if (value.ToString().Equals("N/A"))
                    {
                        continue;
                    }
                    // PRODUCE_DATE fields become a lower bound and EXPIRE_DATE fields an upper
                    // bound; other dates fall through to string equality.
                    if (value.GetType() == typeof(DateTime) || value.GetType() == typeof(DateTime?))
                    {
                        if (it.Name.Contains("PRODUCE_DATE"))
                        {
                            searchPara.QueryModel.Items.Add(new ConditionItem
                            {
                                Field = it.Name,
                                Method = QueryMethod.GreaterThanOrEqual,
                                Value = Convert.ToDateTime(value.ToString())
                            });
                            continue;
                        }
                        if (it.Name.Contains("EXPIRE_DATE"))
                        {
                            searchPara.QueryModel.Items.Add(new ConditionItem
                            {
                                Field = it.Name,
                                Method = QueryMethod.LessThanOrEqual,
                                Value = Convert.ToDateTime(value.ToString())
                            });
                            continue;
                        }
                    }
                    // Any other non-empty value is matched by its ToString text.
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {

                        searchPara.QueryModel.Items.Add(new ConditionItem
                        {
                            Field = it.Name,
                            Method = QueryMethod.Equal,
                            Value = value.ToString(),
                        });
                    }

                }
            }

            return searchPara;
        }


        #region 原运单返仓

        /// <summary>
        /// 获得汇总返仓状态
        /// </summary>
        /// <param name="transferid">单据编码</param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public int GetInvTransferStatus(string transferid, IWmsWorkContext unity, List<inv_transfer_detail> invTransferDetail = null, int status = 0)
        {
            var _invTransferDetailCrud = unity.Resolve<CrudRepository<inv_transfer_detail>>();
            var _invTransferDetail = new List<inv_transfer_detail>();
            // As in GetInvMoveStatus, a supplied list is used as it is; otherwise rows are read by
            // TRANSFER_ID and each is passed to Reload.
            if (invTransferDetail != null)
            {

                _invTransferDetail = invTransferDetail;
            }
            else
            {
                _invTransferDetail = _invTransferDetailCrud.GetByQuery(q => q.TRANSFER_ID == transferid);
                _invTransferDetail.ForEach(f =>
                {
                    _invTransferDetailCrud.Reload(f);
                });
            }
            var statusList = _invTransferDetail.Select(s => s.TRANSFER_STATUS_SC).Distinct().ToList();
            if (statusList.Count == 0)
            {
                return InvTransferStatus.New;
            }
            // The quantity tests match GetInvMoveStatus under IsExcess. With qty 10 and 4
            // confirmed, 6 or more allocated gives Allocated, and less gives PartAllocated once
            // anything is allocated or confirmed. 10 or more confirmed gives Confirmed, and any
            // amount between 0 and 10 gives PartConfirmed. Any other status gives New.
            if (status != 0)
            {
                var TRANSFER_QTY = _invTransferDetail.Sum(s => s.TRANSFER_QTY).GetValueOrDefault();
                var TRANSFER_ALLOCATED_QTY = _invTransferDetail.Sum(s => s.TRANSFER_ALLOCATED_QTY).GetValueOrDefault();
                var TRANSFER_CONFIRM_QTY = _invTransferDetail.Sum(s => s.TRANSFER_CONFIRM_QTY).GetValueOrDefault();


                switch (status)
                {
                    case 20:
                        if (TRANSFER_ALLOCATED_QTY >= TRANSFER_QTY - TRANSFER_CONFIRM_QTY)
                        {
                            return InvTransferStatus.Allocated;
                        }
                        else if (TRANSFER_ALLOCATED_QTY > 0 || TRANSFER_CONFIRM_QTY > 0)
                        {
                            if (TRANSFER_ALLOCATED_QTY < TRANSFER_QTY - TRANSFER_CONFIRM_QTY)
                            {
                                return InvTransferStatus.PartAllocated;
                            }
                        }
                        break;
                    case 30:
                        if (TRANSFER_CONFIRM_QTY >= TRANSFER_QTY)
                        {
                            return InvTransferStatus.Confirmed;
                        }
                        else if (TRANSFER_CONFIRM_QTY > 0)
                        {
                            if (TRANSFER_CONFIRM_QTY < TRANSFER_QTY)
                            {
                                return InvTransferStatus.PartConfirmed;
                            }
                        }
                        break;
                    default:
                        break;
                }
                return InvTransferStatus.New;
            }
            else
            {
                // Without a status, the distinct detail statuses are rolled up the same way as for
                // moves.
                if (statusList.Count == 1)
                {
                    return statusList.FirstOrDefault();

                }
                if (statusList.FirstOrDefault(f => f.Equals(InvTransferStatus.Confirmed)) != 0)
                {
                    return InvTransferStatus.PartConfirmed;
                }

                if (statusList.FirstOrDefault(f => f.Equals(InvTransferStatus.PartConfirmed)) != 0)
                {
                    return InvTransferStatus.PartConfirmed;
                }

                if (statusList.FirstOrDefault(f => f.Equals(InvTransferStatus.Allocated)) != 0)
                {
                    return InvTransferStatus.PartAllocated;
                }

                if (statusList.FirstOrDefault(f => f.Equals(InvTransferStatus.PartAllocated)) != 0)
                {
                    return InvTransferStatus.PartAllocated;
                }

            }


            return InvTransferStatus.New;
        }


        /// <summary>
        /// 获得明细返仓状态
        /// </summary>
        /// <param name="transferid">单据编码</param>
        /// <param name="lineid">行号</param>
        /// <param name="unity"></param>
        /// <param name="invTransferDetailModel"></param>
        /// <returns></returns>
        public int GetInvTransferDetailStatus(string transferid, string lineid, IWmsWorkContext unity, inv_transfer_detail invTransferDetailModel = null)
        {
            var _invTransferDetailCrud = unity.Resolve<CrudRepository<inv_transfer_detail>>();
            var _invTransferDetailModel = new inv_transfer_detail();
            // Either supplied, or read by transferid and a numeric lineid and then passed to
            // Reload.
            if (invTransferDetailModel != null)
            {
                _invTransferDetailModel = invTransferDetailModel;
            }
            else
            {
                _invTransferDetailModel = _invTransferDetailCrud.GetByID(transferid, decimal.Parse(lineid));
                _invTransferDetailCrud.Reload(_invTransferDetailModel);
            }
            CommonMethod.CheckQty(_invTransferDetailModel);


            if (_invTransferDetailModel != null)
            {
                // Full states require equality here. With qty 10, 10 confirmed gives Confirmed and
                // 4 gives PartConfirmed. 12 confirmed matches neither, and with nothing allocated
                // it ends as New at the final return. A null quantity also ends as New.
                if (_invTransferDetailModel.TRANSFER_CONFIRM_QTY > 0 && _invTransferDetailModel.TRANSFER_CONFIRM_QTY == _invTransferDetailModel.TRANSFER_QTY)
                {
                    return InvTransferStatus.Confirmed;
                }
                if (_invTransferDetailModel.TRANSFER_CONFIRM_QTY > 0 && _invTransferDetailModel.TRANSFER_CONFIRM_QTY < _invTransferDetailModel.TRANSFER_QTY)
                {
                    return InvTransferStatus.PartConfirmed;

                }
                if (_invTransferDetailModel.TRANSFER_ALLOCATED_QTY > 0 && _invTransferDetailModel.TRANSFER_ALLOCATED_QTY == _invTransferDetailModel.TRANSFER_QTY)
                {
                    return InvTransferStatus.Allocated;
                }
                if (_invTransferDetailModel.TRANSFER_ALLOCATED_QTY > 0 && _invTransferDetailModel.TRANSFER_ALLOCATED_QTY < _invTransferDetailModel.TRANSFER_QTY)
                {
                    return InvTransferStatus.PartAllocated;

                }
                if (_invTransferDetailModel.TRANSFER_ALLOCATED_QTY == 0 && _invTransferDetailModel.TRANSFER_CONFIRM_QTY == 0)
                {
                    return InvTransferStatus.New;
                }
            }



            return InvTransferStatus.New;
        }


        /// <summary>
        ///更新返仓状态
        /// </summary>
        /// <param name="transferid">单据编号</param>
        /// <param name="targetstatus">目标状态</param>
        /// <param name="execStep"></param>
        /// <param name="unity"></param>
        /// <param name="IsForward"></param>
        /// <returns></returns>
        public string UpdateInvTransferStatus(string transferid, int targetstatus, int execStep, IWmsWorkContext unity, bool IsForward = false)
        {
            // Errors come back as their message text in this string; an empty string means the
            // update went through.
            var result = string.Empty;


            var _invTransferCrud = unity.Resolve<CrudRepository<inv_transfer>>();
            var _invTransferStatusCrud = unity.Resolve<CrudRepository<inv_transfer_status>>();
            var _unitOfWork = unity.Resolve<UnitOfWork<WMS7.Model.Models.scmwmsContext>>();
            var loginUser = UserContext.GetLoginUser();
            // Inside the try, the change is logged through the shared _operationLogProcessor with
            // the header's old status and targetstatus, but no Status value, before anything
            // changes.
            try
            {
                //获取返仓运行单大状态
                var invtransfer_status = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);

                //获得返仓单
                var _invTransfer = _invTransferCrud.GetByID(transferid);

                //结果日志
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = transferid,
                    OperationModule = OperationModule.TRANSFER,
                    OperationLog = $"#状态变更##原状态#:{_invTransfer.TRANSFER_STATUS_SC}#变更后状态#:{targetstatus}"
                });
                if (_invTransfer != null)
                {
                    _invTransfer.TRANSFER_STATUS_SC = targetstatus;
                }
                //获得运行状态列表
                var _invTransferStatusList = _invTransferStatusCrud
                    .GetByQuery(q => q.ORDER_ID == transferid).ToList();
                if (execStep.Equals(InvTransferStatus.Confirmed))
                {
                    _invTransfer.TRANSFER_CONFIRM_BY = loginUser.UserID;
                    _invTransfer.TRANSFER_CONFIRM_DATE = DateTime.Now;
                }

                // An Allocated step stamps the reviewer fields here, where UpdateInvMoveStatus
                // stamps the assign fields.
                if (execStep.Equals(InvTransferStatus.Allocated))
                {
                    _invTransfer.REVIEWED_BY = loginUser.UserID;
                    _invTransfer.REVIEWED_DATE = DateTime.Now;
                }
                foreach (var _invTransferStatus in _invTransferStatusList)
                {

                    if (execStep.Equals(InvTransferStatus.Closed))
                    {
                        if (_invTransferStatus.STATUS.Equals(InvTransferStatus.Closed))
                        {
                            _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                            _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? _invTransferStatus.EXECUTE_E_DATE : _invTransferStatus.EXECUTE_B_DATE;
                            goto DEAL;
                        }
                    }
                    if (_invTransferStatus.STATUS.Equals(InvTransferStatus.New))
                    {
                        continue;
                    }
                    // A finished node is skipped unless it is the current execStep, so only that
                    // node and unfinished nodes are worked out again.
                    if (_invTransferStatus.EXECUTE_E_DATE != null && _invTransferStatus.STATUS != execStep)
                    {
                        continue;
                    }
                    // Each node's status is rolled up from details read by transferid.
                    var invTransferStatus = GetInvTransferStatus(transferid, unity, status: _invTransferStatus.STATUS);
                    if (_invTransferStatus.EXECUTE_B_DATE != null && _invTransferStatus.EXECUTE_E_DATE != null)
                    {
                        if (invTransferStatus.Equals(_invTransferStatus.STATUS))
                        {
                            continue;
                        }
                    }
                    if (invTransferStatus.Equals(InvTransferStatus.New))
                    {
                        if (invTransferStatus != InvTransferStatus.PartAllocated || invTransferStatus != InvTransferStatus.PartConfirmed)
                        {
                            _invTransferStatus.EXECUTE_B_DATE = null;
                        }
                        _invTransferStatus.EXECUTE_E_DATE = null;

                    }
                    else
                    {

                        // A partial roll-up restarts the node at now and clears its end. A full
                        // one sets end to now, and sets begin to now when it is missing.
                        if (invTransferStatus == InvTransferStatus.PartAllocated || invTransferStatus == InvTransferStatus.PartConfirmed)
                        {
                            _invTransferStatus.EXECUTE_B_DATE = DateTime.Now;
                            _invTransferStatus.EXECUTE_E_DATE = null;
                        }
                        else if (invTransferStatus != InvTransferStatus.PartAllocated || invTransferStatus != InvTransferStatus.PartConfirmed)
                        {
                            _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                            _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? DateTime.Now : _invTransferStatus.EXECUTE_B_DATE;
                        }

                    }
                DEAL:
                    _invTransferStatus.EXECUTE_BY = loginUser.UserID;
                    AutoFillModelData(_invTransferStatus);


                }
                // After the nodes are stamped, the header's operation flow is recomputed from them
                // under the INVTRANSFER key.
                _invTransfer.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_invTransfer.TRANSFER_ID, _invTransfer.INV_TRANSFER_OPERATION_FLOW, _invTransferStatusList, "INVTRANSFER", false);
            }
            catch (Exception ex)
            {
                result += ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 检查库房移转状态节点，是否正确
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="invtransferid"></param>
        /// <param name="execstep"></param>
        /// <param name="IsForward"></param>
        public void CheckInvTransferStatus(IWmsWorkContext unity, string invtransferid, int execstep, bool IsForward = false, List<inv_transfer_status> invStatusList = null)
        {
            if (invtransferid == null || string.IsNullOrWhiteSpace(invtransferid))
            {
                throw new BusinessException(string.Format(C.R("Inv_000033")));
            }

            // A supplied list is used instead of a query and is sorted by SEQ_NO, the same as the
            // queried rows.
            var statusList = new List<inv_transfer_status>();
            if (invStatusList == null)
            {
                statusList = unity.Resolve<CrudRepository<inv_transfer_status>>().GetByQuery(q => q.ORDER_ID == invtransferid).OrderBy(n => n.SEQ_NO).ToList();
            }
            else
            {
                statusList = invStatusList.OrderBy(n => n.SEQ_NO).ToList();
            }

            // Same rules as CheckInvMoveStatus. With IsForward, the node must have begun and no
            // higher node may be finished. Otherwise, the node must not be finished and no lower
            // node may be unstarted.
            if (IsForward)
            {
                var nowstatusModel = statusList.FirstOrDefault(f => f.STATUS == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));//"执行节点不存在."
                }
                if (nowstatusModel.EXECUTE_B_DATE == null || nowstatusModel.EXECUTE_B_DATE == null)
                {
                    //如果 之前团体误，理念执行，前提节点执行完毕

                    throw new BusinessException(string.Format(C.R("Inbound_000145"), C.R(nowstatusModel.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));

                }
                var dealstatus = statusList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.EXECUTE_B_DATE != null && w.EXECUTE_B_DATE != null && w.EXECUTE_E_DATE != null && w.EXECUTE_E_DATE != null).FirstOrDefault();
                if (dealstatus != null)
                {
                    throw new BusinessException(string.Format(C.R("Processor_BillingPayStatement_000011"), C.R(dealstatus.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));
                }


            }
            else
            {
                var nowstatusModel = statusList.FirstOrDefault(f => f.STATUS == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                if (nowstatusModel.EXECUTE_B_DATE != null && nowstatusModel.EXECUTE_B_DATE != null)
                {
                    if (nowstatusModel.EXECUTE_E_DATE != null && nowstatusModel.EXECUTE_E_DATE != null)
                    {
                        throw new BusinessException(string.Format(C.R("Common_000027"), C.R(nowstatusModel.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));
                    }
                }

                var dealstatus = statusList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && (w.EXECUTE_B_DATE == null || w.EXECUTE_B_DATE == null)).FirstOrDefault();
                if (dealstatus != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000030"), C.R(dealstatus.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));
                }


            }
        }

        #endregion

        /// <summary>
        /// 根据model类，返回查询条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objModel"></param>
        /// <returns></returns>
        public Expression<Func<vinventory, bool>> GetLotWhere<T>(T objModel)
        {
            // Builds x => x.A == a && x.B == b over vinventory from the model's non-null,
            // non-empty properties. A model with OWNER_ID O1 and SKU_ID S1 gives x.OWNER_ID ==
            // "O1" && x.SKU_ID == "S1". A model with nothing set gives null, not a match-all.
            var fields = typeof(T).GetProperties().ToList();
            Expression<Func<vinventory, bool>> condition = null;

            ParameterExpression param = Expression.Parameter(typeof(vinventory), "x");
            List<Expression> conditions = new List<Expression>();
            foreach (var item in fields)
            {
                //实体类参数值
                var value = item.GetValue(objModel);
                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                {
                    Type bType = item.PropertyType;

                    // Each property must exist on vinventory under the same name, and its type
                    // must suit the view's member for Expression.Equal; otherwise building the
                    // expression throws.
                    BinaryExpression body = Expression.Equal(Expression.PropertyOrField(param, item.Name), Expression.Constant(value, bType));
                    conditions.Add(body);
                }
            }
            if (conditions.Count > 0)
            {
                // Aggregate joins the equalities left to right with AndAlso.
                condition = Expression.Lambda<Func<vinventory, bool>>(conditions.Aggregate(Expression.AndAlso), param);
            }
            return condition;
        }

        /// <summary>
        /// 根据model类，返回查询条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objModel"></param>
        /// <returns></returns>
        public Expression<Func<vinventory_std, bool>> GetStdLotWhere<T>(T objModel)
        {
            // The same builder as GetLotWhere, over vinventory_std instead of vinventory.
            var fields = typeof(T).GetProperties().ToList();
            Expression<Func<vinventory_std, bool>> condition = null;

            ParameterExpression param = Expression.Parameter(typeof(vinventory_std), "x");
            List<Expression> conditions = new List<Expression>();
            foreach (var item in fields)
            {
                //实体类参数值
                var value = item.GetValue(objModel);
                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                {
                    Type bType = item.PropertyType;

                    BinaryExpression body = Expression.Equal(Expression.PropertyOrField(param, item.Name), Expression.Constant(value, bType));
                    conditions.Add(body);
                }
            }
            if (conditions.Count > 0)
            {
                condition = Expression.Lambda<Func<vinventory_std, bool>>(conditions.Aggregate(Expression.AndAlso), param);
            }
            return condition;
        }

        /// <summary>
        /// 获得汇总调拔状态
        /// </summary>
        /// <param name="otransferid">单据编码</param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public int GetInvOtransferStatus(string otransferid, IWmsWorkContext unity, List<inv_otransfer_detail> invOtransferDetail = null, int status = 0)
        {
            var _invOtransferDetailCrud = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            var _invOtransferDetail = new List<inv_otransfer_detail>();
            // Either the supplied list, or rows read by OTRANSFER_ID and passed to Reload.
            if (invOtransferDetail != null)
            {
                _invOtransferDetail = invOtransferDetail;
            }
            else
            {
                _invOtransferDetail = _invOtransferDetailCrud.GetByQuery(q => q.OTRANSFER_ID == otransferid);
                _invOtransferDetail.ForEach(f =>
                {
                    _invOtransferDetailCrud.Reload(f);
                });
            }
            // Unlike GetInvMoveStatus and GetInvTransferStatus, a single distinct detail status is
            // returned even when a status is asked for, so the quantity tests only run on mixed
            // statuses.
            var statusList = _invOtransferDetail.Select(s => s.OTRANSFER_STATUS_SC).Distinct().ToList();
            if (statusList.Count == 0)
            {
                return InvOtransferStatus.New;
            }
            else if (statusList.Count == 1)
            {

                return statusList.First();
            }
            // Statuses are compared as numbers with >=, so these tests depend on the order of the
            // InvOtransferStatus values.
            if (status != 0)
            {
                var OTRANSFER_QTY = _invOtransferDetail.Sum(s => s.OTRANSFER_QTY).GetValueOrDefault();
                var OTRANSFER_ALLOCATED_QTY = _invOtransferDetail.Sum(s => s.OTRANSFER_ALLOCATED_QTY).GetValueOrDefault();
                var OTRANSFER_CONFIRM_QTY = _invOtransferDetail.Sum(s => s.OTRANSFER_CONFIRM_QTY).GetValueOrDefault();
                switch (status)
                {
                    // Case 20: when every detail status is at least Allocated, the quantities
                    // decide. With qty 10 and 4 confirmed, 5 allocated gives PartAllocated, while
                    // 6 allocated, or nothing allocated or confirmed, gives Allocated. Otherwise,
                    // any detail at PartAllocated or beyond gives PartAllocated.
                    case 20:
                        if (statusList.Count == 1 && statusList.FirstOrDefault() >= InvOtransferStatus.Allocated || statusList.Where(w => w >= InvOtransferStatus.Allocated).Count() == statusList.Count)
                        {
                            if (OTRANSFER_ALLOCATED_QTY > 0 || OTRANSFER_CONFIRM_QTY > 0)
                            {
                                if (OTRANSFER_ALLOCATED_QTY < OTRANSFER_QTY - OTRANSFER_CONFIRM_QTY)
                                {
                                    return InvOtransferStatus.PartAllocated;
                                }
                            }
                            return InvOtransferStatus.Allocated;
                        }
                        else if (statusList.FirstOrDefault(f => f >= InvOtransferStatus.PartAllocated) > 0)
                        {
                            return InvOtransferStatus.PartAllocated;
                        }
                        break;
                    // Case 30 follows the same pattern. When all are at least Confirmed, the
                    // result is Confirmed unless 0 < confirmed < qty, which gives PartConfirmed.
                    // Otherwise, any detail at PartConfirmed or beyond gives PartConfirmed.
                    case 30:
                        if (statusList.Count == 1 && statusList.FirstOrDefault() >= InvOtransferStatus.Confirmed || statusList.Where(w => w >= InvOtransferStatus.Confirmed).Count() == statusList.Count)
                        {
                            if (OTRANSFER_CONFIRM_QTY > 0 && OTRANSFER_CONFIRM_QTY < OTRANSFER_QTY)
                            {
                                return InvOtransferStatus.PartConfirmed;
                            }
                            return InvOtransferStatus.Confirmed;
                        }
                        else if (statusList.FirstOrDefault(f => f >= InvOtransferStatus.PartConfirmed) > 0)
                        {
                            return InvOtransferStatus.PartConfirmed;
                        }
                        break;
                    default:
                        // Any other status asked for is returned unchanged, not New.
                        return status;
                }
                return InvOtransferStatus.New;
            }
            else
            {
                if (statusList.Count == 1)
                {
                    return statusList.FirstOrDefault();
                }
                else
                {
                    // Mixed statuses roll up as for moves: Confirmed or PartConfirmed gives
                    // PartConfirmed, then Allocated or PartAllocated gives PartAllocated,
                    // otherwise New.
                    if (statusList.FirstOrDefault(f => f.Equals(InvOtransferStatus.Confirmed)) != 0)
                    {
                        return InvOtransferStatus.PartConfirmed;
                    }

                    if (statusList.FirstOrDefault(f => f.Equals(InvOtransferStatus.PartConfirmed)) != 0)
                    {
                        return InvOtransferStatus.PartConfirmed;
                    }

                    if (statusList.FirstOrDefault(f => f.Equals(InvOtransferStatus.Allocated)) != 0)
                    {
                        return InvOtransferStatus.PartAllocated;
                    }

                    if (statusList.FirstOrDefault(f => f.Equals(InvOtransferStatus.PartAllocated)) != 0)
                    {
                        return InvOtransferStatus.PartAllocated;
                    }
                }

                return InvOtransferStatus.New;
            }

        }
        /// <summary>
        /// 获得明细调拔状态

        /// </summary>
        /// <param name="otransferid">单据编码</param>
        /// <param name="lineid">行号</param>
        /// <param name="unity"></param>
        /// <param name="invOtransferDetailModel"></param>
        /// <returns></returns>
        public int GetInvOtransferDetailStatus(string otransferid, string lineid, IWmsWorkContext unity, inv_otransfer_detail invOtransferDetailModel = null)
        {


            var _invMoveStatusCrud = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            var _invMoveStatusModel = new inv_otransfer_detail();
            // Either supplied, or read by otransferid and a numeric lineid and then passed to
            // Reload.
            if (invOtransferDetailModel != null)
            {
                _invMoveStatusModel = invOtransferDetailModel;
            }
            else
            {
                _invMoveStatusModel = _invMoveStatusCrud.GetByID(otransferid, decimal.Parse(lineid));
                _invMoveStatusCrud.Reload(_invMoveStatusModel);
            }
            CommonMethod.CheckQty(_invMoveStatusModel);


            if (_invMoveStatusModel != null)
            {

                // With qty 10, 10 or more confirmed gives Confirmed, and an amount above 0 but
                // under 10 gives PartConfirmed. Otherwise, 10 or more allocated gives Allocated
                // and an amount under 10 gives PartAllocated. Null quantities end as New.
                if (_invMoveStatusModel.OTRANSFER_CONFIRM_QTY > 0 && _invMoveStatusModel.OTRANSFER_CONFIRM_QTY >= _invMoveStatusModel.OTRANSFER_QTY)
                {
                    return InvOtransferStatus.Confirmed;
                }
                if (_invMoveStatusModel.OTRANSFER_CONFIRM_QTY > 0 && _invMoveStatusModel.OTRANSFER_CONFIRM_QTY < _invMoveStatusModel.OTRANSFER_QTY)
                {
                    return InvOtransferStatus.PartConfirmed;

                }
                if (_invMoveStatusModel.OTRANSFER_ALLOCATED_QTY > 0 && _invMoveStatusModel.OTRANSFER_ALLOCATED_QTY >= _invMoveStatusModel.OTRANSFER_QTY)
                {
                    return InvOtransferStatus.Allocated;
                }
                if (_invMoveStatusModel.OTRANSFER_ALLOCATED_QTY > 0 && _invMoveStatusModel.OTRANSFER_ALLOCATED_QTY < _invMoveStatusModel.OTRANSFER_QTY)
                {
                    return InvOtransferStatus.PartAllocated;

                }
                if (_invMoveStatusModel.OTRANSFER_ALLOCATED_QTY == 0 && _invMoveStatusModel.OTRANSFER_CONFIRM_QTY == 0)
                {
                    return InvOtransferStatus.New;
                }
            }

            return InvOtransferStatus.New;
        }

        /// <summary>
        /// 更新调拔状态

        /// </summary>
        /// <param name="otransferid">单据编号</param>
        /// <param name="targetstatus">目标状态</param>
        /// <param name="execStep"></param>
        /// <param name="unity"></param>
        /// <param name="IsForward"></param>
        /// <returns></returns>
        public string UpdateInvOtransferStatus(string otransferid, int targetstatus, int execStep, IWmsWorkContext unity, bool IsForward = false)
        {

            // Errors, including the business errors thrown below, come back as their message text
            // in this string; an empty string means success.
            var result = string.Empty;
            var _invOtransferCrud = unity.Resolve<CrudRepository<inv_otransfer>>();
            var _invOtransferStatusCrud = unity.Resolve<CrudRepository<inv_otransfer_status>>();
            var _unitOfWork = unity.Resolve<UnitOfWork<WMS7.Model.Models.scmwmsContext>>();
            var loginUser = UserContext.GetLoginUser();
            // Inside the try, no change log is written, unlike UpdateInvMoveStatus and
            // UpdateInvTransferStatus.
            try
            {
                //获取调拔运行单大状态
                var invotransfer_status = CommonMethod.GetSysCodeDictonary("OtransferStatus", unity);

                //获得调拔单
                var _invOtransfer = _invOtransferCrud.GetByID(otransferid);

                if (_invOtransfer != null)
                {
                _invOtransfer.OTRANSFER_STATUS_SC = targetstatus;
                }
                //获得运行状态列表
                var _invOtransferStatusList = _invOtransferStatusCrud
                    .GetByQuery(q => q.ORDER_ID == otransferid).OrderByDescending(x => x.STATUS).ToList();
                // The header stamps are skipped when no header is found.
                if (_invOtransfer != null && execStep.Equals(InvOtransferStatus.Confirmed))
                {
                    _invOtransfer.OTRANSFER_CONFIRM_BY = loginUser.UserID;
                    _invOtransfer.OTRANSFER_CONFIRM_DATE = DateTime.Now;
                }

                if (_invOtransfer != null && execStep.Equals(InvOtransferStatus.Allocated))
                {
                    _invOtransfer.REVIEWED_BY = loginUser.UserID;
                    _invOtransfer.REVIEWED_DATE = DateTime.Now;
                }


                // Only the execStep node is handled. A non-zero execStep without a node is an
                // error, while 0 means the node is derived from the roll-up below.
                var _invTransferStatus = _invOtransferStatusList.FirstOrDefault(n => n.STATUS == execStep);
                if (_invTransferStatus == null && execStep != 0)
                {
                    throw new BusinessException(C.R("InvCommonMethod_00001").FormatStr(invotransfer_status[execStep.ToString()]));
                }

                // A Closed step only marks the Closed node as finished, keeping any earlier begin
                // date, and jumps to the common ending.
                if (execStep.Equals(InvOtransferStatus.Closed))
                {
                    if (_invTransferStatus.STATUS.Equals(InvOtransferStatus.Closed))
                    {
                        _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                        _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? _invTransferStatus.EXECUTE_E_DATE : _invTransferStatus.EXECUTE_B_DATE;
                        goto DEAL;
                    }
                }
                // The roll-up is asked for execStep itself; when execStep is 0, the detail
                // statuses are rolled up instead.
                var invTransferStatus = GetInvOtransferStatus(otransferid, unity, status: execStep);

                if (execStep == 0)
                {
                    // A roll-up value ending in 0 names the node directly, and any other value
                    // gets 5 added: 25 would select node 30, and 20 stays 20. If no node has that
                    // status, it is an error.
                    execStep = invTransferStatus % 10 == 0 ? invTransferStatus : invTransferStatus + 5;
                    _invTransferStatus = _invOtransferStatusList.FirstOrDefault(n => n.STATUS == execStep);
                    if (_invTransferStatus == null)
                    {
                        throw new BusinessException(StringExtensions.FormatStr(C.R("InvCommonMethod_00001"), invotransfer_status[execStep.ToString()]));
                    }
                }

                // A finished node that already equals the roll-up keeps its dates and only gets
                // EXECUTE_BY and auto-fill.
                if (_invTransferStatus.STATUS.Equals(invTransferStatus))
                {
                    if (_invTransferStatus.EXECUTE_B_DATE != null && _invTransferStatus.EXECUTE_E_DATE != null)
                    {
                        goto DEAL;
                    }
                }
                // A roll-up of New, or of CostCheck while IsForward is set, clears both dates.
                if (invTransferStatus == InvOtransferStatus.New || (invTransferStatus == InvOtransferStatus.CostCheck && IsForward))
                {

                    _invTransferStatus.EXECUTE_B_DATE = null;
                    _invTransferStatus.EXECUTE_E_DATE = null;


                }
                else if (invTransferStatus == InvOtransferStatus.PartAllocated || invTransferStatus == InvOtransferStatus.PartConfirmed || (invTransferStatus == InvOtransferStatus.CostCheck && execStep.Equals(invTransferStatus)))
                {
                    // A partial roll-up, or CostCheck at its own step, starts the node, keeping
                    // any earlier begin date, and clears its end.
                    _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? DateTime.Now : _invTransferStatus.EXECUTE_B_DATE;
                    _invTransferStatus.EXECUTE_E_DATE = null;

                }
                else if (invTransferStatus != InvOtransferStatus.PartAllocated || invTransferStatus != InvOtransferStatus.PartConfirmed)
                {
                    // Any other roll-up except CostCheck finishes the node: end is set to now, and
                    // begin is set to now unless it already has a value. CostCheck here leaves the
                    // dates unchanged.
                    if (invTransferStatus != InvOtransferStatus.CostCheck)
                    {
                        _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                        _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? DateTime.Now : _invTransferStatus.EXECUTE_B_DATE;
                    }

                }

                DEAL:
                _invTransferStatus.EXECUTE_BY = loginUser.UserID;

                AutoFillModelData(_invTransferStatus);

                // Unlike UpdateInvMoveStatus and UpdateInvTransferStatus, the node and the header
                // are passed to Update explicitly.
                _invOtransferStatusCrud.Update(_invTransferStatus);
                // The operation flow is recomputed from the stamped node list under the
                // INVOTRANSFER key.
                _invOtransfer.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_invOtransfer.OTRANSFER_ID, _invOtransfer.INV_OTRANSFER_OPERATION_FLOW, _invOtransferStatusList, "INVOTRANSFER", false);
                // For one tenant (TTID), returning the header to New on an Allocated or
                // PartAllocated step sets it to status 180 instead, when the status 180 node has
                // begun.
                if (loginUser.TTID == "Tbrarito" && targetstatus == InvOtransferStatus.New)
                {
                    if (execStep == InvOtransferStatus.Allocated || execStep == InvOtransferStatus.PartAllocated)
                    {
                        if (_invOtransferStatusList.Exists(x => x.STATUS == 180 && x.EXECUTE_B_DATE.HasValue))
                        {
                            _invOtransfer.OTRANSFER_STATUS_SC = 180;
                        }
                    }
                }
                _invOtransferCrud.Update(_invOtransfer);

            }
            catch (Exception ex)
            {
                result += ex.Message;
            }
            return result;
        }

        /// <summary>
        /// The in-memory counterpart of UpdateInvOtransferStatus. It works on relatedData's cached
        /// order, status rows and details. It leaves the header status alone, makes no Update calls
        /// and lets errors propagate, but derives and stamps the node the same way.
        /// </summary>
        public void UpdateInvOtransferStatusNew(IWmsWorkContext unity, CacheInvOtransferRelatedData relatedData, int execStep, bool IsForward = false)
        {
            var loginUser = UserContext.GetLoginUser();
            var _invOtransferStatusList = relatedData.GetAllProcess();
            var _invOtransfer = relatedData.GetOrder();
            var invotransfer_status = CommonMethod.GetSysCodeDictonary("OtransferStatus", unity);
            if (_invOtransfer != null && execStep.Equals(InvOtransferStatus.Confirmed))
            {
                _invOtransfer.OTRANSFER_CONFIRM_BY = loginUser.UserID;
                _invOtransfer.OTRANSFER_CONFIRM_DATE = DateTime.Now;
            }

            if (_invOtransfer != null && execStep.Equals(InvOtransferStatus.Allocated))
            {
                _invOtransfer.REVIEWED_BY = loginUser.UserID;
                _invOtransfer.REVIEWED_DATE = DateTime.Now;
            }
            var _invTransferStatus = _invOtransferStatusList.FirstOrDefault(n => n.STATUS == execStep);
            if (_invTransferStatus == null && execStep != 0)
            {
                throw new BusinessException(C.R("InvCommonMethod_00001").FormatStr(invotransfer_status[execStep.ToString()]));
            }

            // A Closed step finishes only the Closed node, as in UpdateInvOtransferStatus.
            if (execStep.Equals(InvOtransferStatus.Closed))
            {
                if (_invTransferStatus.STATUS.Equals(InvOtransferStatus.Closed))
                {
                    _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                    _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? _invTransferStatus.EXECUTE_E_DATE : _invTransferStatus.EXECUTE_B_DATE;
                    goto DEAL;
                }
            }
            // The details come from relatedData, so quantities changed earlier in the same request
            // are part of the roll-up.
            var invTransferStatus = GetInvOtransferStatus(_invOtransfer.OTRANSFER_ID, unity, relatedData.GetDetails(), status: execStep);

            // An execStep of 0 picks the node from the roll-up: 25 would give node 30, and 20
            // stays 20.
            if (execStep == 0)
            {
                execStep = invTransferStatus % 10 == 0 ? invTransferStatus : invTransferStatus + 5;
                _invTransferStatus = _invOtransferStatusList.FirstOrDefault(n => n.STATUS == execStep);
                if (_invTransferStatus == null)
                {
                    throw new BusinessException(StringExtensions.FormatStr(C.R("InvCommonMethod_00001"), invotransfer_status[execStep.ToString()]));
                }
            }

            if (_invTransferStatus.STATUS.Equals(invTransferStatus))
            {
                if (_invTransferStatus.EXECUTE_B_DATE != null && _invTransferStatus.EXECUTE_E_DATE != null)
                {
                    goto DEAL;
                }
            }
            if (invTransferStatus == InvOtransferStatus.New || (invTransferStatus == InvOtransferStatus.CostCheck && IsForward))
            {

                _invTransferStatus.EXECUTE_B_DATE = null;
                _invTransferStatus.EXECUTE_E_DATE = null;


            }
            else if (invTransferStatus == InvOtransferStatus.PartAllocated || invTransferStatus == InvOtransferStatus.PartConfirmed || (invTransferStatus == InvOtransferStatus.CostCheck && execStep.Equals(invTransferStatus)))
            {
                _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? DateTime.Now : _invTransferStatus.EXECUTE_B_DATE;
                _invTransferStatus.EXECUTE_E_DATE = null;

            }
            else if (invTransferStatus != InvOtransferStatus.PartAllocated || invTransferStatus != InvOtransferStatus.PartConfirmed)
            {
                if (invTransferStatus != InvOtransferStatus.CostCheck)
                {
                    _invTransferStatus.EXECUTE_E_DATE = DateTime.Now;
                    _invTransferStatus.EXECUTE_B_DATE = _invTransferStatus.EXECUTE_B_DATE == null ? DateTime.Now : _invTransferStatus.EXECUTE_B_DATE;
                }

            }

        DEAL:
            _invTransferStatus.EXECUTE_BY = loginUser.UserID;
            AutoFillModelData(_invTransferStatus);
            // The operation flow is recomputed from the cached node list.
            _invOtransfer.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_invOtransfer.OTRANSFER_ID, _invOtransfer.INV_OTRANSFER_OPERATION_FLOW, _invOtransferStatusList, "INVOTRANSFER", false);
        }

        /// <summary>
        /// 检查库房移转状态节点，是否正确
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="invotransferid"></param>
        /// <param name="execstep"></param>
        /// <param name="IsForward"></param>
        public void CheckInvOTransferStatus(IWmsWorkContext unity, string invotransferid, int execstep, bool IsForward = false)
        {
            var _invTransferStatusCrud = unity.Resolve<CrudRepository<inv_otransfer_status>>();
            if (invotransferid == null || string.IsNullOrWhiteSpace(invotransferid))
            {
                throw new BusinessException(string.Format(C.R("Inv_000034")));
            }
            // The nodes are not sorted here. Each check finds nodes by predicate, so row order
            // only affects which offending node the message names.
            var statusList = _invTransferStatusCrud.GetByQuery(q => q.ORDER_ID == invotransferid);

            if (IsForward)
            {
                var nowstatusModel = statusList.FirstOrDefault(f => f.STATUS == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));//"执行节点不存在."
                }
                if (nowstatusModel.EXECUTE_B_DATE == null || nowstatusModel.EXECUTE_B_DATE == null)
                {
                    //如果 之前团体误，理念执行，前提节点执行完毕

                    throw new BusinessException(string.Format(C.R("Inbound_000145"), C.R(nowstatusModel.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));

                }
                // With IsForward, any higher node that has merely begun blocks the step, where
                // CheckInvMoveStatus and CheckInvTransferStatus require that node to be finished.
                var dealstatus = statusList.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.EXECUTE_B_DATE != null && w.EXECUTE_B_DATE != null).FirstOrDefault();
                if (dealstatus != null)
                {
                    throw new BusinessException(string.Format(C.R("Inbound_000147"), C.R(dealstatus.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));

                }


            }
            else
            {

                // Otherwise, the rules match the other Check methods: the node must not be
                // finished, and no lower node may be unstarted.
                var nowstatusModel = statusList.FirstOrDefault(f => f.STATUS == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                if (nowstatusModel.EXECUTE_B_DATE != null && nowstatusModel.EXECUTE_B_DATE != null)
                {
                    if (nowstatusModel.EXECUTE_E_DATE != null && nowstatusModel.EXECUTE_E_DATE != null)
                    {
                        throw new BusinessException(string.Format(C.R("Common_000027"), C.R(nowstatusModel.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));
                    }
                }

                var dealstatus = statusList.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && (w.EXECUTE_B_DATE == null || w.EXECUTE_B_DATE == null)).FirstOrDefault();
                if (dealstatus != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000030"), C.R(dealstatus.STATUS_NAME), (nowstatusModel == null ? "" : C.R(nowstatusModel.STATUS_NAME))));
                }


            }
        }


        /// <summary>
        /// 创建平台库操作日志
        /// </summary>
        /// <param name="inventoryid">库存GID</param>
        /// <param name="operationtype">操作日志类型：新增、修改、删除、库存操作日志</param>
        /// <param name="operationstatus">操作状态</param>
        /// <param name="operationname">操作名称</param>
        /// <param name="operationlog">操作日志</param>
        public void InventoryOperation(string inventoryid, string operationtype, string operationstatus, string operationname, string operationlog, bool isCommit = false, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            if (unity == null)
            {
                // Without a unity, one is obtained through UnityTool.GetUnityContainer, which
                // takes wh by reference. WH_ID is then wh's WH_GID, or empty when wh is null.
                unity = Tools.UnityTool.GetUnityContainer(ref wh);
            }
            var _invcrud = unity.Resolve<CrudRepository<inventory_operation>>();
            var _unitOfWork = unity.Resolve<UnitOfWork<WMS7.Model.Models.scmwmsContext>>();
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // OPERATION_STATUS falls back to a resource text when it is empty, and OPERATION_LOG
            // is the name in 【】 followed by the log text.
            var _model = new inventory_operation
            {
                INVENTORY_ID = inventoryid,
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                OPERATION_USER = loginUser.UserID,
                OPERATION_USER_NAME = loginUser.UserName,
                OPERATION_TYPE = operationtype,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = string.IsNullOrEmpty(operationstatus) ? C.R("Processor_BillingVoucher_000011") : operationstatus,
                OPERATION_NAME = operationname,
                OPERATION_LOG = "【" + operationname + "】" + operationlog,
                WH_ID = wh != null ? wh.WH_GID : string.Empty
            };
            // The log is cut to 200 characters: a 10-character name plus a 195-character log makes
            // 207 characters and loses the last 7.
            if (_model.OPERATION_LOG.Length > 200)
            {
                _model.OPERATION_LOG = _model.OPERATION_LOG.Substring(0, 200);
            }
            _invcrud.Insert(_model);
            // The row is saved here only when isCommit is set; otherwise it stays with the
            // caller's unit of work.
            if (isCommit)
            {
                _unitOfWork.Commit(true);
            }
        }

        /// <summary>
        /// 创建出库单对应的操作日志
        /// </summary>
        /// <param name="inventoryid">库存GID</param>
        /// <param name="operationtype">操作日志类型：新增、修改、删除、库存操作日志</param>
        /// <param name="operationstatus">操作状态</param>
        /// <param name="operationname">操作名称</param>
        /// <param name="operationlog">操作日志</param>
        public inventory_operation BuildOperation(string inventoryid, string operationtype, string operationstatus, string operationname, string operationlog)
        {
            // Builds the same row as InventoryOperation, with the same default status, prefix and
            // 200-character cut, but returns it unsaved and takes WH_ID from
            // CommonMethod.GetWhGid.
            var loginUser = UserContext.GetLoginUser();
            var _model = new inventory_operation
            {
                INVENTORY_ID = inventoryid,
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                OPERATION_USER = loginUser.UserID,
                OPERATION_USER_NAME = loginUser.UserName,
                OPERATION_TYPE = operationtype,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = string.IsNullOrEmpty(operationstatus) ? C.R("Processor_BillingVoucher_000011") : operationstatus,
                OPERATION_NAME = operationname,
                OPERATION_LOG = "【" + operationname + "】" + operationlog,
                WH_ID = CommonMethod.GetWhGid(_unity)
            };
            if (_model.OPERATION_LOG.Length > 200)
            {
                _model.OPERATION_LOG = _model.OPERATION_LOG.Substring(0, 200);
            }
            return _model;
        }

        /// <summary>
        /// 创建账单对应的操作日志
        /// </summary>
        /// <param name="billingid">账单ID</param>
        /// <param name="operationtype">操作明细类型：新增、修改、删除、业务操作日志</param>
        /// <param name="operationstatus">操作状态</param>
        /// <param name="operationname">操作名称</param>
        /// <param name="operationlog">操作日志</param>
        public billing_operation BillingOperation(string billingid, string operationtype, string operationstatus, string operationname, string operationlog)
        {
            // The billing counterpart of BuildOperation, returned unsaved; an empty status falls
            // back to its own resource key.
            var loginUser = UserContext.GetLoginUser();
            var _model = new billing_operation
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
            if (_model.OPERATION_LOG.Length > 200)
            {
                _model.OPERATION_LOG = _model.OPERATION_LOG.Substring(0, 200);
            }
            return _model;
        }


        /// <summary>
        /// 返回筛选后，满足条件的货主设置（如果都不满足，返回空）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="unity"></param>
        /// <param name="model"></param>
        /// <param name="opsettinglist"></param>
        /// <returns></returns>
        public owner_inv_setting ReturnSettngFilter<T>(IWmsWorkContext unity, T model, List<owner_inv_setting> opsettinglist) where T : class
        {
            var _csuFilter = unity.Resolve<CrudRepository<owner_inv_setting_filter>>();
            // A setting without EXECUTE_SEQ_NO is ranked with the value 1.
            int maxInt = 1;
            var invGid = opsettinglist.Select(s => s.INV_PS_GUID).ToList();
            // All filters of all candidate settings come from one query, in a single page of up to
            // 99999 rows.
            SearchParameters searchPara = new SearchParameters();
            searchPara.PageInfo.PageSize = 99999;
            searchPara.QueryModel.Items.Add(new ConditionItem
            {
                Field = "INV_PS_GUID",
                Method = QueryMethod.Contains,
                Value = invGid.ToArray()
            });
            var allfilterlist = _csuFilter.GetByPage(searchPara, "").ToList();
            //筛选条件
            if (allfilterlist == null || allfilterlist.Count == 0)
            {
                allfilterlist = new List<owner_inv_setting_filter>();
            }
            var templist = new List<TempSettingFilter<owner_inv_setting>>();

            int intTemp = 0;
            // intTemp is each setting's position in opsettinglist, counted whether or not the
            // setting matches.
            foreach (var item in opsettinglist)
            {
                var temp = new TempSettingFilter<owner_inv_setting>()
                {
                    ExecSeqNO = item.EXECUTE_SEQ_NO ?? (decimal)maxInt,
                    SettingModel = item,
                    MaxInt = intTemp
                };
                //有筛选条件的
                var tempFilter = allfilterlist.Where(w => w.INV_PS_GUID == item.INV_PS_GUID).ToList();
                // Only settings that have filters can match. The model is wrapped in a one-item
                // list so that the filters' search query can run over it in memory.
                if (tempFilter.Any())
                {
                    List<T> list = new List<T>();
                    list.Add(model);

                    var queryTemp = tempFilter.ToRuleSetValue().SelectMany(n => n.AdjustSpecailOp())
                        .ToSearchQuery();
                    var exitModel = list.AsQueryable().Where(queryTemp, "");

                    if (exitModel.Any())
                    {
                        temp.SettingModel = item;
                        templist.Add(temp);
                    }
                }
                intTemp++;
            }
            // With no match, the setting with the lowest EXECUTE_SEQ_NO is returned, with null
            // values sorting first; the result is null only when opsettinglist is empty.
            if (templist.Count > 0)
            {
                // The highest position wins, which is the last matching setting in opsettinglist
                // order. Positions are unique, so ExecSeqNO never decides.
                return templist.OrderByDescending(o => o.MaxInt).ThenBy(t => t.ExecSeqNO).FirstOrDefault().SettingModel;

            }
            else
            {
                //返回第一条
                return opsettinglist.OrderBy(o => o.EXECUTE_SEQ_NO).FirstOrDefault();

            }
        }
        #region 分配公共方法
        /// <summary>
        /// Checks the rule, then returns AllocateDetailMethod's result, a dictionary from each rule
        /// line to its SQL text, typed as object.
        /// </summary>
        public object PublicAllocateFunc(string ALLOCATE_RULE_ID, object allocateData, decimal SurplusQty, IWmsWorkContext unity, UnitOfWork<WMS7.Model.Models.scmwmsContext> _unitofWork, string userID = "", Dictionary<string, List<string>> dicLogBusinessList = null, string busID = "")
        {
            if (string.IsNullOrEmpty(ALLOCATE_RULE_ID))
            {
                throw new BusinessException(C.R("Inv_000035"));
            }
            
            allocate_rule _allocateRule = CacheMethod.GetAllocateRule(ALLOCATE_RULE_ID, unity);
            object result;
            // The rule must exist and have IS_ACTIVE set to Y; any other value fails.
            if (_allocateRule != null && _allocateRule.IS_ACTIVE.Equals("Y"))
            {
                try
                {
                    result = AllocateDetailMethod(ALLOCATE_RULE_ID, allocateData, SurplusQty, unity, _unitofWork, userID, dicLogBusinessList, busID);                   
                }
                catch (Exception ex)
                {
                    // Any exception is rethrown as a BusinessException that carries only its
                    // message.
                    throw new BusinessException(ex.Message);
                }
            }
            else
            {
                throw new BusinessException(C.R("Inv_000036"));
            }           
            return result;
        }

        /// <summary>
        /// 根据规则明细取sql
        /// </summary>
        /// <param name="ALLOCATE_RULE_ID"></param>
        private Dictionary<allocate_rule_detail, string> AllocateDetailMethod(string ALLOCATE_RULE_ID, object allocateData, decimal SurplusQty, IWmsWorkContext unity, UnitOfWork<WMS7.Model.Models.scmwmsContext> _unitofWork, string userID = "", Dictionary<string, List<string>> dicLogBusinessList = null, string busID = "")
        {
            var resultDic = new Dictionary<allocate_rule_detail, string>();
            // Without a log dictionary, a new one is made under a fresh busID. A supplied
            // dictionary must already contain busID, because entries are added through
            // dicLogBusinessList[busID].
            if (dicLogBusinessList == null)
            {
                dicLogBusinessList = new Dictionary<string, List<string>>();
                busID = Guid.NewGuid().ToString("N");
                dicLogBusinessList.Add(busID, new List<string>());
            }
            SCM.RoleManage.DTO.WHConfigQueryDTO whConfig = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            // Upper-cased for the Oracle comparison in the forced-matching date clauses.
            var databaseType = whConfig.WH_DATABASE_TYPE.ToUpper();
            if (string.IsNullOrEmpty(ALLOCATE_RULE_ID))
            {
                throw new BusinessException(C.R("Inv_000035"));
            }
            // The filters are read from allocateData by field name, so any object with these names
            // works; RECEIPT_LINE_ID is read with the flag true and the others with false.
            string LOC = CommonMethod.GetModelFieldValue(allocateData, "LOC", false);
            string LPN_ID = CommonMethod.GetModelFieldValue(allocateData, "LPN_ID", false);
            string CASE_ID = CommonMethod.GetModelFieldValue(allocateData, "CASE_ID", false);
            string RECEIPT_ID = CommonMethod.GetModelFieldValue(allocateData, "RECEIPT_ID", false);
            string RECEIPT_LINE_ID = CommonMethod.GetModelFieldValue(allocateData, "RECEIPT_LINE_ID", true);
            string VENDOR_ID = CommonMethod.GetModelFieldValue(allocateData, "VENDOR_ID", false);
            string KEY_LOT = CommonMethod.GetModelFieldValue(allocateData, "KEY_LOT", false);
            string LOT = CommonMethod.GetModelFieldValue(allocateData, "LOT", false);
            //分配策略行
            var allocate_rule_detailList = CacheMethod.GetAllocateRuleDetailList(ALLOCATE_RULE_ID, unity).OrderBy(o => o.EXECUTE_SEQ_NO);
            if (allocate_rule_detailList == null || allocate_rule_detailList.ToList().Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Inv_000037"));
            }
            dicLogBusinessList[busID].Add($"{C.R("Inv_000038")}:{allocate_rule_detailList.Count()}{C.R("Inv_000039")}");
            StringBuilder sbLog = new StringBuilder();
            #region 生成策略SQL设定

            // These inventory and lot conditions are built once and shared by every rule line.
            // Each value is escaped and quoted, and sbLog collects a readable copy.
            string strLotSql = "";//库存相关条件SQL
            // LOC, LPN_ID and CASE_ID are tested with CommonMethod.CheckIsNull, the other fields
            // with IsNullOrEmpty.
            if (!CommonMethod.CheckIsNull(LOC))
            {
                strLotSql += $" AND INV_LOT_LOC_LPN_CASE.LOC = '{EscapeSqlValue(LOC)}' ";
                sbLog.Append($"{C.R("CustomsDeclaration_000038")}{LOC};");
            }
            if (!CommonMethod.CheckIsNull(LPN_ID))
            {
                strLotSql += $" AND INV_LOT_LOC_LPN_CASE.LPN_ID = '{EscapeSqlValue(LPN_ID)}' ";
                sbLog.Append($"LPN:{LPN_ID};");
            }
            if (!CommonMethod.CheckIsNull(CASE_ID))
            {
                strLotSql += $" AND INV_LOT_LOC_LPN_CASE.CASE_ID = '{EscapeSqlValue(CASE_ID)}' ";
                sbLog.Append($"{C.R("Inv_000040")}{CASE_ID};");
            }
            if (!string.IsNullOrEmpty(RECEIPT_ID))
            {
                strLotSql += $" AND LOT_ATTRIBUTE.RECEIPT_ID = '{EscapeSqlValue(RECEIPT_ID)}' ";
                sbLog.Append($"{C.R("Inbound_000227")}{RECEIPT_ID};");
            }
            if (!string.IsNullOrEmpty(RECEIPT_LINE_ID))
            {
                strLotSql += $" AND LOT_ATTRIBUTE.RECEIPT_LINE_ID = '{EscapeSqlValue(RECEIPT_LINE_ID)}' ";
                sbLog.Append($"{C.R("Inv_000041")}{RECEIPT_LINE_ID};");
            }
            if (!string.IsNullOrEmpty(VENDOR_ID))
            {
                strLotSql += $" AND LOT_ATTRIBUTE.VENDOR_ID = '{EscapeSqlValue(VENDOR_ID)}' ";
                sbLog.Append($"{C.R("Inv_000042")}{VENDOR_ID};");
            }
            if (!string.IsNullOrEmpty(KEY_LOT))
            {
                strLotSql += $" AND INV_LOT_LOC_LPN_CASE.KEY_LOT = '{EscapeSqlValue(KEY_LOT)}' ";
                sbLog.Append($"{C.R("Inv_000043")}{KEY_LOT};");
            }
            if (!string.IsNullOrEmpty(LOT))
            {
                strLotSql += $" AND INV_LOT_LOC_LPN_CASE.LOT = '{EscapeSqlValue(LOT)}' ";
                sbLog.Append($"{C.R("Inv_000044")}{LOT};");
            }
            object ConvertLotModel = allocateData;
            string PRODUCE_DATE = CommonMethod.GetModelFieldValue(allocateData, "PRODUCE_DATE", false);//生产日期
            if (!string.IsNullOrEmpty(PRODUCE_DATE))
            {
                // The given produce date is a lower bound and the expire date below is an upper
                // bound; both are compared as quoted text.
                strLotSql += $" AND LOT_ATTRIBUTE.PRODUCE_DATE >= '{EscapeSqlValue(PRODUCE_DATE)}' ";
                sbLog.Append($"{C.R("Inv_000045")}{PRODUCE_DATE};");
            }
            string EXPIRE_DATE = CommonMethod.GetModelFieldValue(allocateData, "EXPIRE_DATE", false);//失效日期
            if (!string.IsNullOrEmpty(EXPIRE_DATE))
            {
                strLotSql += $" AND LOT_ATTRIBUTE.EXPIRE_DATE <= '{EscapeSqlValue(EXPIRE_DATE)}' ";
                sbLog.Append($"{C.R("Inv_000046")}{EXPIRE_DATE};");
            }
            string EXTERNAL_LOT = CommonMethod.GetModelFieldValue(allocateData, "EXTERNAL_LOT", false);
            if (!string.IsNullOrEmpty(EXTERNAL_LOT))
            {
                strLotSql += $" AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{EscapeSqlValue(EXTERNAL_LOT)}' ";
                sbLog.Append($"{C.R("Inv_000047")}{EXTERNAL_LOT};");
            }
            string SKU_PROPERTY = CommonMethod.GetModelFieldValue(allocateData, "SKU_PROPERTY", false);
            if (!string.IsNullOrEmpty(SKU_PROPERTY))
            {
                strLotSql += $" AND LOT_ATTRIBUTE.SKU_PROPERTY = '{EscapeSqlValue(SKU_PROPERTY)}' ";
                sbLog.Append($"{C.R("Inbound_000080")}{SKU_PROPERTY};");
            }

            // The lot attribute equalities from GetLotAttrSql come first, then the fields above.
            // GetLotAttrSql also adds its pairs to sbLog before sbLog is logged.
            string tempStr = GetLotAttrSql(ConvertLotModel, "LOT_ATTRIBUTE", unity, sbLog) + strLotSql;
            if (!string.IsNullOrEmpty(sbLog.ToString()))
            {
                dicLogBusinessList[busID].Add($"{C.R("Inv_000048")}{sbLog.ToString()}");
            }
            foreach (var detailModel in allocate_rule_detailList)
            {
                StringBuilder LOGcondition = new StringBuilder();
                LOGcondition.Append(string.Format(C.R("Inv_000049"), detailModel.ALLOCATE_STRATEGY_ID));
                string condition = "";//分配查询temp条件
                StringBuilder LogWretch = new StringBuilder();//分配查询日志
                StringBuilder LogForce = new StringBuilder();//匹配关系日志
                #region   替换参数
                // FORCED_MATCHING lists fields that must match even when empty. For each listed
                // field that the data leaves empty, the lot column must be empty or null. With
                // VENDOR_ID,LOT_ATTR01 and neither set, two such clauses are added; values that
                // are set are already matched by the shared conditions.
                if (!string.IsNullOrEmpty(detailModel.FORCED_MATCHING))
                {
                    foreach (var item in detailModel.FORCED_MATCHING.Split(',').ToList())
                    {
                        var value = CommonMethod.GetModelFieldValue(ConvertLotModel, item, false);
                        if (item.StartsWith("LOT_ATTR") && string.IsNullOrEmpty(value))
                        {
                            LogForce.Append($" AND (LOT_ATTRIBUTE.{item} = '' OR LOT_ATTRIBUTE.{item} IS NULL)");
                            sbLog.Append(C.R("Inv_000050"));
                        }
                        if (item == "VENDOR_ID" && string.IsNullOrEmpty(VENDOR_ID))
                        {
                            LogForce.Append("  AND ( LOT_ATTRIBUTE.VENDOR_ID = '' OR LOT_ATTRIBUTE.VENDOR_ID IS NULL)");
                            sbLog.Append(C.R("Inv_000051"));
                        }
                        if (item == "EXTERNAL_LOT" && string.IsNullOrEmpty(EXTERNAL_LOT))
                        {
                            LogForce.Append(" AND (LOT_ATTRIBUTE.EXTERNAL_LOT = '' OR LOT_ATTRIBUTE.EXTERNAL_LOT IS NULL)");
                            sbLog.Append(C.R("Inv_000052"));
                        }
                        if (item == "PRODUCE_DATE" && string.IsNullOrEmpty(PRODUCE_DATE))
                        {
                            // An empty date matches either null or the minimum date; for Oracle,
                            // the minimum date goes through to_date.
                            if (databaseType.Equals(ResolveName.ExecuteSql_Oracle))
                            {
                                LogForce.Append($" AND (LOT_ATTRIBUTE.PRODUCE_DATE = to_date('{DateTime.MinValue}','yyyy/MM/dd HH24:mi:ss') OR LOT_ATTRIBUTE.PRODUCE_DATE IS NULL)");
                            }
                            else
                            {
                                LogForce.Append($" AND (LOT_ATTRIBUTE.PRODUCE_DATE = '{DateTime.MinValue}' OR LOT_ATTRIBUTE.PRODUCE_DATE IS NULL)");
                            }
                            sbLog.Append(C.R("Inv_000053"));
                        }
                        if (item == "EXPIRE_DATE" && string.IsNullOrEmpty(EXPIRE_DATE))
                        {
                            if (databaseType.Equals(ResolveName.ExecuteSql_Oracle))
                            {
                                LogForce.Append($" AND (LOT_ATTRIBUTE.EXPIRE_DATE = to_date('{DateTime.MinValue}','yyyy/MM/dd HH24:mi:ss') OR LOT_ATTRIBUTE.EXPIRE_DATE IS NULL)");
                            }
                            else
                            {
                                LogForce.Append($" AND (LOT_ATTRIBUTE.EXPIRE_DATE <= '{DateTime.MinValue}' OR LOT_ATTRIBUTE.EXPIRE_DATE IS NULL)");
                            }
                            sbLog.Append(C.R("Inv_000053"));
                        }
                    }
                }
                #endregion
                // The log for each line starts with the location filter, even when LOC is empty.
                LogWretch.Append(string.Format(C.R("Inv_000054"), LOC));
                if (!string.IsNullOrEmpty(detailModel.ZONE_ID))
                {
                    // Comma lists from the rule line become quoted IN lists, skipping empty
                    // entries: Z1,,Z2 gives 'Z1','Z2'.
                    var strZones = "'" + string.Join("','", detailModel.ZONE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    condition += $" AND LOCATION.ZONE_ID IN ({strZones}) ";
                    LogWretch.Append(string.Format(C.R("Inv_000055"), strZones));
                }
                if (!string.IsNullOrEmpty(detailModel.LOC_ABC_SC))
                {
                    var strLoc_Abc_Sc = "'" + string.Join("','", detailModel.LOC_ABC_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    condition += $" AND LOCATION.LOC_ABC_SC IN ({strLoc_Abc_Sc}) ";
                    LogWretch.Append(string.Format(C.R("Inv_000056"), strLoc_Abc_Sc));
                }
                if (!string.IsNullOrEmpty(detailModel.LOC_CATEGORY_SC))
                {
                    var strLoc_Category_SC = "'" + string.Join("','", detailModel.LOC_CATEGORY_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    condition += $" AND LOCATION.LOC_CATEGORY_SC IN ({strLoc_Category_SC}) ";
                    LogWretch.Append(string.Format(C.R("Inv_000057"), strLoc_Category_SC));
                }
                if (!string.IsNullOrEmpty(detailModel.LOC_FLAG))
                {
                    var strLoc_Flag = "'" + string.Join("','", detailModel.LOC_FLAG.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    condition += $" AND LOCATION.LOC_FLAG IN ({strLoc_Flag}) ";
                    LogWretch.Append($"LOC_FLAG:{strLoc_Flag}");
                }
                if (!string.IsNullOrEmpty(detailModel.LOC_HANDLING_SC))
                {
                    var strLoc_Handling_SC = "'" + string.Join("','", detailModel.LOC_HANDLING_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    condition += $" AND LOCATION.LOC_HANDLING_SC IN ({strLoc_Handling_SC}) ";
                    LogWretch.Append(string.Format(C.R("Inv_000058"), strLoc_Handling_SC));
                }
                if (!string.IsNullOrEmpty(detailModel.LOC_USAGE_SC))
                {
                    var strLoc_Usage_SC = "'" + string.Join("','", detailModel.LOC_USAGE_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    condition += $" AND LOCATION.LOC_USAGE_SC IN ({strLoc_Usage_SC}) ";
                    LogWretch.Append(string.Format(C.R("Inv_000059"), strLoc_Usage_SC));
                }
                if (!string.IsNullOrEmpty(detailModel.LPN_TYPE_SC))
                {
                    var strLpn_Type_SC = "'" + string.Join("','", detailModel.LPN_TYPE_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlValue).ToArray()) + "'";
                    condition += $" AND LOCATION.LPN_TYPE_SC IN ({strLpn_Type_SC}) ";
                    LogWretch.Append(string.Format(C.R("Inv_000060"), strLpn_Type_SC));
                }
                if (!string.IsNullOrEmpty(detailModel.IS_MIXLOT))
                {
                    condition += $" AND LOCATION.IS_MIXLOT = '{EscapeSqlValue(detailModel.IS_MIXLOT)}' ";
                    LogWretch.Append(string.Format(C.R("Inv_000061"), detailModel.IS_MIXLOT));
                }
                if (!string.IsNullOrEmpty(detailModel.IS_MIXSKU))
                {
                    condition += $" AND LOCATION.IS_MIXSKU = '{EscapeSqlValue(detailModel.IS_MIXSKU)}' ";
                    LogWretch.Append(string.Format(C.R("Inv_000062"), detailModel.IS_MIXSKU));
                }
                // The location filter log is written before the condition, strategy and rotation
                // log of the same line.
                dicLogBusinessList[busID].Add(LogWretch.ToString());
                // ORDER_INV_DIFF_SC is appended after the free quantity minus SurplusQty. With 100
                // in stock, 20 allocated, 10 held, nothing picked, put away or taken up, and
                // SurplusQty 30, the expression is 40, which is then compared using the rule's
                // text.
                if (!string.IsNullOrEmpty(detailModel.ORDER_INV_DIFF_SC))
                {
                    condition += $" AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY - {SurplusQty}) {detailModel.ORDER_INV_DIFF_SC}";
                    LOGcondition.Append($"{C.R("Inv_000063")}{detailModel.ORDER_INV_DIFF_SC};");
                }
                if (!string.IsNullOrEmpty(detailModel.CONSTRAINT_ID))
                {
                    LOGcondition.Append($"{C.R("Inv_000064")}{detailModel.CONSTRAINT_ID};");
                    // The constraint's CONSTRAINT_SQL is appended as stored; a missing constraint
                    // or empty text adds nothing.
                    var constraintModel = CacheMethod.GetConstraint(detailModel.CONSTRAINT_ID, unity);
                    string condition_constraints = (constraintModel == null || string.IsNullOrEmpty(constraintModel.CONSTRAINT_SQL)) ? "" : constraintModel.CONSTRAINT_SQL;
                    condition += condition_constraints;
                }
                var STRATEGY_id_ORDER_BY = "";

                var rotationID_ORDER_BY = "";
                var surplusqty = SurplusQty;
                #region 分配策略
                if (!string.IsNullOrEmpty(detailModel.ALLOCATE_STRATEGY_ID))
                {
                    LOGcondition.Append($"{C.R("Inv_000065")}{detailModel.ALLOCATE_STRATEGY_ID}");
                    var strategymodel = CacheMethod.GetAllocateStrategy(detailModel.ALLOCATE_STRATEGY_ID, unity);
                    if (strategymodel != null && !string.IsNullOrEmpty(strategymodel.ORDER_BY))
                    {
                        // @ALLOCATEDQTY in the strategy's ORDER_BY is replaced by SurplusQty, so
                        // with 30 it becomes 30. The replacement is written into the model that
                        // GetAllocateStrategy returned.
                        if (strategymodel.ORDER_BY.Contains("@ALLOCATEDQTY"))
                        {
                            strategymodel.ORDER_BY = strategymodel.ORDER_BY.Replace("@ALLOCATEDQTY", surplusqty.ToString());
                        }
                        STRATEGY_id_ORDER_BY = strategymodel.ORDER_BY;
                    }
                    if (strategymodel != null && !string.IsNullOrEmpty(strategymodel.CONDITION_SQL))
                    {
                        // The strategy's CONDITION_SQL joins the WHERE conditions as stored.
                        condition += strategymodel.CONDITION_SQL;
                    }
                }
                #endregion 分配策略
                #region 旋转规则
                // The rotation rule comes from the data, otherwise from the SKU rule under
                // SKU_OWNER_ID (which falls back to OWNER_ID), otherwise from the owner. It is
                // looked up again for every rule line.
                string ROTATION_RULE_ID = CommonMethod.GetModelFieldValue(allocateData, "ROTATION_RULE_ID", false);
                string OWNER_ID = CommonMethod.GetModelFieldValue(allocateData, "OWNER_ID", false);
                string SKU_OWNER_ID = CommonMethod.GetModelFieldValue(allocateData, "SKU_OWNER_ID", false);
                if (string.IsNullOrEmpty(SKU_OWNER_ID))
                {
                    SKU_OWNER_ID = OWNER_ID;
                }
                string SKU_ID = CommonMethod.GetModelFieldValue(allocateData, "SKU_ID", false);
                if (string.IsNullOrEmpty(ROTATION_RULE_ID))
                {
                    //从sku中取得
                    if (!string.IsNullOrEmpty(SKU_OWNER_ID) && !string.IsNullOrEmpty(SKU_ID))
                    {
                        var sku_rule_crud = unity.Resolve<CrudRepository<WMS7.Model.Models.sku_rule>>();
                        var sku_rule_model = sku_rule_crud.GetByID(SKU_OWNER_ID, SKU_ID);
                        if (sku_rule_model != null && !string.IsNullOrEmpty(sku_rule_model.ROTATION_RULE_ID))
                        {
                            ROTATION_RULE_ID = sku_rule_model.ROTATION_RULE_ID;
                        }
                    }
                    if (string.IsNullOrEmpty(ROTATION_RULE_ID))
                    {
                        //从货主中取得
                        var owner_crud = unity.Resolve<CrudRepository<WMS7.Model.Models.owner>>();
                        var owner_model = owner_crud.GetByID(OWNER_ID);
                        if (owner_model != null && !string.IsNullOrEmpty(owner_model.ROTATION_RULE_ID))
                        {
                            ROTATION_RULE_ID = owner_model.ROTATION_RULE_ID;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(ROTATION_RULE_ID))
                {
                    LOGcondition.Append($"{C.R("Inv_000066")}{ROTATION_RULE_ID}");
                    // CommonMethod.RotationRuleList2Sql turns the rotation rule's detail rows into
                    // ORDER BY text.
                    rotationID_ORDER_BY = CommonMethod.RotationRuleList2Sql(CacheMethod.GetRotationRuleDetailList(ROTATION_RULE_ID, unity));
                }
                #endregion
                // With both orderings, IS_ALLOCATE_STRATEGY_FIRST set to Y puts the strategy's
                // ordering first, and any other value puts the rotation's first. With one
                // ordering, only that one is used; with neither, there is no ORDER BY. ORDER BY
                // ends condition, so every WHERE fragment must be appended before this point.
                if (!string.IsNullOrEmpty(STRATEGY_id_ORDER_BY) && !string.IsNullOrEmpty(rotationID_ORDER_BY))
                {
                    if (!string.IsNullOrEmpty(detailModel.IS_ALLOCATE_STRATEGY_FIRST) && detailModel.IS_ALLOCATE_STRATEGY_FIRST.Equals("Y"))
                    {
                        LOGcondition.Append($"{C.R("Inv_000067")}");
                        var orderby = $"{STRATEGY_id_ORDER_BY},{rotationID_ORDER_BY}";
                        if (!orderby.Equals(","))
                            condition += $" ORDER BY {orderby}";
                    }
                    else
                    {
                        var orderby = $"{rotationID_ORDER_BY},{STRATEGY_id_ORDER_BY}";
                        if (!orderby.Equals(","))
                            condition += $" ORDER BY {orderby}";
                    }
                }
                else if (string.IsNullOrEmpty(STRATEGY_id_ORDER_BY) && !string.IsNullOrEmpty(rotationID_ORDER_BY))
                {
                    condition += $" ORDER BY {rotationID_ORDER_BY}";
                }
                else if (!string.IsNullOrEmpty(STRATEGY_id_ORDER_BY) && string.IsNullOrEmpty(rotationID_ORDER_BY))
                {
                    condition += $" ORDER BY {STRATEGY_id_ORDER_BY}";
                }
                // Each rule line adds two log entries: its location filters, then its condition,
                // strategy and rotation.
                dicLogBusinessList[busID].Add(LOGcondition.ToString());
                // The full condition is the lot conditions, then forced matching, then the
                // location and strategy conditions with the ordering. DBSql.GetOutBoundSql builds
                // the SQL text for this owner and SKU, and the text is stored, not run.
                var resultSql = DBSql.GetOutBoundSql("GETMANUALALLOCATE",_unitofWork.DataContext.Database, OWNER_ID, SKU_ID, tempStr + LogForce.ToString() + condition);
                resultDic.Add(detailModel, resultSql);

            }
            #endregion
            return resultDic;

        }

        /// <summary>
        /// 根据模型生成批次属性尾缀
        /// </summary>
        /// <param name="objmodel"></param>
        /// <param name="alphaprefix"></param>
        /// <param name="strCondition"></param>
        /// <returns></returns>
        public string GetLotAttrSql(object objmodel, string alphaprefix, Quantum.Framework.IWmsWorkContext unity, StringBuilder strCondition = null)
        {
            // Every property with LOT_ATTR in its name, except TO_LOT_ATTR ones, becomes an
            // equality on alphaprefix, with any FROM_ prefix dropped. FROM_LOT_ATTR03 = X with
            // alphaprefix LOT_ATTRIBUTE gives " AND LOT_ATTRIBUTE.LOT_ATTR03 = 'X'". A null model
            // gives an empty string.
            string ConvertLotStr = "";
            if (strCondition == null)
            {
                strCondition = new StringBuilder();
            }
            if (objmodel != null)
            {
                Type ConvertLOTType = objmodel.GetType();
                PropertyInfo[] fields = ConvertLOTType.GetProperties();
                foreach (var item in fields)
                {
                    if (item.Name.Contains("LOT_ATTR") && !item.Name.Contains("TO_LOT_ATTR"))
                    {
                        string tempName = item.Name;
                        if (item.Name.Contains("FROM_LOT_ATTR"))
                        {
                            tempName = item.Name.Replace("FROM_", "");
                        }
                        var value = item.GetValue(objmodel);
                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                        {
                            ConvertLotStr += $" AND {alphaprefix}.{tempName} = '{EscapeSqlValue(value.ToString())}'";
                            // Log pairs are written back to back with no separator, for example
                            // LOT_ATTR01:ALOT_ATTR02:B.
                            strCondition.AppendFormat("{0}:{1}", item.Name, value.ToString());
                        }
                    }
                }
            }
            return ConvertLotStr;
        }

        /// <summary>
        /// 转义sql字符串常量中的特殊字符
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Null comes back as null, which an interpolated string prints as nothing, so the
            // quoted value becomes ''.
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled before quotes are doubled; reversing the order would double
            // the backslash-free quote escapes incorrectly. Example: a'b\ becomes a''b\\. MySQL
            // treats backslash as an escape inside string literals, so both are needed.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion 分配公共方法
    }

}
