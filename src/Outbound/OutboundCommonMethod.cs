/*
 * Holds per-instance outbound settings that callers set through setter methods, maps DataTable
 * rows onto typed objects by reflection, and refines a shipping order status for the loading step.
 * Mapping runs in three stages: GetColumnType pairs each column with a property type,
 * GetColumnNames<T> with GetKey keeps only the columns whose name and type match a property
 * exactly, and DataTableToList fills one new object per row from those columns. GetValue supplies
 * a default when a cell is DBNull. GetShippingOrderStatus starts from GetShippingOrderStatusOld
 * and only changes a picked result to a loading status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Result.Inbound;
using SCM.WMS7.DTO.DataModel;
using SCM.WMS7.Model.QueryModels; 
using SCM.WMS7.Model.ExtendModels; 
using SCM.WMS7.Service.Contract.ServiceMethod;
using Quantum.Framework;
using Quantum.ServiceModel;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库通用类
    /// </summary>
    public partial class OutboundCommonMethod : BaseService
    {
        private IWmsWorkContext _unity;
        /// <summary>
        /// Stores the work context, which AutoFillModelData passes on to
        /// CommonMethod.AutoFillModelData.
        /// </summary>
        public OutboundCommonMethod(IWmsWorkContext unity)
        {
            this._unity = unity;
        }

        /// <summary>
        /// Starts as true and changes only through SetIsWriteOperation.
        /// </summary>
        private bool _isWriteOperation = true;

        /// <summary>
        /// 【谨慎使用】：该方法确保只有入库的地方可以修改存储区的入库时间，其他地方不能修改存储区的入库时间
        /// </summary>
        public void SetIsWriteOperation(bool isWriteOperation)
        {
            _isWriteOperation = isWriteOperation;
        }

        public List<string> FilterLocIds { get; set; }
        /// <summary>
        /// 设置指定的轮检规则，因核对盘点中，即使商品的轮检规则配置有轮柜，也不能使用
        /// </summary>
        private string rotationRuleId = null;
        public void SetAssignRotationRule(string rotationRuleId)
        {
            this.rotationRuleId = rotationRuleId;
        }

        /// <summary>
        /// 批次模板
        /// </summary>
        private string lotTemplateId = null;
        public void SetLotTemplateId(string lotTemplateId)
        {
            this.lotTemplateId = lotTemplateId;
        }

        /// <summary>
        /// Runs the shared fill with the stored work context first, then the base class fill on the
        /// same object.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true, null);

            base.AutoFillModelData((object)oraModel);
        }

        /// <summary>
        /// 获取货主及货品相关数据
        /// </summary>
        private CacheOwnerInfo _cacheOwnerInfo = null;

        /// <summary>
        /// 获取货品规则行相关数据
        /// </summary>
        private CacheRuleInfo _cacheRuleInfo = null;


        /// <summary>
        /// 出库相关数据
        /// </summary>
        private ShippingOrderRelatedData _relatedData = null;


        /// <summary>
        /// 规则过滤器
        /// </summary>
        private IDataFilter<allocate_rule_detail> ruleFilterProcess = null;
        /// <summary>
        /// 将DataTable转List
        /// </summary>
        public List<T> DataTableToList<T>(DataTable Dt) where T : new()
        {
            // A null or row-less table gives an empty list, not null.
            if (Dt == null || Dt.Rows.Count == 0)
            {
                return new List<T>();
            }
            PropertyInfo[] myPropertyInfo = typeof(T).GetProperties();
            Hashtable table = this.GetColumnType<T>((Dt.Columns));
            // The list holds one entry per property in reflection order; properties with no
            // matching column get a null entry, so the lookup below skips them.
            IList<string> columNameList = this.GetColumnNames<T>(table);
            List<T> tArray = new List<T>();
            T t = default(T);
            foreach (DataRow myDataRow in Dt.Rows)
            {
                t = new T();
                foreach (PropertyInfo myField in myPropertyInfo)
                {
                    // The match is exact and case-sensitive. A property Id and a column ID pass
                    // the lowercase Contains test in GetColumnType but fail here, so they are not
                    // mapped.
                    var colName = columNameList.Where(w => w == myField.Name).FirstOrDefault();
                    if (colName != null)
                    {
                        if (!myDataRow[colName].Equals(DBNull.Value) && myDataRow[colName] != null)
                        {
                            // The cell is turned into text and parsed again, so Convert.ToDateTime
                            // and decimal.Parse follow the current culture's formats.
                            if (myField.PropertyType == typeof(DateTime) || myField.PropertyType == typeof(DateTime?))
                            {
                                myField.SetValue(t, Convert.ToDateTime(myDataRow[colName].ToString()));
                            }
                            else if (myField.PropertyType == typeof(decimal) || myField.PropertyType == typeof(decimal?))
                            {
                                myField.SetValue(t, decimal.Parse(myDataRow[colName].ToString()));
                            }
                            else if (myField.PropertyType == typeof(int) || myField.PropertyType == typeof(int?))
                            {
                                myField.SetValue(t, int.Parse(myDataRow[colName].ToString()));
                            }
                            else if (myField.PropertyType.IsAssignableFrom(typeof(string)))
                            {
                                myField.SetValue(t, myDataRow[colName].ToString());
                            }
                            else
                            {
                                // For nullable targets the conversion goes to the underlying type,
                                // so a bool? property gets a plain bool value.
                                myField.SetValue(t, Convert.ChangeType(myDataRow[colName], Nullable.GetUnderlyingType(myField.PropertyType) ?? myField.PropertyType));
                            }
                        }
                        else
                        {
                            // A DBNull cell gets a default: 0 for numbers, "" for string, the
                            // default DateTime, false for bool. Nullable and unlisted types get
                            // null.
                            myField.SetValue(t, GetValue(myField.PropertyType, ""));
                        }
                    }
                }
                tArray.Add(t);
            }
            return tArray;
        }
        private Hashtable GetColumnType<T>(DataColumnCollection dcc)
        {
            if (dcc == null || dcc.Count == 0)
            {
                // A column-less table makes this return null, not an empty table.
                return null;
            }
            IList<string> columNameList = GetColumnNames(dcc);
            PropertyInfo[] myPropertyInfo = typeof(T).GetProperties();
            Hashtable columNameTable = new Hashtable();
            foreach (PropertyInfo myProperty in myPropertyInfo)
            {
                foreach (string dbName in columNameList)
                {
                    // The test is a lowercase substring check, so column ORDER_ID matches both a
                    // property ORDER_ID and a property ID. It is not an exact name match.
                    if (dbName.ToLower().Contains(myProperty.Name.ToLower()))
                    {
                        // Only the first property that matches a column sets its type string. If
                        // ID comes before ORDER_ID, column ORDER_ID holds ID's type, and GetKey
                        // then rejects ORDER_ID when the two types differ.
                        if (!columNameTable.Contains(dbName))
                        {
                            columNameTable.Add(dbName, myProperty.PropertyType.ToString());
                        }
                    }
                }
            }
            return columNameTable;
        }

        /// <summary>
        /// 获取DataSet中的所有列名
        /// </summary>
        private IList<string> GetColumnNames(DataColumnCollection dcc)
        {
            IList<string> nameList = new List<string>();
            foreach (DataColumn dc in dcc)
            {
                nameList.Add(dc.ColumnName);
            }
            return nameList;
        }

        /// <summary>
        /// 获取实体中的所有属性对应的DataSet中的属性名
        /// </summary>
        private IList<string> GetColumnNames<T>(Hashtable hh)
        {
            PropertyInfo[] myPropertyInfo = typeof(T).GetProperties();
            IList<string> columNameList = new List<string>();
            foreach (PropertyInfo myProperty in myPropertyInfo)
            {
                // Adds GetKey's result even when it is null, so this list always has exactly one
                // entry per property.
                columNameList.Add(GetKey(myProperty.Name, myProperty.PropertyType.ToString(), hh));
            }
            return columNameList;
        }
        /// <summary>
        /// 得到哈希表中的键值
        /// </summary>
        /// <param name="val">哈希表中的值</param>
        private string GetKey(string name, string val, Hashtable tb)
        {
            foreach (DictionaryEntry de in tb)
            {
                // Both the column name and the stored type string must equal the property's,
                // case-sensitively.
                if (de.Value.ToString() == val && name == de.Key.ToString())
                {
                    return de.Key.ToString();
                }
            }
            return null;
        }
        /// <summary>
        /// 检查类型
        /// </summary>
        private object GetValue(Type type, string value)
        {
            object obj = null;
            // The switch compares full type names, so Nullable types such as
            // System.Nullable`1[System.Int32] hit no case and return null.
            switch (type.ToString())
            {
                case "System.Int32":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = 0;
                    }
                    else
                    {
                        obj = Convert.ToInt32(value);
                    }
                    break;
                case "System.Int64":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = 0L;
                    }
                    else
                    {
                        obj = Convert.ToInt64(value);
                    }
                    break;
                case "System.String":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = "";
                    }
                    else
                    {
                        obj = value.Trim();
                    }
                    break;
                case "System.Decimal":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = 0.0M;
                    }
                    else
                    {
                        obj = Convert.ToDecimal(value);
                    }
                    break;
                case "System.Double":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = 0.0;
                    }
                    else
                    {
                        obj = Convert.ToDouble(value);
                    }
                    break;
                case "System.Single":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = 0.0f;
                    }
                    else
                    {
                        obj = Convert.ToSingle(value);
                    }
                    break;
                case "System.Boolean":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = false;
                    }
                    else
                    {
                        // Any non-empty text gives true, including the text "false".
                        obj = true;
                    }
                    break;
                case "System.DateTime":
                    if (string.IsNullOrEmpty(value))
                    {
                        obj = new DateTime();
                    }
                    else
                    {
                        string valuestr;

                        // Text containing a dash goes straight to Convert.ToDateTime. Other text
                        // must be exactly eight digits in yyyyMMdd form, or ParseExact throws.
                        if (value.Contains("-"))
                        {
                            valuestr = value;
                        }
                        else
                        {
                            DateTime date = DateTime.ParseExact(value, "yyyyMMdd", null);
                            // Rewrites the yyyyMMdd value as yyyy-MM-dd HH:mm:ss so that
                            // Convert.ToDateTime can read it.
                            valuestr = date.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        obj = Convert.ToDateTime(valuestr);
                    }
                    break;
            }
            return obj;
        }


        public int GetShippingOrderStatus(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, int ExecStep = 0)
        {
            // The base status comes first; the rest of the method can only replace a PartPicked or
            // Picked result.
            var orgStatus = GetShippingOrderStatusOld(unity, relatedData, ExecStep);

            // An ExecStep of 0 means no step was given, so the check runs; any step other than
            // Shipping returns the base status unchanged.
            if (ExecStep == 0 || ExecStep == OrderOptionStep.Shipping)
            {
                //如果拣货在前(判断是否拣货部分完成，以及拣货的状态是否完成)
                if ((orgStatus == OrderStatus.PartPicked || orgStatus == OrderStatus.Picked))
                {
                    //获取 出库流水
                    var allProcess = relatedData.GetAllProcess();
                    //拣货的流水
                    var pickProcess = allProcess.FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == OrderStatus.Picked);

                    if (pickProcess != null)
                    {
                        //查询所有比拣货的流水序号还大的，并且执行状态是已完成或者正在执行的
                        var process = allProcess.FirstOrDefault(n => n.SEQ_NO > pickProcess.SEQ_NO && n.PROCESS_STATUS != ProcessStatus.New && n.EXECUTE_OPSTEP_SC != OrderOptionStep.Shipping);
                        //如果存在，则说明拣货之后发货之前存在其他工序，并且该工序正在执行或已执行
                        if (process != null && process.EXECUTE_OPSTEP_SC == OrderOptionStep.Loading)
                        {
                            //如果装车的流水状态是正在执行，则返回 装车中，否则返回 订单已装车
                            if (process.PROCESS_STATUS == SCM.WMS7.DTO.Enum.ProcessStatus.Processing)
                                return OrderStatus.PartOrderLoading;
                            else
                                return OrderStatus.OrderLoading;
                        }
                    }
                }
            }
            return orgStatus;
        }
    }
}
