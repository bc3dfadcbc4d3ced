/*
 * Builds and saves a manually created outbound shipping order. CreateShippingOrder finds the
 * owner, the login user's default customer and the owner's operation setting for the order type.
 * It then asks GetShippingorderEditDTO for an order DTO with a newly generated order number and
 * maps that DTO into the order row and its trade partner, transport and UDF rows. From the setting
 * it derives per-step process rows and one summary process row. All rows are inserted in one
 * ReadCommitted transaction on the unit of work's context and rolled back together on any error.
 */
using MySqlConnector;
using Quantum.Framework.WebApp.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper.Contrib.Extensions;
using static Dapper.SqlMapper;
using Newtonsoft.Json;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CRUD;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.QueryCondition;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.QueryCondition;
using SCM.WMS7.DTO.CRUD;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Edit;
using Panda.DynamicWebApi.Attributes;
using System.Runtime.ConstrainedExecution;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Contract;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.StockAccount2;
using SCM.Contract.RoleManage;
using Autofac.Core.Activators.Delegate;
using SCM.WMS7.Service.Entry.DTO;
using Quantum.Applications;
using SCM.Contract.TMS7;

namespace SCM.WMS7.Service.CustomsDeclaration {
    /// <summary>
    /// Service that prepares and persists shipping orders; every method reads through the injected
    /// fields rather than creating its own context.
    /// </summary>
    public class JALROTORService : BaseService, IAppService
    {

        /// <summary>
        /// Resolves per-request services and the warehouse configuration used for number
        /// generation.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository used both for lookups (duplicate check, step settings) and for the inserts
        /// inside the transaction.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Owns the data context whose database transaction wraps all inserts in
        /// CreateShippingOrder.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;


        /// <summary>
        /// 获取shippingorderentity
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="owner"></param>
        /// <param name="customer"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public ShippingOrderEditDTO GetShippingorderEditDTO(string shippingOrderId, owner owner, customer customer, string orderType, string descWhGid, string vehicleNumber)
        {
            // The destination warehouse GID is required because its second segment becomes
            // DEST_WH_ID on both paths below.
            if (string.IsNullOrEmpty(descWhGid))
            {
                throw new BusinessException("目标仓不能为空");
            }

            LogEx.LogInfo($"目标仓descWhGid:{descWhGid}");
            // Splitting on '.' with empty entries removed means the GID needs at least two
            // non-empty segments, for example "A.B" gives s = ["A","B"] and DEST_WH_ID "B".
            var s = descWhGid.Split('.', StringSplitOptions.RemoveEmptyEntries).ToArray();
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            ShippingOrderEditDTO order = new ShippingOrderEditDTO();
            // A non-empty shippingOrderId means copy an existing order: its view row is mapped
            // into the DTO, but it gets a fresh order number, vehicle and destination, and it
            // returns early without the duplicate check or customer fill below.
            if (!string.IsNullOrEmpty(shippingOrderId))
            {
                var tempOrder = _repo.Get<v_shipping_list>(q => q.SHIPPING_ORDER_ID == shippingOrderId, false);
                order = WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderEditDTO>(tempOrder);
                // The prefix falls back to an empty string when owner is null, so this copy path
                // tolerates a missing owner.
                order.SHIPPING_ORDER_ID = string.Format("{0}{1}", owner?.ASN_ALPHA_PREFIX ?? string.Empty, NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", whconfig));
                order.VEHICLE_NUMBER = vehicleNumber;

                order.DEST_WH_GID = descWhGid;
                order.DEST_WH_ID = s[1];

                order.CREATED_DATE = DateTime.Now;
                return order;
            }

            order.ORDER_TYPE_SC = orderType;
            order.ORDER_FROM_SC = nameof(OrderFrom.FromManual);
            order.ORDER_STATUS_SC = OrderStatus.New.ToString();
            // The new-order path dereferences owner directly, so here the caller must pass an
            // existing owner.
            order.SKU_OWNER_ID = owner.OWNER_ID;
            order.OWNER_ID = owner.OWNER_ID;
            order.CREATED_DATE = DateTime.Now;
            order.REQUEST_SHIP_DATE = DateTime.Now;
            order.REQUEST_ARRIVAL_DATE = DateTime.Now;
            order.DEST_WH_GID = descWhGid;
            order.DEST_WH_ID = s[1];
            order.VEHICLE_NUMBER = vehicleNumber;

            // string.Concat treats a null prefix as empty, so an owner without ASN_ALPHA_PREFIX
            // yields just the generated number.
            order.SHIPPING_ORDER_ID = string.Concat(owner?.ASN_ALPHA_PREFIX, NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", whconfig));

            // Generated numbers are checked against saved orders and a collision stops creation
            // with a BusinessException instead of reaching the insert.
            var dbOrder = _repo.GetByID<shipping_order>(order.SHIPPING_ORDER_ID);
            if (dbOrder != null)
            {
                throw new BusinessException($"订单：{dbOrder.SHIPPING_ORDER_ID}，已存在，不能再次创建");
            }

            // Customer may be null when the user has no default customer right; the customer
            // fields then stay unset.
            if (customer != null)
            {
                order.CUSTOMER_ID = customer.CUSTOMER_ID;
                order.CUSTOMER_NAME = customer.CUSTOMER_NAME;
                order.CUSTOMER_ADDRESS = customer.CUSTOMER_ADDRESS;
                order.CUSTOMER_CITY = customer.CUSTOMER_CITY;
                order.CUSTOMER_STATE = customer.CUSTOMER_STATE;
                order.CUSTOMER_COUNTY = customer.CUSTOMER_COUNTY;
                order.CUSTOMER_CONTACT = customer.CUSTOMER_CONTACT1;
                order.CUSTOMER_EMAIL = customer.CUSTOMER_EMAIL1;
                order.CUSTOMER_FAX = customer.CUSTOMER_FAX1;
                order.CUSTOMER_GROUP = customer.CUSTOMER_GROUP;
            }


            return order;
        }


        /// <summary>
        /// 手动创建出仓订单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="type"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public string CreateShippingOrder(string shippingOrderId, string type, string ownerId, string descWhGid, string vehicleNumber)
        {
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            // An empty or null type falls back to order type "10".
            var orderType = !string.IsNullOrEmpty(type) ? type : "10";
            var _baseService = _unity.Resolve<BaseService>();
            var cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            // ownerId has to match one of the owners from GetOnwer, because owner.OWNER_ID is read
            // right after without a null check.
            var owner = GetOnwer().Where(a => a.OWNER_ID == ownerId).FirstOrDefault();
            // Only the customer right flagged IS_DEFAULT == "Y" is used; with none, customerRight
            // and so customer become null.
            var customerRight = UserContext.GetLoginUser().GetListCustomerRight()?.Find(x => x.IS_DEFAULT == "Y");
            var customer = GetUserCustomer(customerRight?.CUSTOMER_ID).FirstOrDefault();
            // 获取出仓流程.
            var op_setting = this.GetOptionSettting(owner.OWNER_ID, orderType);
            // Number generation, duplicate check and DTO building all happen here, before any
            // transaction starts.
            var order = GetShippingorderEditDTO(shippingOrderId, owner, customer, orderType, descWhGid, vehicleNumber);
            var shippingOrderEntity = new shipping_order();
            // The same DTO is mapped into four entities so the order, trade partner, transport and
            // UDF rows share the order number and fields; each is then auto-filled and has empty
            // strings turned to null.
            WmsAutoMapper.Mapper.Map(order, shippingOrderEntity);
            _baseService.AutoFillModelData(shippingOrderEntity);
            shippingOrderEntity.ConvertNULL(true);
            var shippingOrderof = new shipping_trade_partner();
            WmsAutoMapper.Mapper.Map(order, shippingOrderof);
            _baseService.AutoFillModelData(shippingOrderof);
            // 空字符串转null.
            shippingOrderof.ConvertNULL(true);

            var shippingOrdert = new shipping_transport();
            WmsAutoMapper.Mapper.Map(order, shippingOrdert);
            _baseService.AutoFillModelData(shippingOrdert);
            shippingOrdert.ConvertNULL(true);

            var shippingOrderu = new shipping_udf();
            WmsAutoMapper.Mapper.Map(order, shippingOrderu);
            _baseService.AutoFillModelData(shippingOrderu);
            shippingOrderu.ConvertNULL(true);

            // 生成出仓执行效率信息(明细)
            var processList = GenerateShippingProcessList(order.SHIPPING_ORDER_ID, this._repo, op_setting, OrderStatus.New);
            // 生成出仓执行效率(启动时间、完成时间、用时、状态)
            var process = GenerateShippingProcess(order.SHIPPING_ORDER_ID, op_setting, processList);

            // All inserts share this ReadCommitted transaction so the order and its related rows
            // are saved together or not at all.
            using (var dbContextTransaction = this._unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    _repo.Insert(shippingOrderEntity);
                    _repo.Insert(shippingOrderof);
                    _repo.Insert(shippingOrdert);
                    _repo.Insert(shippingOrderu);

                    // 填充自定义字段信息.
                    _baseService.AutoFillModelData(process);
                    _repo.Insert(process);

                    // The list is never empty here because GenerateShippingProcessList throws on
                    // an empty step setting, but BatchInsert is still guarded.
                    if (processList.Any())
                    {
                        processList.ForEach(f =>
                        {
                            _baseService.AutoFillModelData(f);
                        });

                        _repo.BatchInsert(processList.ToArray());
                    }

                    //单独开始保存此笔出仓订单的information
                    _unitofWork.DataContext.SaveChanges();
                    // The unit of work is committed before the database transaction; the outer
                    // Commit then makes the inserted rows durable.
                    _unitofWork.Commit(true);

                    dbContextTransaction.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    try
                    {
                        // Reset clears the unit of work's pending state before rollback; failures
                        // during this cleanup are only logged so the original error is still
                        // reported.
                        _unitofWork.Reset();
                        dbContextTransaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                    // The caller receives only the original message wrapped as a
                    // BusinessException.
                    throw new BusinessException(ex.Message);
                }
            }
            // The returned ID is the newly generated number, not the shippingOrderId passed in.
            return order.SHIPPING_ORDER_ID;
        }
        #region  生成出仓执行效率(明细)

        /// <summary>
        /// 初始化生成出仓执行效率(明细).
        /// </summary>
        /// <param name="orderId">ShippingOrder.OrderID</param>
        /// <returns>ShippingProcess List.</returns>
        private List<shipping_process_list> GenerateShippingProcessList(string orderId, CrudRepositoryBase _repo, owner_op_setting OpSetting, int step)
        {
            List<shipping_process_list> processList = new List<shipping_process_list>();

            // Step settings are read for the owner's operation setting and sorted by SEQ_NO so
            // process rows follow the configured step order.
            var stepSettingList = _repo.GetByQuery<owner_op_setting_list>(d => d.OOPS_GUID == OpSetting.OOPS_GUID, true, false).OrderBy(o => o.SEQ_NO).ToList();
            if (stepSettingList.Count == 0)
            {
                // A setting without steps is treated as a broken configuration and stops order
                // creation.
                throw new BusinessException(C.R("货主") + OpSetting.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + OpSetting.ORDER_TYPE_SC + C.R("流程设置有误,重新保存设置"));
            }

            foreach (owner_op_setting_list settingEntity in stepSettingList)
            {
                shipping_process_list process = new shipping_process_list();
                process.GUID = CommonMethod.GenerateGUID();
                process.ORDER_ID = orderId;
                process.SEQ_NO = settingEntity.SEQ_NO;
                process.EXECUTE_OPSTEP_SC = settingEntity.EXECUTE_STEP_SC;
                process.EXECUTE_OPSTEP_DESCR = settingEntity.EXECUTE_STEP_DESCR;
                process.PROCESS_STATUS = ProcessStatus.New;
                // A step is marked complete at creation when it is the New step, or when step is
                // positive and the step code is at or below step; with step 30, codes 10, 20 and
                // 40 give Complete, Complete and New.
                if (process.EXECUTE_OPSTEP_SC == OrderStatus.New || (step > 0 && process.EXECUTE_OPSTEP_SC <= step))
                {
                    process.EXECUTE_B_DATE = DateTime.Now;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                }
                processList.Add(process);
            }
            return processList;
        }
        #endregion
        #region  生成出仓执行效率(启动时间、完成时间、用时、状态)

        /// <summary>
        /// 生成出仓执行效率(启动时间、完成时间、用时、状态)
        /// </summary>
        /// <param name="orderId">ShippingOrder.OrderID</param>
        /// <param name="processList">出仓执行效率(明细)</param>
        /// <returns>ShippingProcess</returns>
        private shipping_process GenerateShippingProcess(string orderId, owner_op_setting OpSetting, List<shipping_process_list> processList)
        {
            // The summary row copies the setting's handover, loading, review, stock-up, wave and
            // weight flags, and CommonMethod.GetOperationFlowStatus computes ORDER_OPERATION_FLOW
            // from the configured flow and the step rows.
            shipping_process process = new shipping_process()
            {
                ORDER_ID = orderId,
                OOPS_GUID = OpSetting.OOPS_GUID,
                IS_ORDER_HANDOVER = OpSetting.IS_HANDOVER,
                IS_ORDER_LOADING = OpSetting.IS_LOADING,
                IS_ORDER_REVIEW = OpSetting.IS_REVIEW,
                IS_ORDER_STOCKUP = OpSetting.IS_STOCKUP,
                IS_ORDER_WAVE = OpSetting.IS_WAVE,
                IS_ORDER_WEIGHT = OpSetting.IS_WEIGHT,
                ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, OpSetting.ORDER_OPERATION_FLOW, processList, "OT", true),
            };
            return process;
        }
        #endregion
    }
}
