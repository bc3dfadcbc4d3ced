/*
 * Closes or cancels a batch of shipping orders and their related rows, writes operation and event
 * logs, and sends status messages for orders that carry an OUTBOUND_ID and come from OMS. The
 * constructor fixes the target status, loads the orders and their related rows, and picks either
 * bulk SQL or per-entity updates for the detail tables. Execute then runs steps that queue UPDATE
 * statements in executeSqlList or call repository.Update on loaded detail entities, logs and
 * messages each order, and runs all queued SQL in one call at the end. The time and user are fixed
 * when the object is built, so every row and log written by one instance shares them.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WMS7;
using SCM.Message.DTO.WMSDTO;
using SCM.Message.Proto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 订单关闭取消执行器
    /// </summary>
    public class CloseOrCancelShippingOrderExecutor
    {
        /// <summary>
        /// NEW 订单操作时保留原订单状态，执行结果统一使用更新操作
        /// </summary>
        private CommonStatus operationStatus = CommonStatus.New;
        /// <summary>
        /// 操作说明
        /// </summary>
        private string operationDescription = C.R("Processor_BillingPayStatement_000003");
        /// <summary>
        /// 操作时间
        /// </summary>
        private DateTime operationDateTime = DateTime.Now;
        /// <summary>
        /// Taken from the session when the object is created and reused for UPDATED_BY, event logs
        /// and OMS data, including inside background tasks.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
        private string userSessionId = UserContext.GetUserSessionID();

        /// <summary>
        /// 是否允许SQL批量执行
        /// </summary>
        private bool allowSqlUpdateExcessResult;
        /// <summary>
        /// 批次单数：目的是为了生成批量执行的SQL
        /// </summary>
        private int batchSize = 1000;
        /// <summary>
        /// 下推执行最大影响的记录数，用于超过数量进行拆分更新
        /// </summary>
        private int updateMaxResultCount = 500000;
        private CloseOrCancelShippingOrderDataInfo dataInfo;
        private List<shipping_order> shippingOrderList;
        private List<shipping_order_detail> shippingOrderDetailList;
        private List<shipping_stockup_detail> shippingStockupDetailList;
        /// <summary>
        /// 批量发货订单号
        /// </summary>
        private string[] shippingOrderIds;
        /// <summary>
        /// 批量处理单guid
        /// </summary>
        private List<string> processGuidList;
        /// <summary>
        /// 备货单主键ID
        /// </summary>
        private List<string> pickIdList;
        /// <summary>
        /// 发货订单编辑DTO
        /// </summary>
        private List<ShippingOrderEditDTO> shippingOrderEditDTOList;
        private List<shipping_transport> transPortList = new List<shipping_transport>();
        private List<shipping_trade_partner> tradePartnerList = new List<shipping_trade_partner>();
        private List<shipping_udf> shippingUdfList = new List<shipping_udf>();
        
        /// <summary>
        /// Filled by the Execute steps, one statement per key group, and run only at the end of
        /// Execute, so an exception thrown before then leaves none of the queued SQL run.
        /// </summary>
        private List<string> executeSqlList = new List<string>();
        private IWmsWorkContext unityContainer;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private OutboundCommonMethod outboundCommonMethod;
        private CrudRepositoryBase repository;
        private OutboundFunction _outboundFunction;


        #region 构造区
        /// <summary>
        /// Loads everything Execute needs. Each early return leaves shippingOrderList null, and
        /// Execute then does nothing. The dependencies are stored only after the status check, so
        /// an instance with no close or cancel flag keeps them null as well.
        /// </summary>
        public CloseOrCancelShippingOrderExecutor(CloseOrCancelShippingOrderDataInfo dataInfo,
            IWmsWorkContext unityContainer, UnitOfWork<scmwmsContext> unitOfWork,
            CrudRepositoryBase repository,
            OutboundCommonMethod outboundCommonMethod)
        {
            this.dataInfo = dataInfo;
            // A null or empty id list ends construction before any query runs.
            if (this.dataInfo.ShipingOrderIdList == null || this.dataInfo.ShipingOrderIdList.Count == 0)
            {
                return;
            }
            // When both flags are set, the cancel branch runs second and wins: the status becomes
            // Cancelled and the cancel description is used. ExecuteOrder still stamps CLOSED_DATE,
            // and ExecuteOther still sends the close code, because those steps read
            // dataInfo.IsClose directly.
            if (this.dataInfo.IsClose)
            {
                operationStatus = CommonStatus.Closed;
            }
            if (this.dataInfo.IsCancel)
            {
                operationStatus = CommonStatus.Cancelled;
                operationDescription = C.R("Processor_000071");
            }
            // Neither flag was set, so there is no target status and the instance stays inert.
            if (operationStatus == CommonStatus.New)
            {
                return;
            }
            this.unityContainer = unityContainer;
            this.unitOfWork = unitOfWork;
            this.repository = repository;
            this.outboundCommonMethod = outboundCommonMethod;
            // The order rows are read without tracking because the orders are changed only through
            // the generated SQL in ExecuteOrder. These entities feed the DTOs and logs.
            shippingOrderList = repository.GetQueryableByQuery<shipping_order>(o => this.dataInfo.ShipingOrderIdList.Contains(o.SHIPPING_ORDER_ID)).AsNoTracking()
                .ToList();
            // Ids that match no order stop construction here, so Execute does nothing.
            if (shippingOrderList == null || shippingOrderList.Count == 0)
            {
                return;
            }
            // The bulk SQL path for details is enabled only when this setting exists and equals
            // Constant.TARGE_Y. A missing setting gives null, which compares false and selects the
            // entity path.
            allowSqlUpdateExcessResult = CacheMethod.GetSysSetting("SYS-10092", this.unityContainer)?.VALUE == Constant.TARGE_Y;
            // The distinct ids are the keys for every IN list and the count that is tested against
            // batchSize.
            shippingOrderIds = shippingOrderList.Select(o => o.SHIPPING_ORDER_ID).Distinct().ToArray();

            ///批量处理
            processGuidList = repository.GetQueryableByQuery<shipping_process_list>(p => shippingOrderIds.Contains(p.ORDER_ID)
               && p.EXECUTE_OPSTEP_SC == operationStatus).AsNoTracking()
                                   .Select(p => p.GUID)
                                   .ToList();
            ///备货
            pickIdList = repository.GetQueryableByQuery<shipping_pick_detail>(
                                       p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID)).AsNoTracking()
                                   .Select(p => p.PICK_ID)
                                   .ToList();

            ///发货订单&&配货分配
            var orderDetailQuery = repository.GetQueryableByQuery<shipping_order_detail>(
                d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID));
            // This condition is the exact opposite of the one in ExecuteOrderDetail and
            // ExecuteStockDetail. For example, 1,200 orders, or any count with the setting off,
            // load tracked detail and stockup entities so that repository.Update can change them.
            // For example, 800 orders with the setting on load only untracked details for the DTOs
            // and leave shippingStockupDetailList null, because SQL handles both tables.
            if (shippingOrderIds.Length > batchSize || allowSqlUpdateExcessResult == false)
            {
                shippingOrderDetailList = orderDetailQuery.ToList();
                shippingStockupDetailList = repository.GetByQuery<shipping_stockup_detail>(
                    s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID), true, false);
            }
            else
            {
                // These details are used only to fill ShippingOrderDetailList on the DTOs below.
                // The table is updated by SQL on this path.
                shippingOrderDetailList = orderDetailQuery.AsNoTracking().ToList();
            }
            ///MR-9147.组装备发货单头数据
            shippingOrderEditDTOList = shippingOrderList.Select(o =>
            {
                var dto = CommonMethod.MapData(o, new ShippingOrderEditDTO(), null, "", false, false, true, false);
                // Details are attached only to orders whose status is Shipped or later in the
                // OrderStatus ordering. Other orders are logged without line data.
                if (o.ORDER_STATUS_SC >= OrderStatus.Shipped)
                {
                    dto.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(shippingOrderDetailList.Where(w => w.SHIPPING_ORDER_ID == o.SHIPPING_ORDER_ID).ToList());
                }
                return dto;
            }).ToList();
            // Holds the id of every loaded order, not only those that came from OMS. The
            // transport, trade partner and UDF rows for all of them are merged into the DTOs in
            // ExecuteOther.
            var fromOmsShippingOrderIds = shippingOrderEditDTOList.Select(
                s => s.SHIPPING_ORDER_ID).ToList();
            transPortList = repository.GetQueryableByQuery<shipping_transport>(t => fromOmsShippingOrderIds.Contains(t.SHIPPING_ORDER_ID)).AsNoTracking().ToList();
            tradePartnerList = repository.GetQueryableByQuery<shipping_trade_partner>(t => fromOmsShippingOrderIds.Contains(t.SHIPPING_ORDER_ID)).AsNoTracking().ToList();
            shippingUdfList = repository.GetQueryableByQuery<shipping_udf>(t => fromOmsShippingOrderIds.Contains(t.SHIPPING_ORDER_ID)).AsNoTracking().ToList();
            // Resolved last because it is used only in ExecuteOther, to find the logical warehouse
            // for OMS messages.
            _outboundFunction = unityContainer.Resolve<OutboundFunction >();
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// Doubles backslashes first and single quotes second, so that the value fits inside a
        /// quoted SQL literal. For example, AB'C becomes AB''C. A null input returns null, which
        /// AppendFormat writes as an empty string.
        /// </summary>
        private string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
        /// <summary>
        /// Wraps each value in quotes followed by a separator, then TrimEnd removes trailing
        /// characters found in Constant.SPLIT_SIGN_COMMA. For example, ["A1", "B'2"] is built as
        /// 'A1','B''2', and the trailing comma is then dropped. An empty input gives an empty
        /// string.
        /// </summary>
        private string BuildInParam(IEnumerable<string> paramList)
        {
            var inParam = new StringBuilder();
            foreach (var param in paramList)
            {
                inParam.AppendFormat("'{0}',", EscapeSqlValue(param));
            }
            return inParam.ToString().TrimEnd(Constant.SPLIT_SIGN_COMMA.ToCharArray());
        }
        /// <summary>
        /// Each GetProcessData call adds one list, until BatchProcess reports IsProcessEnd. The
        /// chunk size passed in is batchSize, so with 1,000 each IN list is capped to that chunk.
        /// </summary>
        private List<List<T>> BuildBatchGroup<T>(IEnumerable<T> entities)
        {
            var resultList = new List<List<T>>();
            var batchProcess = new BatchProcess<T>(entities, batchSize);
            while (!batchProcess.IsProcessEnd)
            {
                List<T> item = batchProcess.GetProcessData();
                resultList.Add(item);
            }
            return resultList;
        }
        /// <summary>
        /// 通用SQL生成，批量执行
        ///   SQL主要功能是：update xxx
        ///   SQL主要逻辑是：update xxx set a='a',b='b',c='c' where keyFieldList
        /// </summary>
        /// <param name="keyFieldList">SQL where条件主键字段值</param>
        /// <param name="baseSql">SQL结构化字符串</param>
        private void BuildExecuteSql(IEnumerable<string> keyFieldList, string baseSql)
        {
            // Fills the single {0} placeholder in baseSql with each group's quoted IN list and
            // queues one statement per group. Every baseSql passed here must therefore contain
            // exactly that placeholder and no other braces.
            BuildBatchGroup(keyFieldList)
                .ForEach(group =>
                {
                    executeSqlList.Add(string.Format(baseSql, BuildInParam(group.Select(g => g).ToList())));
                });
        }
        #endregion
        #region 对外方法
        /// <summary>
        /// The steps only queue SQL, update detail entities or collect logs and messages. The
        /// queued SQL then runs in one batch. Entity changes made through repository.Update are not
        /// saved inside this method.
        /// </summary>
        public void Execute()
        {
            if (shippingOrderList != null && shippingOrderList.Count > 0)
            {
                ExecuteOrder();//主表
                ExecuteOrderProcessList();//波次单
                ExecutePickDetail();//出库备货单
                ExecuteStockDetail();//配货明细
                ExecuteOrderDetail();//发货单明细
                ExecuteOther();//其他

                ///执行SQL
                if (executeSqlList.Count > 0)
                {
                    // updateMaxResultCount, which is 500,000, is passed as the affected-row limit
                    // for the whole batch of statements.
                    repository.ExecuteSqlCommandControlAffectRows(executeSqlList, updateMaxResultCount);
                }
            }
        }

        /// <summary>
        /// 执行发货订单SQL批量更新
        /// </summary>
        private void ExecuteOrder()
        {
            // The dates are written as yyyy-MM-dd HH:mm:ss, whatever the current culture. When the action is not a cancel, IS_CANCEL = IS_CANCEL keeps the
            // stored value, and CLOSED_DATE works the same way when the action is not a close.
            var shippingOrderBaseSql = new StringBuilder().Append($"UPDATE {Constant.TAB_SHIPPING_ORDER} ")
                        .AppendFormat($"SET ORDER_STATUS_SC = '{operationStatus}'")
                        .AppendFormat($", UPDATED_DATE = '{operationDateTime:yyyy-MM-dd HH:mm:ss}'")
                        .AppendFormat(", UPDATED_BY = '{0}'", EscapeSqlValue(user.UserID))
                        .AppendFormat($", IS_CANCEL = {(dataInfo.IsCancel ? "'Y'" : "IS_CANCEL")}")
                        .AppendFormat($", CLOSED_DATE = {(dataInfo.IsClose ? $"'{operationDateTime:yyyy-MM-dd HH:mm:ss}'" : "CLOSED_DATE")}")
                        .Append(" WHERE SHIPPING_ORDER_ID IN ({0}); ").ToString();
            // On the order table, ORDER_STATUS_SC is always set to the Closed or Cancelled status,
            // written as the enum's name inside quotes.
            BuildExecuteSql(shippingOrderIds, shippingOrderBaseSql);
        }

        /// <summary>
        /// 执行波次单SQL批量更新
        /// </summary>
        private void ExecuteOrderProcessList()
        {
            if (processGuidList != null && processGuidList.Count > 0)
            {
                // The doubled braces in this interpolated string leave a literal {0} for
                // BuildExecuteSql. PROCESS_STATUS is written unquoted from Constant.TARGE_30, and
                // both execute dates receive the same operation time.
                var shippingProcessBaseSql = new StringBuilder().Append($"UPDATE {Constant.TAB_SHIPPING_PROCESS_LIST} ")
                    .AppendFormat($"SET PROCESS_STATUS = {Constant.TARGE_30} ")
                    .AppendFormat($", EXECUTE_B_DATE = '{operationDateTime:yyyy-MM-dd HH:mm:ss}'")
                    .AppendFormat($", EXECUTE_E_DATE = '{operationDateTime:yyyy-MM-dd HH:mm:ss}'")
                    .Append($" WHERE GUID IN ({{0}}); ").ToString();
                BuildExecuteSql(processGuidList, shippingProcessBaseSql);
            }
        }
        /// <summary>
        /// 出库备货/原出库计划SQL批量更新
        /// </summary>
        private void ExecutePickDetail()
        {
            // The list was loaded from pick detail rows of these orders, so a PICK_ID that appears
            // more than once is queued more than once and is simply updated again.
            if (pickIdList != null && pickIdList.Count > 0)
            {
                var shippingPickBaseSql = new StringBuilder().Append($"UPDATE {Constant.TAB_SHIPPING_PICK_DETAIL} ")
                    .AppendFormat($"SET ORDER_STATUS_SC = '{operationStatus}'")
                    .AppendFormat($", UPDATED_DATE = '{operationDateTime:yyyy-MM-dd HH:mm:ss}'")
                    .AppendFormat(", UPDATED_BY = '{0}' ", EscapeSqlValue(user.UserID))
                    .Append(" WHERE PICK_ID IN ({0}); ").ToString();
                BuildExecuteSql(pickIdList, shippingPickBaseSql);
            }
        }

        /// <summary>
        /// 执行发货明细SQL批量更新
        /// </summary>
        private void ExecuteOrderDetail()
        {
            // This is the bulk path chosen in the constructor. It updates every detail row of the
            // orders by SHIPPING_ORDER_ID, without the detail rows being loaded as tracked
            // entities.
            if (shippingOrderIds.Length <= batchSize && allowSqlUpdateExcessResult)
            {
                var shippingOrderDetailSql = new StringBuilder().Append($"UPDATE {Constant.TAB_SHIPPING_ORDER_DETAIL} ")
                    .AppendFormat($"SET ORDER_STATUS_SC = '{operationStatus}'")
                    .AppendFormat($", UPDATED_DATE = '{operationDateTime:yyyy-MM-dd HH:mm:ss}'")
                    .AppendFormat(", UPDATED_BY = '{0}'", EscapeSqlValue(user.UserID))
                    .Append(" WHERE SHIPPING_ORDER_ID IN ({0}); ").ToString();
                BuildExecuteSql(shippingOrderIds, shippingOrderDetailSql);
            }
            else if (shippingOrderDetailList != null && shippingOrderDetailList.Count > 0)
            {
                // This is the entity path. The detail rows were loaded with tracking in the
                // constructor, so each one gets the new status, user and time before
                // repository.Update is called.
                shippingOrderDetailList.ForEach(detail =>
                {
                    detail.ORDER_STATUS_SC = operationStatus;
                    detail.UPDATED_BY = user.UserID;
                    detail.UPDATED_DATE = operationDateTime;
                    repository.Update(detail);
                });
            }
        }

        /// <summary>
        /// 执行配货单明细SQL批量更新
        /// </summary>
        private void ExecuteStockDetail()
        {
            // Uses the same switch as ExecuteOrderDetail. On this path shippingStockupDetailList
            // was never loaded, so the SQL is the only way these rows change.
            if (shippingOrderIds.Length <= batchSize && allowSqlUpdateExcessResult)
            {
                var shippingStockBaseSql = new StringBuilder().Append($"UPDATE {Constant.TAB_SHIPPING_STOCKUP_DETAIL} ")
                    .AppendFormat($"SET STOCKUP_STATUS_SC = '{operationStatus}'")
                    .AppendFormat($", UPDATED_DATE = '{operationDateTime:yyyy-MM-dd HH:mm:ss}'")
                    .AppendFormat(", UPDATED_BY = '{0}'", EscapeSqlValue(user.UserID))
                    .Append(" WHERE SHIPPING_ORDER_ID IN ({0}); ").ToString();
                BuildExecuteSql(shippingOrderIds, shippingStockBaseSql);
            }
            else if (shippingStockupDetailList != null && shippingStockupDetailList.Count > 0)
            {
                // On this path the stockup rows come from GetByQuery in the constructor. Each one
                // receives the same status, user and time as the other tables.
                shippingStockupDetailList.ForEach(detail =>
                {
                    detail.STOCKUP_STATUS_SC = operationStatus;
                    detail.UPDATED_BY = user.UserID;
                    detail.UPDATED_DATE = operationDateTime;
                    repository.Update(detail);
                });
            }
        }

        /// <summary>
        /// 执行其他内容
        /// </summary>
        private void ExecuteOther()
        {
            // Operation entries added in the loop are only collected here. They are written
            // together by InsertOperation after every order has been handled.
            var shippingOrderOperation = new ShippingOrderOperation(unityContainer, null);
            var billingDesc = C.R("Processor_BillingVoucher_000011");
            var operationType = C.R("Processor_000069");
            // The summary combines a resource prefix with the close or cancel description chosen
            // in the constructor, so every order in the batch gets the same text.
            var operationSummary = $"{C.R("ShippingOrderStatusUpdateProcessor_Executor_000007")}{operationDescription}";
            foreach (var order in shippingOrderEditDTOList)
            {
                // 订单日志
                shippingOrderOperation.AddOperationInfo(order.SHIPPING_ORDER_ID,
                    billingDesc,
                    operationType,
                    operationSummary,
                    Constant.TAB_SHIPPING_ORDER);
                // 发货单其他信息
                var shippingTransport = transPortList.FirstOrDefault(t => t.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                var shippingTradePartner = tradePartnerList.FirstOrDefault(t => t.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                var shippingUdf = shippingUdfList.FirstOrDefault(u => u.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                // The first related row per order, if any, is mapped onto the DTO before the event
                // log task and the OMS message read it.
                if (shippingTransport != null)
                {
                    WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderEditDTO>(shippingTransport, order);
                }
                if (shippingTradePartner != null)
                {
                    WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(shippingTradePartner, order);
                }
                if (shippingUdf != null)
                {
                    WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderEditDTO>(shippingUdf, order);
                }
                // Runs in a scoped background task that uses the warehouse from taskUnity. The DTO
                // is looked up again by id, which returns the same object that was just filled.
                ScopedTask.Run(taskUnity =>
                {
                    MessageTool.SaveEventLog("WMS",
                         C.R("ShippingOrderStatusUpdateProcessor_Executor_000008"), shippingOrderEditDTOList.FirstOrDefault(o => o.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToJson(false), user,
                         userSessionId, null, null, null, null,
                         CommonMethod.GetWh(taskUnity), false);
                });

                // Only orders with ORDER_FROM_SC equal to FromOms and a non-empty OUTBOUND_ID get
                // OMS messages. All other orders stop after the event log.
                if (order.ORDER_FROM_SC == "FromOms" && !string.IsNullOrEmpty(order.OUTBOUND_ID))
                {
                    // The message payload is positional, so adding, removing or reordering entries
                    // changes the meaning of every later slot for the receiver.
                    var data = new List<string>();
                    data.Add("SHIPPING");
                    data.Add(Constant.TARGE_30);
                    data.Add(order.OUTBOUND_ID);
                    // A close sends Constant.TARGE_150, and anything else, which here means
                    // cancel, sends Constant.TARGE_160.
                    if (dataInfo.IsClose)
                    {
                        data.Add(Constant.TARGE_150);
                    }
                    else
                    {
                        data.Add(Constant.TARGE_160);
                    }
                    data.Add(Constant.TARGE_O);
                    data.Add(user.UserID);
                    data.Add(Constant.TARGE_EMPTY_STR);
                    data.Add(Constant.TARGE_EMPTY_STR);
                    // The flag is sent as a string, the result of calling ToString on what
                    // IsApiSyncTransData returns for the order's owner.
                    data.Add(CommonMethod.IsApiSyncTransData(unityContainer, order.OWNER_ID).ToString());
                    data.Add(order.SHIPPING_ORDER_ID);
                    var shippingOrderMessage = new ShippingOrderMessageDTO();
                    WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, ShippingOrderMessageDTO>(order, shippingOrderMessage);
                    if (shippingTransport != null)
                    {
                        WmsAutoMapper.Mapper.Map<shipping_transport, ShippingOrderMessageDTO>(shippingTransport, shippingOrderMessage);
                    }
                    if (shippingTradePartner != null)
                    {
                        WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderMessageDTO>(shippingTradePartner, shippingOrderMessage);
                    }
                    if (shippingUdf != null)
                    {
                        WmsAutoMapper.Mapper.Map<shipping_udf, ShippingOrderMessageDTO>(shippingUdf, shippingOrderMessage);
                    }
                    // These are set after mapping, so they override any values AutoMapper copied
                    // into the same properties.
                    shippingOrderMessage.OPERATION_TYPE = Constant.TARGE_O;
                    shippingOrderMessage.OMS_ORDER_STATUS = Constant.TARGE_30;
                    shippingOrderMessage.USER_ID = user.UserID;
                    // Computed once per order and passed to both messages, in both the sync and
                    // the async branch.
                    var logicWarehouseId = _outboundFunction.GetShippingOrderOMSStatusGroup(unityContainer, order.SHIPPING_ORDER_ID);
                    // 是否同步发送消息
                    if (CacheSysSetting.IsSettingSwitchOn(this.unityContainer, "SYS-10174") && dataInfo.IsClose)
                    {
                        // The synchronous send happens only when setting SYS-10174 is on and the
                        // action is a close. Cancels always take the asynchronous branch. Both
                        // messages are saved through SaveEventLogToWms with unityContainer rather
                        // than userSessionId.
                        LogEx.LogInfo(string.Format("订单[{0}]发送同步OMS关闭消息开始", order.SHIPPING_ORDER_ID));
                        // 1.发送MQ原语义消息
                        MessageTool.SaveEventLogToWms("OMS",
                              C.R("OMS订单状态更新"), data.ToJson(false), user, unityContainer,
                              null, null, logicWarehouseId, order.OUTBOUND_ID);
                        // 发送MQ的data数据消息
                        MessageTool.SaveEventLogToWms("OMS",
                             C.R("WMS发货订单DATA"), shippingOrderMessage.ToJson(false), user, unityContainer,
                             null, null, logicWarehouseId, order.OUTBOUND_ID);
                        LogEx.LogInfo(string.Format("订单[{0}]发送同步OMS关闭消息开始", order.SHIPPING_ORDER_ID));
                    }
                    else
                    {
                        // The two messages are saved inside a scoped task that uses the warehouse
                        // from taskUnity. The log line after the task is written once the task has
                        // been queued.
                        LogEx.LogInfo(string.Format("订单[{0}]发送异步OMS关闭消息开始", order.SHIPPING_ORDER_ID));
                        ScopedTask.Run(taskUnity =>
                        {
                            LogEx.LogInfo(string.Format("订单[{0}]发送异步OMS关闭消息线程内开始", order.SHIPPING_ORDER_ID));
                            // 1.发送MQ原语义消息
                            MessageTool.SaveEventLog("OMS",
                               C.R("OMS订单状态更新"), data.ToJson(false), user, userSessionId,
                                null, null, logicWarehouseId, order.OUTBOUND_ID, CommonMethod.GetWh(taskUnity), true);
                            // 发送MQ的data数据消息
                            MessageTool.SaveEventLog("OMS",
                                C.R("ShippingOrderStatusUpdateProcessor_Executor_000010"), shippingOrderMessage.ToJson(false), user, userSessionId,
                                 null, null, logicWarehouseId, order.OUTBOUND_ID, CommonMethod.GetWh(taskUnity));
                            LogEx.LogInfo(string.Format("订单[{0}]发送异步OMS关闭消息线程内结束", order.SHIPPING_ORDER_ID));
                        });
                        LogEx.LogInfo(string.Format("订单[{0}]发送异步OMS关闭消息结束 ", order.SHIPPING_ORDER_ID));
                    }
                }
            }
            // Writes every operation entry collected in the loop.
            shippingOrderOperation.InsertOperation();
        }
        #endregion
    }
}
