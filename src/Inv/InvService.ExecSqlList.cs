/*
 * Writes inventory history rows, runs batches of SQL statements and deletes a day's history rows,
 * each inside one database transaction. The row writer reads each inventory_history entity's
 * property values by reflection. It packs up to 200 rows into one multi-statement INSERT with
 * numbered placeholders and commits only after every batch has run on a context resolved from a
 * child container. The string runner joins up to 200 raw statements per command on such a context.
 * The deletion looks up the GUIDs of the day's unbilled daily-inventory rows and removes them 500
 * per parameterized statement on the class's own unit of work; on failure each method rolls back
 * and rethrows.
 */
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Stock;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Base;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Enum;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.DTO.Inv;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Inv

{
    public partial class InvService:IInvService
    {
        //sql一批执行存历史表
        private void ExecSqlListByData(List<inventory_history> list)
        {
            // One object array per entity, holding the column values in the same order as the
            // property list.
            var sqlList = new List<object[]>();
            //model属性扣用来insert   历史表跟库存主表是一样的结构
            var properties = typeof(SCM.WMS7.Model.Models.inventory_history).GetProperties();
            // The table name is the entity type name, upper-cased in the prefix; the column list
            // is every public property name in the order GetProperties returns.
            string table = typeof(SCM.WMS7.Model.Models.inventory_history).Name;
            List<string> proName = properties.Select(s => s.Name).ToList();
            // Only the prefix up to "VALUES(" is built here; AppendInsertSql adds the placeholders
            // and the closing ");" for each row.
            string insertSql = string.Format(@"INSERT INTO {0}({1}) VALUES(", table.ToUpper(), string.Join(",", proName.ToArray()));
            foreach (var item in list)
            {
                // Each entity's audit fields are reset and refilled before its values are read, so
                // the stored values are the refilled ones.
                item.ClearInDtoUserInfo();
                // 2.添加自动属性  CREATE_USER CREATE_TIME MODIFY_USER MODIFY_TIME 
                new BaseService().AutoFillModelData(item);
                List<object> proValue = new List<object>();
                foreach (var curP in properties)
                {   // 获取具体对象的值
                    var valueObj = curP.GetValue(item, null);
                    // A value whose text is empty counts as missing, like null.
                    if (valueObj == null || string.IsNullOrEmpty(valueObj.ToString()))
                    {
                        // Missing non-string properties, including nullable numbers and dates, are
                        // sent as DBNull; missing strings are sent as an empty string, not NULL.
                        if (curP.PropertyType != typeof(string))
                        {
                            proValue.Add(DBNull.Value);
                        }
                        else
                        {
                            proValue.Add(string.Empty);
                        }
                    }
                    else
                    {
                        // Every non-missing value is passed as its ToString() text, so the
                        // database converts it to the column type.
                        proValue.Add(valueObj.ToString());
                    }
                }
                sqlList.Add(proValue.ToArray());

            }
            //执行时没有绑定库存表的DbCountext 需重新启用一个UnitOfWork
            using (var dicScope = UnityTool.GetCreateChildContainer(_whModel))
            {

                // The rows are written through a unit of work resolved from a child container
                // built for _whModel, not through the class's own _unitofWork.
                var unitofWork = dicScope.Resolve<UnitOfWork<scmwmsContext>>();
                var transaction = unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    var execSqlList = new List<KeyValuePair<string, object[]>>();
                    // Batches hold 200 rows. With 450 rows the loop takes 200, 200 and then 50,
                    // and stops because 50 is below 200. With 400 rows the third pass is empty and
                    // stops the loop.
                    if (sqlList.Count > 200)
                    {
                        var index = 0;
                        while (true)
                        {
                            var temp = new List<object[]>();
                            temp = sqlList.Skip(index * 200).Take(200).ToList();
                            if (temp.Count == 0)
                            {
                                break;
                            }
                            StringBuilder sqlBuilder = new StringBuilder();
                            var parameters = new List<object>();
                            // One command per batch, its parameters numbered across all rows of
                            // the batch; each batch needs 200 times the property count parameters.
                            temp.ForEach(f => { AppendInsertSql(sqlBuilder, parameters, insertSql, f); });
                            execSqlList.Add(new KeyValuePair<string, object[]>(sqlBuilder.ToString(), parameters.ToArray()));

                            if (temp.Count < 200)
                            {
                                break;
                            }
                            index++;
                        }
                    }
                    else
                    {
                        StringBuilder sqlBuilder = new StringBuilder();
                        var parameters = new List<object>();
                        sqlList.ForEach(f => { AppendInsertSql(sqlBuilder, parameters, insertSql, f); });
                        // An empty input adds no command, so neither commit runs and the
                        // transaction is only disposed.
                        if (sqlList.Any())
                        {
                            execSqlList.Add(new KeyValuePair<string, object[]>(sqlBuilder.ToString(), parameters.ToArray()));
                        }
                    }
                    if (execSqlList.Any())
                    {
                        execSqlList.ForEach(f =>
                        {
                            // ExecuteSqlRaw turns each {n} placeholder into a database parameter
                            // taken from the array, so values are not spliced into the SQL text.
                            unitofWork.DataContext.Database.ExecuteSqlRaw(f.Key, f.Value);
                        });
                       
                        // The unit of work is committed before the database transaction, and only
                        // after every batch has run; a failure in any batch leaves nothing
                        // committed.
                        unitofWork.Commit(true);
                        // 事务提交
                        transaction.Commit();

                    }
                }
                catch (Exception e)
                {
                    // 执行失败回滚
                    transaction.Rollback();
                    throw e;
                }
                finally
                {
                    // Dispose runs on every path, including the one where nothing was executed and
                    // no commit happened.
                    transaction.Dispose();

                }
            }
        }

        /// <summary>
        /// 拼接一条带参数占位符的insert语句
        /// </summary>
        private static void AppendInsertSql(StringBuilder sqlBuilder, List<object> parameters, string insertSql, object[] values)
        {
            // Placeholders start at the parameter count before this row. With three values per row
            // the first row gets {0},{1},{2} and the second {3},{4},{5}, which is why AddRange
            // comes last.
            sqlBuilder.Append(insertSql);
            sqlBuilder.Append(string.Join(",", values.Select((v, i) => "{" + (parameters.Count + i) + "}")));
            sqlBuilder.Append(");");
            parameters.AddRange(values);
        }


        /// <summary>
        /// sql一批执行
        /// </summary>
        private void ExecSqlList(List<string> list)
        {
            //执行时没有绑定库存表的DbCountext 需重新启用一个UnitOfWork
            using (var dicScope = UnityTool.GetCreateChildContainer(_whModel))
            {
                // Unlike the row writer, this runs caller-built SQL text as is, with no
                // parameters.
                var unitofWork = dicScope.Resolve<UnitOfWork<scmwmsContext>>();
                var transaction = unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    var execSqlList = new List<string>();
                    // Same 200-item batching as the row writer: statements are concatenated with
                    // nothing between them, so each string must end with its own separator.
                    if (list.Count > 200)
                    {
                        var index = 0;
                        while (true)
                        {
                            var temp = new List<string>();
                            temp = list.Skip(index * 200).Take(200).ToList();
                            if (temp.Count == 0)
                            {
                                break;
                            }
                            StringBuilder sqlBuilder = new StringBuilder();
                            temp.ForEach(f => { sqlBuilder.Append(f); });
                            execSqlList.Add(sqlBuilder.ToString());

                            if (temp.Count < 200)
                            {
                                break;
                            }
                            index++;
                        }
                    }
                    else
                    {
                        StringBuilder sqlBuilder = new StringBuilder();
                        list.ForEach(f => { sqlBuilder.Append(f); });
                        if (list.Any())
                        {
                            execSqlList.Add(sqlBuilder.ToString());
                        }
                    }
                    if (execSqlList.Any())
                    {
                        execSqlList.ForEach(f =>
                        {
                            unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                        });
                       
                        _unitofWork.Commit(true);
                        // 事务提交
                        transaction.Commit();
                    }
                }
                catch (Exception e)
                {
                    // 执行失败回滚
                    transaction.Rollback();
                    throw e;
                }
                finally
                {
                    transaction.Dispose();

                }
            }
        }
        /// <summary>
        /// 删除当天的历史数据
        /// </summary>
        /// <param name="nowDate"></param>
        private void DelInvHis(string nowDate)
        {
            // The three conditions together select the given day's history rows generated by the
            // daily inventory mode that are not yet billed.
            var condition = new List<ConditionItem>()
            {
                 new ConditionItem(){ Field="INV_DAY",Method=QueryMethod.Equal,Value=nowDate }
                 ,new ConditionItem(){ Field="STORAGE_GEN_MODE",Method=QueryMethod.Equal,Value=StorageGenMode.DailyInv}
                 ,new ConditionItem(){ Field="IS_BILLING",Method=QueryMethod.Equal,Value="N"}
            };

            //获取历史库存生成guid
            var guidList = _unity.FetchAllData<inventory_history>(condition, "GUID", 10000, true, "").Select(n=>  n.GUID).ToList();
         
            // With no matching rows the method returns before a transaction is opened.
            if (!guidList.Any())
            {
                return;
            }
            // This deletion runs in a ReadCommitted transaction on the class's own unit of work,
            // not on a child container context.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                var execSqlList = new List<List<string>>();
                // GUIDs are deleted 500 per statement. With 1,200 GUIDs the batches are 500, 500
                // and 200.
                if (guidList.Count > 500)
                {
                    var index = 0;
                    while (true)
                    {
                        var temp = new List<string>();
                        temp = guidList.Skip(index * 500).Take(500).ToList();
                        if (temp.Count == 0)
                        {
                            break;
                        }
                        execSqlList.Add(temp);
                        if (temp.Count < 500)
                        {
                            break;
                        }
                        index++;
                    }
                }
                else
                {
                    // This is always true here, since an empty list has already returned.
                    if (guidList.Any())
                    {
                        execSqlList.Add(guidList);
                    }
                }
                if (execSqlList.Any())
                {
                    execSqlList.ForEach(f =>
                    {
                        // Placeholders restart at {0} for each batch, because each batch is its
                        // own command with its own parameter array.
                        string sql = string.Format(@"DELETE FROM INVENTORY_HISTORY WHERE GUID IN({0}) ", string.Join(",", f.Select((s, i) => "{" + i + "}")));
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(sql, f.Cast<object>().ToArray());
                    });
                    _unitofWork.Commit(true);
                    // 事务提交
                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                // 执行失败回滚
                try
                {
                    // A failing rollback is only logged at debug level, so it cannot hide the
                    // original exception.
                    transaction.Rollback();
                }
                catch (Exception ex) { LogEx.LogDebug(ex.Message); }
                // The original exception is serialized into the info log, then rethrown with its
                // stack trace kept.
                LogEx.LogInfo("DelInvHis失败:" + JsonConvert.JsonSerializer(e, false));
                throw ;
            }
            finally
            {
                transaction.Dispose();

            }

        }



    }
}
