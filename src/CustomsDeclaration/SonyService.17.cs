/*
 * Holds two warehouse operations of the partial SonyService class. CreateSkuContainerRuleBySku
 * takes SKU filter rows and groups them by container, quantities and transport mode. It finds or
 * creates a container rule and a rule line for each group, adds that group's SKU filters and
 * clears flagged factory codes. Each group runs in its own database transaction.
 * CustomizedShippingContainer attaches one picked label to a shipping container under a lock keyed
 * by the pick id. It checks pick, order, process, customer and magnetic-part rules, then updates
 * the pick, the order line and the order process in one transaction. It sets the shared _orderId
 * and _order fields, which UpdateShippingOrderDetailStatus and UpdateOrderProcess read, so those
 * helpers only work after it has set them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.InputOutput;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SerializerEx.Json;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using SCM.Contract.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Send;
using SCM.WMS7.Model.IRepository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Query;



namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService,
        ISonyService,
        ICustomizedImport
    {
        /// <summary>
        /// 根据SKU维度创建货品容器规则
        /// </summary>
        /// <param name="skuFilterList"></param>
        /// <param name="ruleId"></param>
        /// <param name="transactionId"></param>
        public void CreateSkuContainerRuleBySku(List<SkuContainerRuleSkuFilterDTO> skuFilterList, string ruleId, string transactionId)
        {
            // Tags every later LogEx entry of this run with the caller's transaction id, so one
            // import can be traced across all of its groups.
            LogEx.SetTransactionId(transactionId);

            ISkuContainerRuleService skuContainerRuleService = _unity.Resolve<ISkuContainerRuleService>();

            // 获取当前货品容器规则
            sku_container_rule skuContainerRuleData = skuContainerRuleService.GetRuleById(ruleId);

            // 获取当前货品容器规则的明细数据
            List<sku_container_rule_detail> skuContainerRuleDetailData = _repo.GetByQuery<sku_container_rule_detail>(n => n.SKU_CONTAINER_RULE_ID == ruleId, asNoTracking: true);

            // 获取当前货品容器规则的订单出货方式数据
            List<sku_container_rule_order_filter> skuContainerRuleOrderFilterData = _repo.GetByQuery<sku_container_rule_order_filter>(n => n.SKU_CONTAINER_RULE_ID == ruleId, asNoTracking: true);

            // The rule header is created only when GetRuleById finds nothing, and ruleId serves as
            // both its id and its name. This runs before any per-group transaction, so the header
            // stays even if every group below rolls back.
            if (skuContainerRuleData == null)
            {
                LogEx.LogInfo("开始创建货品容器规则");
                // 新建货品容器规则数据
                SkuContainerRuleEditDTO ruleModel = new SkuContainerRuleEditDTO()
                {
                    SKU_CONTAINER_RULE_ID = ruleId,
                    SKU_CONTAINER_RULE_NAME = ruleId,
                    IS_ACTIVE = "Y",
                    IS_SYS_CREATED = "Y"
                };

                skuContainerRuleService.Create(ruleModel);

                LogEx.LogInfo($"货品容器规则{ruleId},创建成功");
            }

            // Rows with the same container, the same three quantities and the same transport mode
            // form one group, and each group maps to one rule line. For example, three rows with
            // mode A and one with mode B give two groups. CONTAINER_TYPE is not part of the key; a
            // new line takes it from the group's first row.
            var filterList = skuFilterList.GroupBy(n => new
            {
                n.CONTAINER_ID,
                n.BOTTOMING_QTY,
                n.HEAPPLATE_QTY,
                n.MIN_GROUP_SUPPORT_QTY,
                n.TRANSPORT_MODE_ID
            }).ToList();

            foreach (var item in filterList)
            {
                // Each group gets its own transaction, so a failing group undoes only its own
                // changes and the groups committed before it stay.
                var transaction = _unitofWork.DataContext.Database.BeginTransaction();

                try
                {
                    // The line is matched on container and quantities only. Both lookups search
                    // lists read before the loop, so lines created for earlier groups in this call
                    // are not found here.
                    var currentDetailData = skuContainerRuleDetailData.FirstOrDefault(n =>
                        n.CONTAINER_ID == item.Key.CONTAINER_ID &&
                        n.BOTTOMING_QTY == item.Key.BOTTOMING_QTY &&
                        n.HEAPPLATE_QTY == item.Key.HEAPPLATE_QTY &&
                        n.MIN_GROUP_SUPPORT_QTY == item.Key.MIN_GROUP_SUPPORT_QTY
                    );

                    // The order filter is matched on transport mode alone, independently of the
                    // detail found above.
                    var currentOrderFilterData = skuContainerRuleOrderFilterData.FirstOrDefault(n =>
                        n.FILTER_FIELD == "TRANSPORT_MODE_ID" &&
                        n.FILTER_VALUE == item.Key.TRANSPORT_MODE_ID
                    );

                    int currentLineId;
                    // A new line and its transport-mode filter are created whenever either lookup
                    // misses. Only when both hit is the existing detail's LINE_ID reused.
                    if (currentDetailData == null || currentOrderFilterData == null)
                    {
                        LogEx.LogInfo("开始创建货品容器规则明细");

                        // 创建货品容器规则详情
                        SkuContainerRuleDetailEditDTO detailModel = new SkuContainerRuleDetailEditDTO()
                        {
                            MIN_GROUP_SUPPORT_QTY = item.Key.MIN_GROUP_SUPPORT_QTY,
                            BOTTOMING_QTY = item.Key.BOTTOMING_QTY,
                            HEAPPLATE_QTY = item.Key.HEAPPLATE_QTY,
                            CONTAINER_ID = item.Key.CONTAINER_ID,
                            CONTAINER_TYPE = item.First().CONTAINER_TYPE,
                            SKU_CONTAINER_RULE_ID = ruleId,
                            IS_ACTIVE = "Y"
                        };

                        // CreateDetail returns the new line id as a string. If that string is not
                        // numeric, Convert.ToInt32 throws, and the catch below rolls back this
                        // group.
                        string lintId = skuContainerRuleService.CreateDetail(detailModel);
                        currentLineId = Convert.ToInt32(lintId);

                        // 创建订单出货方式
                        sku_container_rule_order_filter skuContainerRuleOrderFilter = new sku_container_rule_order_filter
                        {
                            SKU_CONTAINER_RULE_ID = ruleId,
                            LINE_ID = currentLineId,
                            GUID = CommonMethod.GenerateGUID(),
                            SEQ_NO = 1,
                            OPERATOR = "==",
                            FILTER_TABLE = "SHIPPING_ORDER",
                            FILTER_FIELD = "TRANSPORT_MODE_ID",
                            GROUP = "",
                            LOGIC = "and",
                            FILTER_VALUE = item.Key.TRANSPORT_MODE_ID
                        };
                        // The filter row is filled by AutoFillModelData before insert. The
                        // unit-of-work commit then writes it inside the still-open group
                        // transaction, so the final rollback can still undo it.
                        CommonMethod.AutoFillModelData(skuContainerRuleOrderFilter, _unity);
                        _repo.Insert(skuContainerRuleOrderFilter);
                        _unitofWork.Commit();

                        LogEx.LogInfo($"货品容器规则{ruleId},行号{lintId},创建成功");
                    }
                    else
                    {
                        currentLineId = currentDetailData.LINE_ID;
                    }

                    LogEx.LogInfo("开始创建货品容器规则明细货品信息");

                    // 货品信息
                    var skuContainerRuleSkuFilterList = new List<SkuContainerRuleSkuFilterEditDTO>();
                    var skuList = new List<sku>();
                    // The filter list is deduplicated on SKU and owner, while skuList keeps every
                    // row. For example, rows (S1,O1) and (S1,O1) give one filter but two skuList
                    // entries.
                    foreach (var skuItem in item)
                    {
                        // 创建货品容器规则详情货品信息
                        if (!skuContainerRuleSkuFilterList.Any(n => n.SKU_ID == skuItem.SKU_ID && n.OWNER_ID == skuItem.OWNER_ID))
                        {
                            skuContainerRuleSkuFilterList.Add(new SkuContainerRuleSkuFilterEditDTO
                            {
                                SKU_ID = skuItem.SKU_ID,
                                OWNER_ID = skuItem.OWNER_ID,
                                LINE_ID = currentLineId,
                                SKU_CONTAINER_RULE_ID = ruleId
                            });
                        }

                        skuList.Add(new sku
                        {
                            SKU_ID = skuItem.SKU_ID,
                            OWNER_ID = skuItem.OWNER_ID
                        });
                    }

                    // Writes all SKU filters of the group against currentLineId, whether that line
                    // was just created or reused.
                    skuContainerRuleService.CreateSkuFilter(skuContainerRuleSkuFilterList);

                    LogEx.LogInfo($"货品容器规则{ruleId},行号{currentLineId},创建货品容器规则明细货品信息,创建成功;货品代码{string.Join(",", skuContainerRuleSkuFilterList.Select(n => n.SKU_ID).ToList())}");

                    // 修改货品的厂家编码
                    var skuId = skuList.Select(k => k.SKU_ID).ToList();
                    var ownerId = skuList.Select(w => w.OWNER_ID).ToList();

                    LogEx.LogInfo("开始修改货品厂家编码信息");
                    if (skuId != null && skuId.Count > 0 && ownerId != null && ownerId.Count > 0)
                    {
                        // SKU ids and owner ids are matched as two separate lists rather than as
                        // pairs. For example, rows (S1,O1) and (S2,O2) also select S1 held by O2.
                        // Only SKUs whose FACTORY_ID equals the marker value "更新" are selected,
                        // and they are reset to an empty string.
                        var data = _repo.GetByQuery<sku>(s => skuId.Contains(s.SKU_ID) && ownerId.Contains(s.OWNER_ID) && s.FACTORY_ID.Equals("更新"), asNoTracking: true);

                        if (data.Any())
                        {
                            data.ForEach(data =>
                            {
                                data.FACTORY_ID = "";
                            });
                        }

                        // The rows were read untracked and are handed to Update explicitly. An
                        // empty result is passed through as an empty list.
                        _repo.Update(data);
                    }

                    LogEx.LogInfo("货品厂家编码信息修改成功");

                    LogEx.LogInfo("开始修改基础资料货品厂家编码信息");
                    // Sends the same id lists to the configuration client. If this call throws,
                    // the catch rolls back this group's database changes.
                    SCMConfigrationClinet.GetInstance().UpdateItemFactoryId(skuId, ownerId);
                    LogEx.LogInfo("基础资料货品厂家编码修改完成");

                    // The unit of work is committed first so that its pending changes are written
                    // inside the transaction, and only then is the transaction committed.
                    _unitofWork.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failed group is rolled back and only its message is logged. The loop then
                    // continues with the next group, and the caller is not told of the failure.
                    transaction.Rollback();
                    LogEx.LogInfo(ex.Message ?? "");
                }
                finally
                {
                    transaction.Dispose();
                }
            }
        }
        
        #region 定制

        /// <summary>
        /// 販売集荷落箱
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickId"></param>
        public void CustomizedShippingContainer(string shippingContainerId, string pickId)
        {
            // Selects the process row by its EXECUTE_OPSTEP_DESCR text, so this value must equal
            // the description stored for that step.
            var processStatusDescr = "落箱";
            string customerId = string.Empty;
            var functionName = "AddShippingContainerDetail";
            var keyWord1 = pickId;
            // The lock is keyed by function name and pick id, so two calls for the same pick
            // cannot run together. The using block holds the lock until the transaction below has
            // finished.
            using (var quantumLockManagerProxy =
                QuantumLockManagerProxy.GetQuantumLockManager(functionName, keyWord1, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The warehouse id must be set before Lock, so that the lock applies within this
                // warehouse.
                quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
                quantumLockManagerProxy.Lock();

                // A null container is allowed and means no existing container record was found. In
                // that case the customer and magnetic checks below are skipped.
                shipping_container shippingContainer = _repo.GetByID<shipping_container>(shippingContainerId);

                shipping_pick_detail shippingPickDetail = _repo.GetByID<shipping_pick_detail>(pickId);
                if (shippingPickDetail == null)
                {
                    throw new BusinessException($"拣货标签{pickId},不存在");
                }

                if (shippingPickDetail.ORDER_STATUS_SC != OrderStatus.Picked)
                {
                    throw new BusinessException($"拣货标签{pickId},只有拣货状态的任务才允许落箱");
                }

                if (shippingPickDetail.IS_BIND_CONTAINER == "Y")
                {
                    throw new BusinessException($"拣货标签{pickId},已经落箱");
                }

                // Sets the shared _orderId and _order fields, which the helper methods called
                // later read.
                _orderId = shippingPickDetail.SHIPPING_ORDER_ID;
                _order = _repo.GetByID<shipping_order>(_orderId);
                if (_order == null)
                {
                    throw new BusinessException(
                        $"拣货标签{pickId},对应的出库订单{shippingPickDetail.SHIPPING_ORDER_ID},数据不存在或已删除");
                }

                // The process list is read tracked. It is passed to UpdateOrderProcess only to
                // work out the status, and the changes are made on currentShippingProcess.
                List<shipping_process_list> shippingProcessList = _repo.GetByQuery<shipping_process_list>(n => n.ORDER_ID == _orderId, asNoTracking: false);
                // Only the first process row with this description is used. A missing row and a
                // completed row both stop the operation.
                shipping_process_list currentShippingProcess = shippingProcessList.FirstOrDefault(n => n.EXECUTE_OPSTEP_DESCR == processStatusDescr);
                if (currentShippingProcess == null)
                {
                    throw new BusinessException($"出库订单{_orderId},落箱流程不存在");
                }
                else if (currentShippingProcess.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException($"出库订单{_orderId},落箱流程已完成");
                }

                shipping_trade_partner shippingTradePartner = _repo.GetByID<shipping_trade_partner>(_orderId);
                if (shippingTradePartner == null)
                {
                    throw new BusinessException($"拣货标签{pickId},对应的shipping_trade_partner,{_orderId},数据不存在或已删除");
                }
                else
                {
                    customerId = shippingTradePartner.CUSTOMER_ID;
                }

                // The line's UDF row is looked up by order id and the pick's order line.
                var udfData = _repo.GetByID<shipping_detail_udf>(_orderId, shippingPickDetail.ORDER_LINE_ID);
                if (udfData == null)
                {
                    throw new BusinessException(
                        $"拣货标签{pickId},对应的shipping_detail_udf,订单{_orderId},行号{shippingPickDetail.ORDER_LINE_ID},数据不存在或已删除");
                }

                // Any value other than "含磁", including null or empty, is normalized to "不含磁". For
                // example, a line whose UDF11 is empty counts as non-magnetic.
                string currentUdf = udfData.SOD_UDF11 == "含磁" ? udfData.SOD_UDF11 : "不含磁";

                if (shippingContainer != null)
                {
                    if (shippingContainer.CUSTOMER_ID != shippingTradePartner.CUSTOMER_ID)
                    {
                        throw new BusinessException($"拣货标签{pickId},订单客户ID{shippingTradePartner.CUSTOMER_ID}和容器客户ID{shippingContainer.CUSTOMER_ID}不匹配");
                    }

                    // The container's UDF3 is normalized the same way, so a container with an
                    // empty UDF3 accepts only non-magnetic lines.
                    string beforeUdf = shippingContainer.SCONTAINER_UDF3 == "含磁" ? shippingContainer.SCONTAINER_UDF3 : "不含磁";
                    if (beforeUdf != currentUdf)
                    {
                        throw new BusinessException($"含磁零件与非含磁零件不能落在同一箱");
                    }

                }

                // Passes the normalized value on so that it is stored as the container's UDF3.
                var udfModel = new UDFSettingDTO()
                {
                    UDF3 = currentUdf
                };

                var shippingContainerService = _unity.Resolve<ShippingContainerService>();
                var shippingProcess = _repo.GetByID<shipping_process>(_orderId);
                // All picks of the order are read untracked here, before the transaction. They
                // feed the status calculation in UpdateOrderProcess.
                var shippingPickDetails = _repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == _orderId, asNoTracking: true);

                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // 设置基础信息【初始化屏蔽AutoFillModelData】
                        shippingContainerService.SetData(shippingContainerId, customerId);
                        // 设置拼箱数据【初始化屏蔽AutoFillModelData】
                        shippingContainerService.SetData(shippingContainer);
                        // 设置容器档案UDF3
                        shippingContainerService.SetShippingContainerUdf(udfModel);
                        // 执行落箱逻辑
                        shippingContainerService.Attached(new List<string> { pickId });

                        // Sets the pick's status with a direct SQL update, outside the tracked
                        // entities.
                        CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "shipping_pick_detail", new Dictionary<string, string>
                        {
                            {"ORDER_STATUS_SC",OrderStatus.ShippingContainer.ToString()}
                        }, new Dictionary<string, List<string>>()
                        {
                            {"PICK_ID",new List<string>(){pickId}}
                        });

                        // ORDER_LINE_ID is nullable. A null value makes .Value throw, and the
                        // catch turns that into a BusinessException.
                        var _orderLineId = shippingPickDetail.ORDER_LINE_ID;
                        this.UpdateShippingOrderDetailStatus(_orderLineId.Value);

                        // Refreshes this pick from the database, so UpdateOrderProcess sees its
                        // stored values rather than the ones read before the transaction.
                        _repo.Reload(shippingPickDetails.First(n => n.PICK_ID == pickId));

                        UpdateOrderProcess(shippingProcessList, currentShippingProcess, shippingProcess, shippingPickDetails);

                        // Runs after UpdateOrderProcess, so the options carry the order status
                        // that UpdateOrderProcess has just set.
                        _outboundFunction.UpdateStatusPross(_orderId, OrderStatus.ShippingContainer,
                            false, new List<SyncResult>
                            {
                                new SyncResult {DATA_ID = _orderId, IS_OK = "Y"}
                            }, loginUser: UserContext.GetLoginUser(), userssid: UserContext.GetUserSessionID(),
                            options: new ShippingOrderOptions
                            {
                                OrderStatus = _order.ORDER_STATUS_SC
                            });

                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Discards pending unit-of-work changes, rolls back, and rethrows with the
                        // message only.
                        _unitofWork.Reset();
                        transaction.Rollback();
                        throw new BusinessException(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Sets line lineId of the current order (_orderId) to the status its picks give now.
        /// </summary>
        private void UpdateShippingOrderDetailStatus(decimal lineId)
        {
            // Reads the line of _orderId, so it must run after CustomizedShippingContainer has set
            // that field. The new status is computed from the order, the line, the current row and
            // the warehouse.
            var orderDetail = _repo.GetByID<shipping_order_detail>(_orderId, lineId);
            orderDetail.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(_orderId, lineId, _unity, orderDetail, _whModel);
            _repo.Update(orderDetail);
        }

        /// <summary>
        /// 落箱流程处理
        /// </summary>
        /// <param name="shippingProcessList">流程列表</param>
        /// <param name="currentShippingProcess">当前流程</param>
        /// <param name="shippingProcess">订单执行流程的 流程状态表</param>
        /// <param name="pickDetails">订单拣货数据</param>
        private void UpdateOrderProcess(List<shipping_process_list> shippingProcessList, shipping_process_list currentShippingProcess, shipping_process shippingProcess, List<shipping_pick_detail> pickDetails)
        {
            // The flags depend on the distinct IS_BIND_CONTAINER values across all picks. For
            // example, {Y,Y} gives one value, "Y", so all picks are bound. {N} or {null} means
            // none are bound. {Y,N}, or an empty list, sets neither flag.
            var allShippingContainer = false;
            var allNonShippingContainer = false;

            var shippedContainerList = pickDetails.Select(n => n.IS_BIND_CONTAINER).Distinct().ToList();
            if (shippedContainerList.Count == 1)
            {
                if (shippedContainerList.First() == "Y")
                {
                    allShippingContainer = true;
                }
                else
                {
                    allNonShippingContainer = true;
                }
            }

            // Used only when every pick is bound and the order is at least Picked. It raises the
            // order to ShippingContainer, but never lowers a later status, and marks the step
            // complete. If all picks are bound but the order is below Picked, control falls
            // through to the last branch.
            if (_order.ORDER_STATUS_SC >= OrderStatus.Picked && allShippingContainer)
            {
                // 更新出库订单状态
                _order.ORDER_STATUS_SC = _order.ORDER_STATUS_SC > OrderStatus.ShippingContainer ? _order.ORDER_STATUS_SC : OrderStatus.ShippingContainer;

                // 修改流程执行状态
                currentShippingProcess.EXECUTE_B_DATE = DateTime.Now;
                currentShippingProcess.EXECUTE_E_DATE = DateTime.Now;
                currentShippingProcess.PROCESS_STATUS = ProcessStatus.Complete;
                CommonMethod.AutoFillModelData(currentShippingProcess, _unity);

                shippingProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_orderId, shippingProcess.ORDER_OPERATION_FLOW, shippingProcessList, "OT");
            }
            else if (allNonShippingContainer)
            {
                // The pick step is the row whose step code is 30. First throws if the order has no
                // such row.
                var pickItem = shippingProcessList.First(n => n.EXECUTE_OPSTEP_SC == 30);

                // 更新出库订单状态
                _order.ORDER_STATUS_SC = pickItem.PROCESS_STATUS == ProcessStatus.Processing ? OrderStatus.PartPicked : OrderStatus.Picked;

                // 修改流程执行状态
                currentShippingProcess.EXECUTE_B_DATE = null;
                // With no pick bound, the order returns to PartPicked or Picked depending on
                // whether the pick step is still Processing, and this step is reset to New with
                // cleared dates.
                currentShippingProcess.EXECUTE_E_DATE = null;
                currentShippingProcess.PROCESS_STATUS = ProcessStatus.New;
                CommonMethod.AutoFillModelData(currentShippingProcess, _unity);

                shippingProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_orderId, shippingProcess.ORDER_OPERATION_FLOW, shippingProcessList, "OT");
            }
            else
            {
                // 更新出库订单状态
                _order.ORDER_STATUS_SC = _order.ORDER_STATUS_SC > OrderStatus.ShippingContainer ? _order.ORDER_STATUS_SC : OrderStatus.PartShippingContainer;

                // 修改流程执行状态
                currentShippingProcess.EXECUTE_B_DATE = DateTime.Now;
                // A mix of bound and unbound picks gives PartShippingContainer, unless the order
                // is already past ShippingContainer. The step gets a start date and stays
                // Processing.
                currentShippingProcess.EXECUTE_E_DATE = null;
                currentShippingProcess.PROCESS_STATUS = ProcessStatus.Processing;
                CommonMethod.AutoFillModelData(currentShippingProcess, _unity);

                // Each branch recomputes the operation flow from the updated process list, using
                // the "OT" argument.
                shippingProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_orderId, shippingProcess.ORDER_OPERATION_FLOW, shippingProcessList, "OT");
            }

        }
        #endregion
    }
}
