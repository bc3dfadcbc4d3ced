/*
 * Service methods for warehouse base data and cross-module actions, each resolving its
 * repositories, units of work and services from a work context, usually the one
 * UnityTool.GetUnityContainer builds for the given warehouse. They cover flagging shipping orders
 * as synced, saving user performance and SKU edits, moving billing status forward or back,
 * building a parameterized UPDATE from loose text, reading the first row of a query, splitting
 * receipts, importing production shifts, and cancelling a TMS order's receipt and shipping order
 * together. Most failures are reported to callers as "Y"/"N" flags, messages or a zero count
 * rather than thrown. SplitReceipt and CancelReceiptAndShippingOrderForTMS rely on class-level
 * members (unity, _unitofWork, the inbound and outbound services) instead of a per-call container.
 */
using Autofac;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Utils.Linq;
using Quantum.FrameWorkCore.EFEx.Utils.Linq.Dynamic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Trans;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.EventHandlers;
using SCM.WMS7.Service.EventHandlers.Events.Receive;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.TaskPerformance;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.CommonMethod;
using Quantum.FrameWorkCore.EFEx.Utils.SqlHelper;
using Newtonsoft.Json.Linq;
using SCM.TMS7.WebApi;
using SCM.WMS7.Service.Quartz;
using OracleConnection = Oracle.ManagedDataAccess.Client.OracleConnection;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        ///增减出库订单集
        /// </summary>
        /// <param name="shippingOrderIds">出库订单号</param>
        public void SetShippingOrderSyncT(List<string> shippingOrderIds, WHConfigQueryDTO wh)
        {
            // wh is passed by ref, so this call may replace the caller's warehouse object; the
            // repository and unit of work below come from the same context, so the commit covers
            // the updates.
            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer(ref wh);
            var _ufw = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var _rep = unityContainer.Resolve<CrudRepository<Model.Models.shipping_order>>();

            #region 增减SyncT记录
            // Ids with no matching order are skipped silently; an empty id list updates nothing,
            // yet the commit still runs.
            var items2 = _rep.GetByQuery(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), true);
            foreach (var item in items2)
            {
                // The flag is set to "Y" whatever its current value, so calling twice with the
                // same ids leaves the rows unchanged.
                item.IS_EDI_SYNC_T = "Y";
                AutoFillModelData(item);
                _rep.Update(item);
            }
            #endregion
            // One commit after the loop saves all updated orders together instead of row by row.
            _ufw.Commit(true);
        }
      
        public WebApiResult BtachSaveUserPerformanceData(List<UserPerformanceDataEditDTO> models, WHConfigQueryDTO wh)
        {

            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer(ref wh);
            UserPerformanceDataService _UserPerformanceDataService = unityContainer.Resolve<UserPerformanceDataService>();

            // Only the save is guarded; a failure while resolving the service above reaches the
            // caller as an exception instead of an "N" result.
            try
            {
                _UserPerformanceDataService.BatchSaveUserPerformanceData(models, wh);
            }
            catch (Exception ex)
            {
                // The exception itself is serialized into ERROR_MSG, so callers get its full JSON
                // rather than just the message.
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = JsonConvert.JsonSerializer(ex, false)
                };
            }
            return new WebApiResult
            {
                EXEC_RESULT = "Y"              
            };
        }
        /// <summary>
        /// 商品保存
        /// </summary>
        /// <param name="skuDto"></param>
        /// <param name="id"></param>
        /// <param name="fieldlist"></param>
        /// <returns></returns>
        public WebApiResult SaveSkuEditFields(SkuEditDTO skuDto, string id, string fieldlist)
        {                                  
            // Unlike the batch save above, container resolution sits inside the try and uses the
            // default context with no warehouse, so any failure becomes an "N" result.
            try
            {
                IWmsWorkContext unityContainer = UnityTool.GetUnityContainer();
                ISkuService _SkuService = unityContainer.Resolve<ISkuService>();
                _SkuService.SaveEditFields(skuDto, id, fieldlist);

            }
            catch (Exception ex)
            {
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = JsonConvert.JsonSerializer(ex, false)
                };
            }          
            return new WebApiResult
            {
                EXEC_RESULT = "Y"

            };
        }

        /// <summary>
        /// 修改应收应付账单状态
        /// </summary>
        /// <param name="billingtype"></param>
        /// <param name="id"></param>
        /// <param name="status"></param>
        /// <param name="wh"></param>
        public string UpdateBillingStatus(string billingtype, string id, string status, WHConfigQueryDTO wh)
        {
            string outmsg = string.Empty;
            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer(ref wh);
            CrudRepositoryBase _crBase = unityContainer.Resolve<CrudRepositoryBase>();
            // The billing type is checked only after the work context is built, so an empty type
            // still resolves the context before returning the message.
            if (string.IsNullOrEmpty(billingtype))
            {
                return C.R("BaseInfoService_000292");
            }
            // status must exist as a code of type BillingInvoiceStatus; any other value returns
            // the formatted message and nothing is updated.
            var statelist = _crBase.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals("BillingInvoiceStatus") && c.SYS_CODE == status);
            if (statelist.Count == 0 || statelist == null)
            {
                return string.Format(C.R("BaseInfoService_000293"), status);
            }
            var _billingService = unityContainer.Resolve<BillingService>();
            // This conversion sits outside the try, so a code that passed the lookup but is not
            // numeric throws to the caller instead of returning a message.
            int targetstatus = Convert.ToInt32(status);
            // Every id of the comma-separated list is handed to the status update below.
            List<string> billingidlist = id.Split(',').ToList();
            try
            {
                //应付
                if (billingtype == C.R("BaseInfoService_000294"))
                {
                    var body = _crBase.GetByID<billing_payable>(id);
                    if (body == null)
                    {
                        return string.Format(C.R("BaseInfoService_000295"), id);
                    }

                    // The direction comes from comparing the stored status with the target: stored
                    // 3 and target 1 moves backward (forward false), stored 1 and target 3 moves
                    // forward, equal values update nothing and only set the message.
                    if (body.STATUS > targetstatus)
                    {
                        _billingService.UpdatePayableStatus(billingidlist, targetstatus, forward: false);
                    }
                    else if (body.STATUS < targetstatus)
                    {

                        _billingService.UpdatePayableStatus(billingidlist, targetstatus, forward: true);
                    }
                    else
                    {
                        outmsg = string.Format(C.R("BaseInfoService_000296"), id, status);
                    }
                }
                else//应收
                {
                    // Receivables follow the same three-way rule as payables, using the receivable
                    // update and messages.
                    var body = _crBase.GetByID<billing_receivable>(id);
                    if (body == null)
                    {
                        return string.Format(C.R("BaseInfoService_000297"), id);
                    }
                    if (body.STATUS > targetstatus)
                    {
                        _billingService.UpdateReceivableStatus(billingidlist, targetstatus, forward: false);
                    }
                    else if (body.STATUS < targetstatus)
                    {
                        _billingService.UpdateReceivableStatus(billingidlist, targetstatus, forward: true);
                    }
                    else
                    {
                        outmsg = string.Format(C.R("BaseInfoService_000298"), id, status);
                    }
                }
                // An empty string means a status change was made; a non-empty one means nothing
                // changed.
                return outmsg;
            }
            catch (Exception ex)
            {
                // Failures during the update come back as plain message text, in the same form as
                // validation messages.
                return ex.Message;
            }
        }


        /// <summary>
        /// Builds and runs an UPDATE: filterField holds "COLUMN=value" pairs and FilterWhere an
        /// AND-joined condition text; the result is the number of rows affected.
        /// </summary>
        public int UpdateIsEdiSync(string tableName, List<string> filterField, string FilterWhere, WHConfigQueryDTO wh)
        {
            IWmsWorkContext _WorkContext = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<Model.Models.scmwmsContext> _ufw = _WorkContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            WMSCrudRepository _repository = _WorkContext.Resolve<WMSCrudRepository>();
            List<Tuple<string, object>> whereList = new List<Tuple<string, object>>();
            List<Tuple<string, object>> updateList = new List<Tuple<string, object>>();
            var errormsg = string.Empty;
            // Any missing input makes the method return 0, which callers cannot tell apart from an
            // update that matched no rows.
            if (string.IsNullOrEmpty(tableName))
            {
                errormsg += C.R("BaseInfoService_000299 .");
            }
            if (StringHelper.IsEmpty(filterField))
            {
                errormsg += C.R("BaseInfoService_000300 .");
            }
            if (string.IsNullOrEmpty(FilterWhere))
            {
                errormsg += C.R("BaseInfoService_000301 .");
            }
            if (!string.IsNullOrEmpty(errormsg))
            {
                return 0;
            }
            else
            {
                foreach (var item in filterField)
                {                

                    // Each pair becomes a numbered placeholder with its value kept for binding,
                    // e.g. ["IS_EDI_SYNC=Y"] gives "IS_EDI_SYNC = {0}" bound to "Y"; a value
                    // containing "=" keeps only the text after the last "=".
                    updateList.Add(new Tuple<string, object>($"{item.Split("=").FirstOrDefault().ReplaceSpecialCharacter()} = {{{updateList.Count}}}", item.Split("=").LastOrDefault()));
                }

                // The whole condition is uppercased before splitting, so bound values are
                // uppercase too, and any "AND" inside a name or value also splits it.
                foreach (var item in FilterWhere.ToUpper().Split("AND", StringSplitOptions.RemoveEmptyEntries).ToList())
                {
                    // Clauses containing "IN" bind a list of strings, taken after parentheses and
                    // quotes are stripped, instead of a single value.
                    if (item.Contains("IN"))
                    {
                        whereList.Add(new Tuple<string, object>($"{item.Split("IN").FirstOrDefault().ReplaceSpecialCharacter()} = {{{updateList.Count + whereList.Count}}}", item.Split("=").LastOrDefault().Replace("(", "").Replace(")", "").Replace("'", "").Split(",").ToList()));
                    }
                    else
                    {
                        // Where placeholders continue the numbering after the SET ones: with two
                        // SET pairs the first condition gets {2}.
                        whereList.Add(new Tuple<string, object>($"{item.Split("=").FirstOrDefault().ReplaceSpecialCharacter()} = {{{updateList.Count + whereList.Count}}}", item.Split("=").LastOrDefault()));
                    }
                  

                }


            }

            // Only the table and column names are inlined into the SQL text; all values go through
            // placeholders.
            var sqlstr = $" UPDATE {tableName.ReplaceSpecialCharacter()} SET {string.Join(",",updateList.Select(s => s.Item1).ToArray())} WHERE {string.Join(" AND ", whereList.Select(s => s.Item1).ToArray())}";

            // Values must be added in placeholder order, SET values first and condition values
            // after, or they bind to the wrong columns.
            var obj = new List<object>();
            obj.AddRange(updateList.Select(s => s.Item2));
            obj.AddRange(whereList.Select(s=>s.Item2));

            (var sql,var parameter) = _repository.SqlFormat(sqlstr, obj.ToArray());


            // SqlFormat turns the numbered placeholders into provider parameters, which are built
            // here for the raw call.
            List<DbParameter> parameters = _repository.GetDbParameters(parameter);
            try
            {
                // Errors are logged and reported as 0 affected rows instead of being thrown.
                return _ufw.DataContext.Database.ExecuteSqlRaw(sql, parameters.ToArray());
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                return 0;
            }
        }

        public DataTable GetDataTableBySql(WHConfigQueryDTO wh, string sql)
        {           
            // The SQL is checked before any connection work starts.
            sql.CheckSql();
            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<Model.Models.scmwmsContext> _ufw = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            DbConnection _connect = _ufw.DataContext.Database.GetDbConnection();
            ConnectionState iniState = _connect.State;
            // The query is cut to its first row in each provider's syntax; other providers run it
            // unchanged and return every row.
            if (_connect is MySqlConnection)
            {
                // Appended as plain text, so the incoming SQL must not already end in its own
                // LIMIT clause or a semicolon.
                sql += " LIMIT 1";
            }
            else if (_connect is System.Data.SqlClient.SqlConnection)
            {
                 // Wrapping as a derived table works for any SELECT, e.g. "SELECT A FROM B"
                 // becomes "SELECT TOP 1 * FROM (SELECT A FROM B) T".
                 sql = string.Format("SELECT TOP 1 * FROM ({0}) T", sql);
            }
            else if (_connect is OracleConnection)
            {
                sql = string.Format("SELECT * FROM ({0}) WHERE ROWNUM <= 1", sql);
            }
            var ds = new DataTable("DataView");
            try
            {
                // The using block disposes the unit of work's DataContext once the read is done.
                using (var db = _ufw.DataContext)
                {
                    // The connection is opened only when it was not already open.
                    if (iniState != ConnectionState.Open)
                    {
                        _connect.Open();
                    }
                    using (var cmd = _connect.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.CommandType = CommandType.Text;
                        using (var adapter = cmd.ExecuteReader())
                        {
                            // DataTable.Load takes its columns from the reader, so an empty result
                            // still yields a table with the query's columns.
                            ds.Load(adapter);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;               
            }
            finally
            {
                // The connection is closed in every case, even when it was already open on entry.
                _connect.Close();
            }
            return ds;
        }



        public DataTable GetDbBySqlWhere(string Sqlstr, string whereStr,WHConfigQueryDTO wh)
        {
            DataTable dt = new DataTable();

            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<Model.Models.scmwmsContext> _ufw = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();            

            // Only Sqlstr is run; the result is renamed "Table1" before it is returned.
            dt = CommonMethod.GetDataDt(_ufw.DataContext, Sqlstr, false);
            dt.TableName = "Table1";
            return dt;
        }        

		/// <summary>
        /// 仓库订单拆分关闭原订单
        /// </summary>
        /// <param name="receiptIds">入库单号</param>
        /// <param name="isCloseOrigOrder">是否关闭原订单</param>
        /// <returns></returns>
        public List<SyncResult> SplitReceipt(List<string> receiptIds, bool isCloseOrigOrder = false)
        {
            
            // Uses the class-level container and unit of work rather than a per-warehouse one.
            var _receiptRep = unity.Resolve<CrudRepositoryBase>(); ;
            List<SyncResult> syncResults = new List<SyncResult>();
            IReceiptService _receiptService = unity.Resolve<IReceiptService>();
            // Detail rows for all requested receipts are loaded once, before any splitting starts,
            // and filtered per receipt in the loop.
            var receiptDetailList = _receiptRep.GetByQuery<v_receipt_detail_list>(x => receiptIds.Contains(x.RECEIPT_ID)).ToList();
            foreach (var receiptId in receiptIds)
            {
                // Each receipt gets its own transaction, so a failure rolls back only that receipt
                // and the loop moves on.
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        //存在已码盘未收货明细 则禁止拆分并关闭
                        if (receiptDetailList.FindAll(x => receiptId == x.RECEIPT_ID).FindAll(item => item.PALLETIZED_QTY != 0 && item.PALLETIZED_QTY > item.RECEIVED_QTY).Count > 0)
                        {
                            // A row blocks the split when it is palletized beyond what was
                            // received, e.g. palletized 10 and received 6; rows with nothing
                            // palletized never block.
                            syncResults.Add(new SyncResult()
                            {
                                IS_OK = "N",
                                DATA_ID = receiptId,
                                ERROR_MSG = receiptId + "存在已码盘未收货明细，禁止订单拆分并关闭操作。"
                            });
                            // Leaving the using block without a commit means the transaction is
                            // disposed with nothing written for this receipt.
                            continue;
                        }
                        // Split returns the new receipt id, which the success result carries in
                        // ERROR_MSG.
                        var newReceiptId = _receiptService.Split(receiptId);
                        // The original receipt is closed inside the same transaction, so split and
                        // close are saved or undone together.
                        if (isCloseOrigOrder)
                            _receiptService.Close(receiptId);
                        tran.Commit();
                        syncResults.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = receiptId,
                            ERROR_MSG = newReceiptId
                        });
                    }
                    catch (Exception ex)
                    {
                        syncResults.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = receiptId,
                            ERROR_MSG = ex.Message
                        });
                        // The failure is recorded first, then the receipt's changes are rolled
                        // back.
                        tran.Rollback();
                    }


                }

            }

            return syncResults;

        }
        /// <summary>
        /// Imports production shift rows as upserts keyed on PRODUCTION_SHIFT_ID and returns the
        /// rows that failed, each as a [row, message] pair.
        /// </summary>
        private List<object> SaveProductionShiftImport(string operation, List<object> objectList)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            var _rep = unity.Resolve<CrudRepository<production_shift>>();
            var _import_setting_rep = unity.Resolve<CrudRepository<import_setting>>();
            var _import_setting_detail_rep = unity.Resolve<CrudRepository<import_setting_detail>>();
            var _ufw = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            #region 导入配置
            if (!string.IsNullOrEmpty(operation))
            {
                // Import settings are loaded only when an operation name is given.
                GetImportSetting(_import_setting_rep, _import_setting_detail_rep, operation);
            }
            #endregion
            var errorItems = new List<object>();
            var crudRep = unity.Resolve<CrudRepositoryBase>();
            for (var i = 0; i < objectList.Count; i++)//row  
            {
                var dest = (objectList[i] as ProductionShiftEditDTO).ToConvertValue<ProductionShiftEditDTO>();
                try
                {
                    #region check
                    // Rows missing a required field are skipped with a message built from the
                    // field's resource text and a shared suffix.
                    if (string.IsNullOrEmpty(dest.PRODUCTION_SHIFT_ID))
                    {
                        errorItems.Add(new List<object> { dest, C.R("PRODUCTION_SHIFT_ID") + C.R("BaseInfoService_000092") });
                        continue;
                    }                   

                    if (string.IsNullOrEmpty(dest.PRODUCTION_SHIFT_NAME))
                    {
                        errorItems.Add(new List<object> { dest, C.R("PRODUCTION_SHIFT_NAME") + C.R("BaseInfoService_000092") });
                        continue;
                    }
                    // This catches only a value whose string form is empty.
                    if (string.IsNullOrEmpty(dest.ESTIMATED_PEOPLE_QTY.ToString()))
                    {
                        errorItems.Add(new List<object> { dest, C.R("ESTIMATED_PEOPLE_QTY") + C.R("BaseInfoService_000092") });
                        continue;
                    }
                    #endregion

                    // An existing shift is updated by mapping the row onto it; otherwise a new
                    // entity is mapped and inserted.
                    var item = _rep.GetByID(dest.PRODUCTION_SHIFT_ID);

                    if (item == null)
                    {
                        var newitem = WmsAutoMapper.Mapper.Map<ProductionShiftEditDTO, production_shift>(dest);

                        AutoFillModelData(newitem);
                        newitem.ConvertNULL(true);
                        _rep.Insert(newitem);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(dest, item);
                        AutoFillModelData(item);
                        item.ConvertNULL(true);
                        _rep.Update(item);
                    }
                    // Committing after every row keeps earlier rows saved when a later row fails.
                    _ufw.Commit(true);//每行提交
                }
                catch (Exception ex)
                {
                    errorItems.Add(new List<object> { dest, ex.Message });
                }
            }
            // The cache is cleared once after the loop, whether or not any row failed.
            CacheMethod.ClearCache<production_shift>(true);
            // An empty list means every row was saved.
            return errorItems;
        }
        public CancelReceiptAndShippingOrderResult CancelReceiptAndShippingOrderForTMS(TMSOrderReqeustDTO tmsOrder,IWmsWorkContext unityContainer)
        {
            var wrap = unityContainer.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            var _ufw = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();

            #region 返回值处理
            CancelReceiptAndShippingOrderResult result = new CancelReceiptAndShippingOrderResult();
            // The incoming request is serialized into the result so callers get it back with the
            // outcome.
            result.REQUEST_LINE_DATA = Newtonsoft.Json.JsonConvert.SerializeObject(tmsOrder);
            #endregion
            // One ReadCommitted transaction spans both cancellations, so the receipt and shipping
            // order are cancelled together or not at all.
            using (var tran = _ufw.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Commits are prohibited on the wrapper before the inner cancellations run,
                    // and allowed again only after both succeed.
                    wrap.ProhibitCommit();
                    var receiptResult = _inboundInfoService.CancelReceiptForTMS(tmsOrder, unityContainer, _ufw);//处理入库单
                    var soResult = _outboundInfoService.CancelShippingOrderForTMS(tmsOrder, unityContainer, _ufw);//处理出库单
                    result.RECEIPT_ID = receiptResult.DATA_ID;
                    result.SHIPPING_ORDER_ID = soResult.DATA_ID;
                    // Both cancellations must return "Y"; e.g. receipt "Y" and shipping order "N"
                    // gives "N".
                    result.EXEC_RESULT = (receiptResult.IS_OK == "Y" && soResult.IS_OK == "Y") ? "Y" : "N";
                    // The two messages are joined with ";" and outer semicolons trimmed, so two
                    // empty messages give an empty string.
                    result.EXEC_MESSAGE = (receiptResult.ERROR_MSG + ";" + soResult.ERROR_MSG).Trim(';');
                    if (result.EXEC_RESULT == "N")
                    {
                        // Throwing sends a partial failure to the catch below, which rolls back
                        // both cancellations.
                        throw (new BusinessException(result.EXEC_MESSAGE));
                    }
                    wrap.ResetCommit();
                    // The wrapper commits first and the database transaction after it; the inbound
                    // message is sent only once both have committed.
                    wrap.Commit();
                    tran.Commit();
                    //发入库消息
                    unity.Resolve<Inbound.IReceiptProcessService>().SendMessage();

                }
                catch (Exception ex)
                {
                    // After rollback the unit of work is reset, and the result carries the
                    // exception message in place of the joined one.
                    tran.Rollback();
                    _ufw.Reset();
                    result.EXEC_RESULT = "N";
                    result.EXEC_MESSAGE = ex.Message;
                }
            }
            return result;
        }

    }
}
