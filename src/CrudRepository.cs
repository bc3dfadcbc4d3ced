/*
 * Reads and deletes rows of whichever entity class the Type property names, and also runs raw SQL
 * helpers. Members that need a DbSet resolve DbContext.Set for Type. The field-based queries close
 * the cached FromSqlRaw definition over Type and name the table as the upper-cased class name. The
 * field-based Delete overloads reuse that query, then hand the loaded entities to the context for
 * removal. SqlPrintData runs a template through ExecuteDataTable and reshapes the table into one
 * list of strings per column.
 */
using Microsoft.EntityFrameworkCore;
using MySql.Data.Types;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 通用数据库访问类
    /// </summary>
    public class CrudRepository : CrudRepositoryBase
    {
        /// <summary>
        /// Generic definition of FromSqlRaw, looked up once; Single throws during type
        /// initialization unless the extension class declares exactly one method of that name. Each
        /// query closes it over Type and invokes it as a static method.
        /// </summary>
        internal static readonly MethodInfo _FromSqlRawMethodInfo = typeof(RelationalQueryableExtensions)
                 .GetTypeInfo().GetDeclaredMethods(nameof(RelationalQueryableExtensions.FromSqlRaw))
                 .Single();

        /// <summary>
        /// Entity class that every reflection-based member works on; GetByID, GetByField and all
        /// Delete overloads need it set before they are called.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// 构造函数，传参IDbContextFactory
        /// </summary>
        /// <param name="factory"></param>
        public CrudRepository(IDbContextFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// 得到SQLQuery查询 
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<string> SqlQuery(string sql, params object[] parameters)
        {
            // ToList runs the query at once, so the caller gets a filled list rather than a
            // deferred query.
            return Context.Database.SqlQuery<string>(sql, parameters).ToList();
        }

        /// <summary>
        /// 获取主键单笔数据 
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns></returns>
        public object GetByID(params object[] keyValue)
        {
            // Finds the open generic GetByID among this object's public methods, closes it over
            // Type and passes keyValue as its single array argument; if no such method exists, the
            // result is null rather than an exception.
            return GetType().GetMethods().FirstOrDefault(m => m.Name == nameof(GetByID) && m.IsGenericMethodDefinition)
                ?.MakeGenericMethod(Type)?.Invoke(this, new object[] { keyValue });
        }

        /// <summary>
        /// 列印模板查询语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<PrintData> SqlPrintData(string sql, params object[] parameters)
        {
            List<PrintData> list = new List<PrintData>();

            // The values are bound as parameters where the template writes {0} (or '{0}'); an empty template reads no rows.
            DataTable dt = string.IsNullOrEmpty(sql) ? new DataTable() : ExecuteDataTable(sql, parameters);

            // Column lookup by name, so that each row's value can be formatted by its column's
            // data type.
            Dictionary<string, DataColumn> dictCol = new Dictionary<string, DataColumn>();

            if (dt != null && dt.Columns.Count > 0)
            {
                // Adds one PrintData per column, in the table's column order; every row later adds
                // exactly one entry to each, so every Data list ends with one item per row.
                foreach (DataColumn col in dt.Columns)
                {
                    list.Add(new PrintData
                    {
                        Name = col.ColumnName,
                        Data = new List<string>()
                    });
                    dictCol.Add(col.ColumnName, col);
                }

                if (dt.Rows.Count > 0)
                {
                    PrimitiveTypeCollect PTC = new PrimitiveTypeCollect();

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        foreach (PrintData col in list)
                        {
                            object value = dt.Rows[i][col.Name];
                            // Database nulls stay as null entries, so list positions still line up
                            // with row indexes.
                            if (value == null || value == DBNull.Value)
                            {
                                col.Data.Add(null);
                            }
                            else
                            {
                                DataColumn dc = dictCol[col.Name];
                                string str = null;
                                if (PTC.IsDatetime(dc.DataType))
                                {
                                    // Month has no leading zero, day is padded to two digits, and
                                    // the time uses a 24-hour clock.
                                    str = Convert.ToDateTime(value).ToString("yyyy/M/dd HH:mm:ss");
                                }
                                else if (PTC.IsDecimal(dc.DataType)
                                    || PTC.IsInt(dc.DataType))
                                {
                                    // Integers are also written with two decimals: 7 becomes
                                    // "7.00" and 3.456 becomes "3.46", using the current culture's
                                    // decimal separator.
                                    str = Convert.ToDecimal(value).ToString("f2");
                                }
                                else
                                {
                                    // Any other column type uses the value's own ToString.
                                    str = value.ToString();
                                }
                                col.Data.Add(str);
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 获取DBSet通用对象，可用于手动Linq查询等操作
        /// </summary>
        /// <returns></returns>
        private object GetDbSetObject()
        {
            // Invokes the parameterless DbContext.Set<T>() closed over Type on the current
            // context, which returns the DbSet as a plain object.
            var val = typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)?.MakeGenericMethod(Type)
                ?.Invoke(Context, null);

            if (val == null)
            {
                throw new ArgumentException("获取DbSet错误");
            }
            return val;
        }

        /// <summary>
        /// 通过单一字段得到记录
        /// </summary>
        /// <param name="field">字段名，sql字段接口，大写</param>
        /// <param name="val">字段值</param>
        /// <returns></returns>
        public object[] GetByField(string field, object val)
        {
            // Loads every row whose column equals val; the value is bound in its string form.
            return GetQueryableResult(false, field, val);
        }

        private object[] GetQueryableResult(bool isUseIn, string field, params object[] val)
        {
            if (val == null || val.Length < 1)
            {
                throw new ArgumentException("错误的传参，val,长度必须大于等于1");
            }

            var dbObject = GetDbSetObject();
            var fromSqlRawMethodInfo = _FromSqlRawMethodInfo.MakeGenericMethod(Type);
            object[] result = null;
            if (!isUseIn)
            {
                // Example: for Type Item, field CODE and val 42, this runs SELECT * FROM ITEM
                // WHERE CODE = {0} with parameter "42". Only val[0] is used in this branch.
                result = (fromSqlRawMethodInfo.Invoke(null,
                    new object[] { dbObject, $"SELECT * FROM {Type.Name.ToUpper()} WHERE {field} = {{0}}"
                    , new object[] { val[0].ToString() }
                }) as IQueryable).ToArrayDynamic();
            }
            else
            {
                // Three values produce "{0},{1},{2}", one placeholder per value; each null value
                // is then bound as an empty string.
                string inParams = string.Join(",", val.Select((v, i) => $"{{{i}}}"));
                result = (fromSqlRawMethodInfo.Invoke(null,
                    new object[] { dbObject, $"SELECT * FROM {Type.Name.ToUpper()} WHERE {field} IN ({inParams})"
                    , val.Select(v => (object)(v?.ToString() ?? string.Empty)).ToArray()
                }
                ) as IQueryable).ToArrayDynamic();
            }
            return result;
        }

        /// <summary>
        /// 通过单一field进行删除
        /// </summary>
        /// <param name="field"></param>
        /// <param name="val"></param>
        public new void Delete(string field, object val)
        {
            // Marks the matching entities as deleted in the context; nothing reaches the database
            // until the context saves changes. A call with a string and one other argument binds
            // to this overload, not to the key-based one.
            dynamic[] result = GetQueryableResult(false, field, val);
            if (result != null && result.Length > 0)
            {
                Context.RemoveRange(result);
            }
        }


        /// <summary>
        /// 通过单一field进行删除
        /// </summary>
        /// <param name="field"></param>
        /// <param name="val"></param>
        public void Delete(string field, object[] val)
        {
            // Same as the single-value form, but it matches any of the given values through an IN
            // list.
            dynamic[] result = GetQueryableResult(true, field, val);
            if (result != null && result.Length > 0)
            {
                Context.RemoveRange(result);
            }
        }


        /// <summary>
        /// 以主键进行删除
        /// </summary>
        /// <param name="keyValue"></param>
        public new void Delete(params object[] keyValue)
        {
            var dbObject = GetDbSetObject();
            // Find receives keyValue as one array argument, which matches its params parameter. It
            // returns null when no entity has that key, and then nothing is removed.
            var t = dbObject.GetType().GetMethod(nameof(DbSet<dynamic>.Find)).Invoke(dbObject, new object[] { keyValue });
            if (t != null)
            {
                Context.Remove(t);
            }
        }
    }
}
