/*
 * Validates a batch of outbound shipping order DTOs and saves them. Each order is saved with its
 * header, transport, trade-partner, custom-field, process-step, detail and equipment records.
 * Repositories, the owner cache and a unit of work are resolved from one container. Customers,
 * carriers, transport modes and production lines are preloaded, then each DTO passes through a
 * series of checks; a failing check records a [DTO, message] pair and moves to the next order. New
 * orders get a generated ID, defaults and a process flow, while existing orders are merged with
 * their stored values and updated. Without isBatchCreate each order is committed on its own; with
 * it, all accepted entities are queued and committed together at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AutoMapper;
using Dapper;
using FluentFTP;
using FrameWork.WorkFlow;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.DataParser;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Privilege;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using QuantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy;
using SCM.Configration.DTO.Query;
using SCM.Contract.Cloud.IService.Proxy.Logistics;
using SCM.Contract.Common;
using SCM.Contract.Configration.Dto;
using SCM.Contract.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.Configration.IService.Proxy.FileServer;
using SCM.Contract.Log.DTO;
using SCM.Contract.Log.IService;
using SCM.Contract.Log.IService.Proxy;
using SCM.Contract.Mobile.Proxy;
using SCM.Contract.RoleManage.Dto;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.RoleManage.DTO.Query;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.Contract.WMS7.IService.Proxy;
using SCM.Contract.WMS7.IService.Proxy.WMSServices;
using SCM.Contract.WMS7.IService.Proxy.WMSServices.Outbound;
using SCM.Contract.WMS7.IService.Proxy.WMSServices.SuperQuery;
using SCM.Contract.WMS7.IService.Proxy.WMSServices.Transact;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.BaseInfo;
using SCM.WMS7.DTO.Query.Billing;
using SCM.WMS7.DTO.Query.DSO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.EditControl;
using SCM.WMS7.Service.Common.Processor.WorkFlow;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SQLServerLib.StoreScope;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// OutboundInfoService
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 保存方法
        /// </summary>
        /// <param name="operation">操作</param>
        /// <param name="unity">unity</param>
        /// <param name="objectList">对象列表</param>
        /// <param name="isBatchCreate">是否批量创建的标识</param>
        /// <returns>异常信息</returns>
        public List<object> SaveShippingOrder(string operation, List<object> objectList, IWmsWorkContext unity, WHConfigQueryDTO wh = null, bool isBatchCreate = false, bool isedit = false, List<SyncResult> res = null, bool isSetDefaultVal = true)
        {
            // Start time for the elapsed-time log lines below; every logged figure is measured
            // from method entry, so the numbers are cumulative rather than per step.
            var start = DateTime.Now;
            // 获取传进来的仓库信息，如果传进来了利用传进来的仓库信息创建unity。
            if (wh != null)
            {
                // When a warehouse is passed in, the container argument is replaced by one built
                // for that warehouse, and wh is passed by ref so the helper can update it; the
                // caller's unity is then not used.
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            // Fallback: take the warehouse config registered in the container, but only when it
            // carries a WH_GID; otherwise wh stays null.
            if (wh == null)
            {
                var whConfig = unity.Resolve<WHConfigQueryDTO>();
                if (whConfig != null && !string.IsNullOrEmpty(whConfig.WH_GID))
                {
                    wh = whConfig;
                }
            }
            // Every repository, the helper objects and the unit of work come from the same
            // container. The unit of work's DataContext is where the AddRange calls and Commit
            // happen later.
            var crudRepository = unity.Resolve<WMSCrudRepository>();
            var sorc = unity.Resolve<CrudRepository<shipping_order>>(); //出库单crud
            var ow = unity.Resolve<CrudRepository<owner>>();
            var osc = unity.Resolve<CrudRepository<owner_work_setting>>();
            var ic = unity.Resolve<CrudRepository<customer>>();
            var wc = unity.Resolve<CrudRepository<carrier>>();
            var ittp = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var itt = unity.Resolve<CrudRepository<shipping_transport>>();
            var usr = unity.Resolve<CrudRepository<shipping_udf>>();
            var classc = unity.Resolve<CrudRepository<owner_op_setting>>();
            var sf = unity.Resolve<CrudRepository<owner_op_setting_list>>();
            var sp = unity.Resolve<CrudRepository<shipping_process>>();
            var spl = unity.Resolve<CrudRepository<shipping_process_list>>();
            var uow = unity.Resolve<WMSUnitOfWork>();
            var impc = unity.Resolve<CrudRepository<import_setting>>();
            var imptc = unity.Resolve<CrudRepository<import_setting_detail>>();
            var sodc = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var dlc = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            var udfc = unity.Resolve<CrudRepository<shipping_detail_udf>>();
            var omm = unity.Resolve<OutboundCommonMethod>();
            var svl = unity.Resolve<CrudRepository<v_shipping_list>>();
            var lc = unity.Resolve<CrudRepository<production_line>>();
            // An operation name containing "DTO" marks the call as an import. For new orders this
            // forces ORDER_FROM_SC to "FromImport" and makes the order take a freshly generated
            // SHIPPING_ORDER_ID even if one was supplied.
            var isImport = operation.Contains("DTO") ? true : false;

            import_setting ims = null;
            // The login user and session ID are read once per call. user.TTID prefixes destination
            // warehouse IDs and selects a tenant-specific branch; sessionID is passed to the
            // appointment message sender.
            var user = UserContext.GetLoginUser();
            var sessionID = UserContext.GetUserSessionID();

            var redisCache = CacheManager.GetCache();
            // Session warehouse, used as the second choice for WH_ID when no wh is available.
            var doNo = CommonHelper.GetWarehouseFromSession();
            List<string> underFlows = new List<string>();
            //出库单
            var ss = new List<shipping_order>();
            //运输信息
            var list = new List<shipping_transport>();
            //交付方信息
            var stpList = new List<shipping_trade_partner>();
            //自定义信息
            var it = new List<shipping_udf>();
            //出库单流程
            var sptList = new List<shipping_process>();
            //出库单流程细节
            var item = new List<shipping_process_list>();

            #region  整单对象定义
            // Batch-mode accumulators for detail, lot, detail custom-field and equipment entities
            // across all orders. They are filled from each order's own lists and added to the
            // context only in the final batch commit.
            var listso = new List<shipping_order_detail>();
            var listLot = new List<shipping_detail_lot>();
            var listudf = new List<shipping_detail_udf>();
            var slie = new List<shipping_equipment_detail>();//设备
            #endregion

            //结果
            var rlist = new List<object>();
            //数据结果
            var sdmlist = new List<object>();
            //界面传值
            var dtoList = new List<ShippingOrderEditDTO>();
            // The `as` cast turns any entry that is not a ShippingOrderEditDTO into null, and the
            // preload selects below dereference every entry. The input list must therefore contain
            // only these DTOs.
            foreach (var n in objectList)
            {
                dtoList.Add(n as ShippingOrderEditDTO);
            }
            //预加载客户，驳运商，客户
            var ownerIds = dtoList.Select(n => n.OWNER_ID).Distinct().RemoveNull().ToList();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            //加载Owner缓存
            cacheOwnerInfo.AddOwners(ownerIds.ToArray(), false);
            cacheOwnerInfo.AddOwnerOpSettings(ownerIds.ToArray());//加上货主指定单据类型配置
            // Maps an owner ID to its SKU owner ID; used only to fill SKU_OWNER_ID when the DTO
            // leaves it empty.
            var dicSku = CommonMethod.GetSkuOwnerMap(ownerIds, unity);
            var transportModeOwnerids = dtoList.Select(n => n.TRANSPORT_MODE_GID).Distinct().RemoveNull().ToList();
            var customerOwnerids = dtoList.Select(n => n.CUSTOMER_ID).Distinct().RemoveNull().ToList();
            var carrierOwnerids = dtoList.Select(n => n.CARRIER_ID).Distinct().RemoveNull().ToList();

            // GroupBy plus First keeps one row per ID so ToDictionary cannot throw on duplicate
            // keys. For example, two customer rows with ID "C1" become a single entry holding the
            // first row.
            Dictionary<string, customer> dicCustomer = ic.GetByIDs<customer>(n => n.CUSTOMER_ID, customerOwnerids, false).GroupBy(n => n.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.First());
            Dictionary<string, carrier> dicCarrier = wc.GetByIDs<carrier>(n => n.CARRIER_ID, carrierOwnerids, false).GroupBy(n => n.CARRIER_ID).ToDictionary(n => n.Key, n => n.First());
            // Transport modes are fetched in one paged query. The page size equals the number of
            // distinct IDs, so every requested mode fits on the single page returned.
            SearchParameters parameter = new SearchParameters();
            parameter.PageInfo.PageSize = transportModeOwnerids.Count();
            parameter.QueryModel.Items.Add(new ConditionItem("TransportModeGID", QueryMethod.ContainsIn, transportModeOwnerids.ToArray()));
            var ownerEditList = BaseInfoServiceProxy.GetInstance().GetTransportModeQueryDtoByPage(parameter);
            Dictionary<string, TransportModeQueryDTO> dicTransportMode = ownerEditList.GroupBy(n => n.TransportModeGID).ToDictionary(n => n.Key, n => n.First());

            string printInfo3 = "SaveShippingOrder,数据预加载:{0}ms";
            #region 批量校验,如果是传来出库单头部的对象

            var ss1 = (DateTime.Now - start).TotalMilliseconds;
            LogEx.LogInfo(string.Format(printInfo3, ss1));

            // Production lines are looked up once for all distinct non-empty PRODUCT_LINE values;
            // an order whose line is not in this result is rejected in the loop.
            var lcList = lc.GetByIDs<production_line>(c => c.PRODUCTION_LINE_ID, dtoList.Where(x => !string.IsNullOrEmpty(x.PRODUCT_LINE)).Select(p=>p.PRODUCT_LINE).Distinct().ToList(), false);
            // Orders that passed every check in this call. Later orders use it to detect duplicate
            // OUTBOUND_IDs and duplicate reference keys inside the same batch before anything is
            // committed. In batch mode it also drives the post-commit logging.
            var newdtoList = new List<ShippingOrderEditDTO>();
            //设定订单类型
            this.SetOrderTypes(objectList);
            // 校验字段
            for (var l = 0; l < objectList.Count; l++)
            {
                // The previous order's errors move into the result and sdmlist is reset, so
                // sdmlist holds only the current order's errors. The "any errors, skip saving"
                // test near the end of the loop depends on this. The last order's errors are
                // flushed after the loop.
                rlist.AddRange(sdmlist);
                sdmlist = new List<object>();

                var item1 = objectList[l] as ShippingOrderEditDTO;
                // Value conversion applies only to orders without an OUTBOUND_ID and only when the
                // _isConvertValue field is set.
                if (string.IsNullOrEmpty(item1.OUTBOUND_ID) && _isConvertValue) 
                    item1 = item1.ToConvertValue<ShippingOrderEditDTO>();//御城河验证

                this.OrderToConvertValue(item1);

                // 校验生产线是否存在
                if (!string.IsNullOrEmpty(item1.PRODUCT_LINE) && !lcList.Any(c => c.PRODUCTION_LINE_ID == item1.PRODUCT_LINE))
                {
                    sdmlist.Add(new List<object>() { item1, C.R("生产线不存在") });
                    continue;
                }
                // 判断产线生产票次是不是纯数字
                if (item1.PRODUCT_LINEID_TICKET_SEQ_NO != null)
                {
                    var regex1 = new Regex("^[0-9]+$");
                    if (!regex1.Match(item1.PRODUCT_LINEID_TICKET_SEQ_NO.ToString()).Success)
                    {
                        sdmlist.Add(new List<object>() { item1, C.R("产线生产票次必须为正整数") });
                        continue;
                    }
                }

                // WH_ID is overwritten, whatever the DTO carried: the passed or container
                // warehouse first, then the session warehouse, else an empty string.
                item1.WH_ID = wh != null ? wh.WH_GID : doNo != null ? doNo.WH_GID : "";
                // Any exception from here on, including the BusinessExceptions thrown by the
                // checks, is logged and recorded as this order's [DTO, message] pair. The loop
                // then continues with the next order.
                try
                {
                    owner onr = null;


                    //自定义接口名不校验
                    if (operation != "SPECIAL")
                    {
                        // A transport mode ID that was not returned by the preload query rejects
                        // the order; the message starts with the DTO's TRANSPORT_MODE_ID.
                        if (!string.IsNullOrEmpty(item1.TRANSPORT_MODE_GID) && !dicTransportMode.ContainsKey(item1.TRANSPORT_MODE_GID))
                        {
                            var transportModeDTO = BaseInfoServiceProxy.GetInstance().GetTransportModeEditDTO(item1.TRANSPORT_MODE_GID);
                            sdmlist.Add(new List<object>() { item1, item1.TRANSPORT_MODE_ID + "," + C.R("OutboundInfoService_000004") });
                            continue;
                        }

                        //订单类型必填
                        if (!isedit)
                        {
                            if (string.IsNullOrEmpty(item1.ORDER_TYPE_SC))
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("OutboundInfoService_000005") });
                                continue;
                            }
                            else if (string.IsNullOrEmpty(item1.OWNER_ID))
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("货主不能为空") });
                                continue;
                            }
                            // The owner must be in the cache. OWNER_ID is then replaced with the
                            // ID stored on the cached owner record.
                            onr = cacheOwnerInfo.GetOwner(item1.OWNER_ID, false);
                            if (onr == null)
                            {
                                sdmlist.Add(new List<object>() { item1, item1.OWNER_ID + "," + C.R("OutboundInfoService_000006") });
                                continue;
                            }
                            else
                            {
                                item1.OWNER_ID = onr.OWNER_ID;
                                // SKU_OWNER_ID defaults to the owner's mapped SKU owner only when
                                // the DTO leaves it empty; a supplied value is kept.
                                if (string.IsNullOrEmpty(item1.SKU_OWNER_ID) && dicSku.ContainsKey(onr.OWNER_ID))
                                {
                                    item1.SKU_OWNER_ID = dicSku[item1.OWNER_ID];
                                }
                            }
                        }

                        //客户
                        customer customerInfo = null;
                        // A customer ID must exist in the preloaded dictionary; an empty ID skips
                        // the check and leaves customerInfo null.
                        if (!string.IsNullOrEmpty(item1.CUSTOMER_ID))
                        {
                            if (!dicCustomer.ContainsKey(item1.CUSTOMER_ID))
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000259") + ":" + item1.CUSTOMER_ID + C.R("TradePartner_000002") });
                                continue;
                            }
                            else
                            {
                                customerInfo = dicCustomer[item1.CUSTOMER_ID];
                            }
                        }
                        //承运商
                        carrier carrierInfo = null;
                        // Carrier IDs are checked the same way against the preloaded carriers.
                        if (!string.IsNullOrEmpty(item1.CARRIER_ID))
                        {
                            if (!dicCarrier.ContainsKey(item1.CARRIER_ID))
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("OutboundInfoService_000007") + ":" + item1.CARRIER_ID + C.R("BillingService_000015") });
                                continue;
                            }
                            else
                            {
                                carrierInfo = dicCarrier[item1.CARRIER_ID];
                            }
                        }
                        //补全客户和承运商信息
                        if (customerInfo != null)
                        {
                            item1.CUSTOMER_NAME = string.IsNullOrEmpty(item1.CUSTOMER_NAME) ? customerInfo.CUSTOMER_NAME : item1.CUSTOMER_NAME;
                            item1.CUSTOMER_ADDRESS = string.IsNullOrEmpty(item1.CUSTOMER_ADDRESS) ? customerInfo.CUSTOMER_ADDRESS : item1.CUSTOMER_ADDRESS;
                            item1.CUSTOMER_CITY = string.IsNullOrEmpty(item1.CUSTOMER_CITY) ? customerInfo.CUSTOMER_CITY : item1.CUSTOMER_CITY;
                            item1.CUSTOMER_CONTACT = string.IsNullOrEmpty(item1.CUSTOMER_CONTACT) ? customerInfo.CUSTOMER_CONTACT1 : item1.CUSTOMER_CONTACT;
                            item1.CUSTOMER_COUNTRY = string.IsNullOrEmpty(item1.CUSTOMER_COUNTRY) ? customerInfo.CUSTOMER_COUNTRY : item1.CUSTOMER_COUNTRY;
                            item1.CUSTOMER_EMAIL = string.IsNullOrEmpty(item1.CUSTOMER_EMAIL) ? customerInfo.CUSTOMER_EMAIL1 : item1.CUSTOMER_EMAIL;
                            item1.CUSTOMER_FAX = string.IsNullOrEmpty(item1.CUSTOMER_FAX) ? customerInfo.CUSTOMER_FAX1 : item1.CUSTOMER_FAX;
                            item1.CUSTOMER_PHONE = string.IsNullOrEmpty(item1.CUSTOMER_PHONE) ? customerInfo.CUSTOMER_PHONE1 : item1.CUSTOMER_PHONE;
                            item1.CUSTOMER_STATE = string.IsNullOrEmpty(item1.CUSTOMER_STATE) ? customerInfo.CUSTOMER_STATE : item1.CUSTOMER_STATE;
                            item1.CUSTOMER_ZIP = string.IsNullOrEmpty(item1.CUSTOMER_ZIP) ? customerInfo.CUSTOMER_ZIP : item1.CUSTOMER_ZIP;
                            item1.CUSTOMER_STREET_NAME = string.IsNullOrEmpty(item1.CUSTOMER_STREET_NAME) ? customerInfo.CUSTOMER_STREET_NAME : item1.CUSTOMER_STREET_NAME;
                            item1.CUSTOMER_GROUP = string.IsNullOrEmpty(item1.CUSTOMER_GROUP) ? customerInfo.CUSTOMER_GROUP : item1.CUSTOMER_GROUP;

                            // For this one tenant code, SO_UDF4 is overwritten with SO_REMARK, but
                            // only when a customer record was found.
                            if (user.TTID == "IXROLIX")
                            {
                                item1.SO_UDF4 = item1.SO_REMARK;
                            }
                        }
                        // Carrier fields follow the same fill-when-blank rule, again using the
                        // first contact, email, fax and phone slots of the stored carrier.
                        if (carrierInfo != null)
                        {
                            item1.CARRIER_NAME = string.IsNullOrEmpty(item1.CARRIER_NAME) ? carrierInfo.CARRIER_NAME : item1.CARRIER_NAME;
                            item1.CARRIER_ADDRESS = string.IsNullOrEmpty(item1.CARRIER_ADDRESS) ? carrierInfo.CARRIER_ADDRESS : item1.CARRIER_ADDRESS;
                            item1.CARRIER_CITY = string.IsNullOrEmpty(item1.CARRIER_CITY) ? carrierInfo.CARRIER_CITY : item1.CARRIER_CITY;
                            item1.CARRIER_CONTACT = string.IsNullOrEmpty(item1.CARRIER_CONTACT) ? carrierInfo.CARRIER_CONTACT1 : item1.CARRIER_CONTACT;
                            item1.CARRIER_COUNTRY = string.IsNullOrEmpty(item1.CARRIER_COUNTRY) ? carrierInfo.CARRIER_COUNTRY : item1.CARRIER_COUNTRY;
                            item1.CARRIER_COUNTY = string.IsNullOrEmpty(item1.CARRIER_COUNTY) ? carrierInfo.CARRIER_COUNTY : item1.CARRIER_COUNTY;
                            item1.CARRIER_EMAIL = string.IsNullOrEmpty(item1.CARRIER_EMAIL) ? carrierInfo.CARRIER_EMAIL1 : item1.CARRIER_EMAIL;
                            item1.CARRIER_FAX = string.IsNullOrEmpty(item1.CARRIER_FAX) ? carrierInfo.CARRIER_FAX1 : item1.CARRIER_FAX;
                            item1.CARRIER_PHONE = string.IsNullOrEmpty(item1.CARRIER_PHONE) ? carrierInfo.CARRIER_PHONE1 : item1.CARRIER_PHONE;
                            item1.CARRIER_STATE = string.IsNullOrEmpty(item1.CARRIER_STATE) ? carrierInfo.CARRIER_STATE : item1.CARRIER_STATE;
                            item1.CARRIER_ZIP = string.IsNullOrEmpty(item1.CARRIER_ZIP) ? carrierInfo.CARRIER_ZIP : item1.CARRIER_ZIP;
                            item1.CARRIER_STREET_NAME = string.IsNullOrEmpty(item1.CARRIER_STREET_NAME) ? carrierInfo.CARRIER_STREET_NAME : item1.CARRIER_STREET_NAME;
                        }
                    }

                    string xms = "SaveShippingOrder,SPECIAL:{0}ms";
                    var s1 = (DateTime.Now - start).TotalMilliseconds;
                    LogEx.LogInfo(string.Format(xms, s1));

                    //检查单头外部单号
                    shipping_order sor = null;
                    shipping_transport itt1 = null;
                    shipping_trade_partner ttpr = null;
                    shipping_udf usr1 = null;

                    // A non-edit import never looks up an existing order, so it always takes the
                    // create path. Otherwise a supplied SHIPPING_ORDER_ID loads the stored order,
                    // and whether sor is null decides create versus update below.
                    if (isImport && !isedit)
                    {
                        if (sor == null)
                        {
                            isImport = true;
                        }
                        else
                        {
                            item1.SHIPPING_ORDER_ID = sor.SHIPPING_ORDER_ID;
                        }
                    }
                    else if (!string.IsNullOrEmpty(item1.SHIPPING_ORDER_ID))
                    {
                        sor = crudRepository.GetByID<shipping_order>(item1.SHIPPING_ORDER_ID);
                    }


                    //出库控制项
                    owner_op_setting classifyMo = null;
                    List<owner_op_setting_list> owner_op_setting_lists = null;
                    var errMsg = String.Empty;


                    //检查数据编码的方式转换
                    CommonMethod.ConvertNULL<ShippingOrderEditDTO>(item1, isInputLpnCase: true);

                    #region  检查参考单号是否重复
                    // A lock object is created for each order and disposed in the finally block on
                    // every exit, including the continue statements inside the try. It is actually
                    // taken only when a reference-key check runs below.
                    QuantumLockManagerProxy locker = QuantumLockManagerProxy.GetQuantumLockManager("SaveShippingOrder", null, null, QuantumLockManagerProxy.LockCondition.NoWait);
                    try
                    {
                        // The lock is scoped to the current warehouse. The expiry set here is
                        // replaced by 300000 once the lock is initialised with a key.
                        locker.SetWhId(CommonMethod.GetWhGid(unity));
                        locker.SetExpireTime(3600000);

                        // Reference-key duplicate check driven by the owner's SYS-10002 setting. A
                        // missing setting, a blank value or "Y" skips the check. "N" checks
                        // EXTERNAL_ORDER_ID alone. Any other value is a comma-separated list of
                        // DTO field names.
                        var settingdata = CacheMethod.GetSetting("SYS-10002", item1.OWNER_ID, unity);
                        if (settingdata != null && !string.IsNullOrWhiteSpace(settingdata.VALUE) && settingdata.VALUE != "Y")
                        {
                            List<string> settingFields = new List<string>();
                            if (settingdata.VALUE != "N")
                            {
                                var splitFields = settingdata.VALUE.Split(',').RemoveNull().Distinct().ToList();
                                settingFields.AddRange(splitFields);
                            }

                            // EXTERNAL_ORDER_ID is always part of the key and sits first when it
                            // was not configured. For example, value "SO_ID,CUSTOMER_ID" gives the
                            // fields [EXTERNAL_ORDER_ID, SO_ID, CUSTOMER_ID].
                            if (settingFields.Count == 0 || !settingFields.Contains("EXTERNAL_ORDER_ID"))
                            {
                                settingFields.Insert(0, "EXTERNAL_ORDER_ID");
                            }


                            // The key is built from the DTO's values for those fields. A key that
                            // is nothing but "|" characters once they are stripped, meaning every
                            // field is empty, skips both the lock and the check.
                            var uniqueKey = item1.GenerateUniqueKey(settingFields.ToArray());
                            if (!string.IsNullOrWhiteSpace(uniqueKey.Replace("|", "")))
                            {
                                // Locking on the key makes concurrent saves with the same
                                // reference values contend for one lock while this order is
                                // checked and saved.
                                locker.Init(uniqueKey, null, QuantumLockManagerProxy.LockCondition.NoWait);
                                locker.SetExpireTime(300000);
                                locker.Lock();

                                var settingFieldsList = settingFields;
                                // differenceFilds is the first configured name that is not a DTO
                                // property; properties holds the configured names that do exist on
                                // the DTO.
                                var shippingOrderFields = typeof(ShippingOrderEditDTO).GetProperties().ToList().Select(p => p.Name).ToList();
                                var differenceFilds = settingFieldsList.FirstOrDefault(p => !shippingOrderFields.Contains(p));
                                var properties = typeof(ShippingOrderEditDTO).GetProperties().Where(p=> settingFieldsList.Contains(p.Name)).ToList();

                                var lambda = new DefaultLambdaExpression<ShippingOrderEditDTO>();
                                var dic = new Dictionary<string, string>();
                                // The database query starts by excluding cancelled orders. The
                                // in-memory lambda, the query and dic all receive the same field
                                // conditions, and dic also supplies the text of the duplicate
                                // message.
                                var lambdav_shipping_list = new DefaultLambdaExpression<v_shipping_list>(p => p.ORDER_STATUS_SC != CommonStatus.Cancelled);
                                foreach (PropertyInfo propertyInfo in properties)
                                {
                                    var propertyValue = propertyInfo.GetValue(item1, null);
                                    // Null values and values that CheckIsNull judges empty are
                                    // left out. An order with an empty SO_ID is therefore matched
                                    // only on its other key fields.
                                    if (propertyValue != null && !CommonMethod.CheckIsNull(propertyValue.ToString()))
                                    {
                                        lambdav_shipping_list.Append(propertyInfo.Name, propertyValue);
                                        lambda.Append(propertyInfo.Name, propertyValue);
                                        dic.Add(propertyInfo.Name, propertyValue.ToString());
                                    }
                                }

                                // First non-cancelled stored order that matches every non-empty
                                // key field.
                                var ttpr1 = svl.GetQueryableByQuery(lambdav_shipping_list.GetExpression(), false).FirstOrDefault();

                                // A configured field name that is not on the DTO, combined with a
                                // match belonging to another order, fails with an error naming
                                // that field.
                                if (!string.IsNullOrEmpty(differenceFilds) && ttpr1.SHIPPING_ORDER_ID != item1.SHIPPING_ORDER_ID)
                                {
                                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000009"), differenceFilds));
                                }
                                //批量导入的情况下，如果有新增加的订单在数据库里面没有，应该从批处理中去找到，而不是报错。
                                ShippingOrderEditDTO sorda1 = null;
                                // In batch mode, orders accepted earlier in this call are not yet
                                // committed, so the same conditions are compiled and run against
                                // newdtoList first.
                                if (isBatchCreate)
                                {
                                    sorda1 = newdtoList.FirstOrDefault(lambda.GetExpression().Compile());
                                }

                                // Falls back to the database match when no batch order matched.
                                if (sorda1 == null)
                                {
                                    sorda1 = WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderEditDTO>(ttpr1);
                                }

                                // A match with a different SHIPPING_ORDER_ID is a duplicate. The
                                // message lists each key field as label, "：", value and ",",
                                // followed by the existing order's ID. It goes straight into the
                                // result, and into res when res is given, rather than into
                                // sdmlist.
                                if (sorda1 != null && sorda1.SHIPPING_ORDER_ID != item1.SHIPPING_ORDER_ID)
                                {
                                    var lastCheckInfo=string.Empty;
                                    foreach (var data in dic)
                                    {
                                        lastCheckInfo += C.R(data.Key) + "：" + data.Value +",";
                                    }

                                    lastCheckInfo+= C.R(string.Format(C.R("OutboundInfoService_000010"), sorda1.SHIPPING_ORDER_ID));
                                    if (res != null)
                                        res.Add(CommonMethod.BuildSyncResult(new BusinessException(lastCheckInfo, "OT000002")));
                                    rlist.Add(new List<object>() { item1, lastCheckInfo });
                                    continue;
                                }

                                string printInfo = "SaveShippingOrder,验证:{0}ms";
                                var s = (DateTime.Now - start).TotalMilliseconds;
                                LogEx.LogInfo(string.Format(printInfo, s));
                            }
                        }

                        #endregion

                        // Edit mode requires an existing order; without one this throws and the
                        // order is recorded as failed.
                        if (isedit && sor == null)
                        {
                            throw new BusinessException(C.R("OutboundInfoService_000008"));
                        }

                        //检查仓库
                        if (string.IsNullOrEmpty(item1.WH_ID))
                        {
                            item1.WH_ID = wh.WH_GID;
                        }
                        //转换为GID;
                        if (!string.IsNullOrEmpty(item1.DEST_WH_ID))
                        {
                            item1.DEST_WH_GID = user.TTID + "." + item1.DEST_WH_ID;
                        }
                        //检查仓库
                        if (string.IsNullOrEmpty(item1.WH_ID))
                        {
                            item1.WH_ID = wh.WH_GID;
                        }
                        //转换为GID;
                        if (!string.IsNullOrEmpty(item1.DEST_WH_ID))
                        {
                            item1.DEST_WH_GID = user.TTID + "." + item1.DEST_WH_ID;
                        }

                        // true means the create path, false the update path. The flag decides
                        // whether process steps are built, which log texts are written, whether
                        // entities are detached on a detail failure and which flag goes to
                        // SaveDtoInfoPIM.
                        var repeatOr1 = true;
                        if (sor == null)
                        {
                            // A new order's OUTBOUND_ID must be unique. The check covers orders
                            // accepted earlier in this batch (batch mode only) and non-cancelled
                            // stored orders.
                            if (!string.IsNullOrEmpty(item1.OUTBOUND_ID))
                            {
                                if (isBatchCreate && newdtoList.Any(n => n.OUTBOUND_ID == item1.OUTBOUND_ID))
                                {
                                    sdmlist.Add(new List<object>() { item1, C.R("OUTBOUND_ID") + "：" + item1.OUTBOUND_ID + C.R("OutboundInfoService_000011") });
                                    continue;
                                }

                                var hasoutbound = sorc.Get(q => q.OUTBOUND_ID == item1.OUTBOUND_ID && q.ORDER_STATUS_SC != CommonStatus.Cancelled, false);
                                if (hasoutbound != null)
                                {
                                    sdmlist.Add(new List<object>() { item1, C.R("OUTBOUND_ID") + "：" + item1.OUTBOUND_ID + C.R("OutboundInfoService_000011") });
                                    continue;
                                }
                            }


                            //设置主键
                            item1.SHIPPING_ORDER_ID = isImport || string.IsNullOrEmpty(item1.SHIPPING_ORDER_ID) ? ((onr ?? cacheOwnerInfo.GetOwner(item1.OWNER_ID, false)).SO_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", wh)) : item1.SHIPPING_ORDER_ID;

                            // Default rules are initialised for the owner and applied first from
                            // the order, then from the customer. The customer is mapped to an edit
                            // DTO, or null when not found, and the collected defaults are then
                            // written onto the DTO.
                            if (isSetDefaultVal)
                            {
                                var dao = unity.Resolve<DataDefaultRuleOutboundProcessor>();
                                dao.Init(item1.OWNER_ID, null);
                                dao.SetShippingOrderData(item1);

                                CustomerEditDTO customerDTO = null;
                                if (!string.IsNullOrEmpty(item1.CUSTOMER_ID))
                                {

                                    var customer = ic.GetByID(item1.CUSTOMER_ID);

                                    if (customer != null)
                                    {
                                        customerDTO = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<customer, CustomerEditDTO>(customer);
                                    }
                                }
                                dao.SetCustomerData(customerDTO);
                                CommonMethod.SetDataDefault(item1, dao.GetDefaultSetting(), false, CommonMethod.GetDefShippingOrderData(item1));
                            }

                            // Empty Y/N flags default to "N"; IS_SHIPPING_ALLOWED is forced to "Y"
                            // for every new order.
                            item1.IS_BILLING = string.IsNullOrEmpty(item1.IS_BILLING) ? "N" : item1.IS_BILLING;
                            item1.IS_CANCEL = string.IsNullOrEmpty(item1.IS_CANCEL) ? "N" : item1.IS_CANCEL;
                            item1.IS_EDI_SYNC = string.IsNullOrEmpty(item1.IS_EDI_SYNC) ? "N" : item1.IS_EDI_SYNC;
                            item1.IS_EDI_SYNC_T = string.IsNullOrEmpty(item1.IS_EDI_SYNC_T) ? "N" : item1.IS_EDI_SYNC_T;
                            item1.IS_INVOICE_PRINT = string.IsNullOrEmpty(item1.IS_INVOICE_PRINT) ? "N" : item1.IS_INVOICE_PRINT;
                            item1.IS_RECEIPT_PRINT = string.IsNullOrEmpty(item1.IS_RECEIPT_PRINT) ? "N" : item1.IS_RECEIPT_PRINT;
                            item1.IS_WAVE = string.IsNullOrEmpty(item1.IS_WAVE) ? "N" : item1.IS_WAVE;
                            item1.IS_SHIPPING_ALLOWED = "Y";

                            #region 给货主编码PIM的Key的赋值
                            //数据编码
                            item1 = item1.SaveDtoInfoPIM(item1.ORDER_TYPE_SC, item1.SKU_OWNER_ID, "ShippingOrder", CommonMethod.BuildOrderPimDtoField(), repeatOr1) as ShippingOrderEditDTO;
                            string printInfo1 = "SaveShippingOrder,SaveDtoInfoPIM:{0}ms";
                            var s2 = (DateTime.Now - start).TotalMilliseconds;
                            LogEx.LogInfo(string.Format(printInfo1, s2));
                            #endregion

                            // New orders always start as New and active. Imports are tagged
                            // "FromImport"; otherwise the supplied source is kept, and an empty
                            // source becomes "FromManual".
                            item1.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            item1.IS_ACTIVE = "Y";
                            if (string.IsNullOrEmpty(item1.PRIORITY))
                            {
                                //出库单优先级，分为3个级别
                                item1.PRIORITY = "Middle";
                            }
                            item1.ORDER_FROM_SC = isImport ? "FromImport" : item1.ORDER_FROM_SC;
                            if (string.IsNullOrEmpty(item1.ORDER_FROM_SC))
                            {
                                item1.ORDER_FROM_SC = "FromManual";
                            }

                            if (item1.ORDER_STATUS_SC != "0")
                            {
                                item1.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            }
                            // A missing ORDER_DATE defaults to now.
                            item1.ORDER_DATE = item1.ORDER_DATE != null ? item1.ORDER_DATE : DateTime.Now;
                            // SKU_COUNT is the number of distinct SKU IDs in the detail list; SKUs
                            // A, A and B give 2. The detail list must not be null here.
                            item1.SKU_COUNT = item1.ShippingOrderDetailList.Select(n => n.SKU_ID).ToList().Distinct().Count();

                            //控制项处理
                            var classifyList = cacheOwnerInfo.GetOwnerOpSettings(item1.SKU_OWNER_ID).Where(d => d.ORDER_TYPE_SC == item1.ORDER_TYPE_SC && d.IS_ACTIVE.Equals("Y")).ToList();
                            if (classifyList != null && classifyList.Count > 0)
                            {
                                string[] arr = classifyList.Select(n => n.OOPS_GUID).ToArray();
                                cacheOwnerInfo.AddOwnerOpSettingLists(arr);
                                cacheOwnerInfo.AddOwnerOpSettingFilters(arr);
                                classifyMo = omm.ReturnSettngFilter(unity, item1, classifyList, null);
                            }

                            if (classifyMo == null)
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000242") + item1.OWNER_ID + ",[" + item1.ORDER_TYPE_SC + "]" + C.R("OutboundInfoService_000012") });
                                continue;
                            }

                            #region 做判断
                            //非手工
                            if (classifyMo.IS_MANUL.Equals("N") && item1.ORDER_FROM_SC.Equals("FromManual"))
                            {

                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000242") + item1.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + item1.ORDER_TYPE_SC + C.R("OutboundInfoService_000013") });
                                continue;
                            }

                            //非so单
                            if (classifyMo.IS_SO.Equals("N") && item1.ORDER_FROM_SC.Equals("FromSo"))
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000242") + item1.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + item1.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "SO" });
                                continue;
                            }

                            //非oms单
                            if (classifyMo.IS_OMS.Equals("N") && item1.ORDER_FROM_SC.Equals("FromOms"))
                            {

                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000242") + item1.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + item1.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "OMS" });
                                continue;
                            }

                            //不是edi单
                            if (classifyMo.IS_EDI.Equals("N") && item1.ORDER_FROM_SC.Equals("FromEdi"))
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000242") + item1.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + item1.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + C.R("OutboundInfoService_000015") });
                                continue;
                            }

                            //不是import单
                            if (classifyMo.IS_IMPORT.Equals("N") && item1.ORDER_FROM_SC.Equals("FromImport"))
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000242") + item1.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + item1.ORDER_TYPE_SC + C.R("OutboundInfoService_000016") });
                                continue;
                            }
                            #endregion

                            // The setting's steps, ordered by SEQ_NO, become the order's process
                            // list later; a setting without steps rejects the order.
                            owner_op_setting_lists = cacheOwnerInfo.GetOwnerOpSettingLists(classifyMo.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();

                            //当前步骤状态为空，则提示空异常信息
                            if (owner_op_setting_lists.Count == 0)
                            {
                                sdmlist.Add(new List<object>() { item1, C.R("BaseInfoService_000242") + item1.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + item1.ORDER_TYPE_SC + C.R("OutboundInfoService_000017") });
                                continue;
                            }

                            string printInfo11 = "SaveShippingOrder,ownersettinglist:{0}ms";
                            var ss2 = (DateTime.Now - start).TotalMilliseconds;
                            LogEx.LogInfo(string.Format(printInfo11, ss2));

                            #region  映射DTO到Model
                            // The DTO is mapped into four new entities: header, transport, trade
                            // partner and custom fields. They are not added to the context here;
                            // the process block queues them and they are added at commit time.
                            sor = new shipping_order();
                            WmsAutoMapper.Mapper.Map(item1, sor);
                            this.AutoFillModelData<shipping_order>(sor);
                            CommonMethod.ConvertNULL<shipping_order>(sor, isInputLpnCase: true);

                            itt1 = new shipping_transport();
                            WmsAutoMapper.Mapper.Map(item1, itt1);
                            this.AutoFillModelData<shipping_transport>(itt1);

                            ttpr = new shipping_trade_partner();
                            WmsAutoMapper.Mapper.Map(item1, ttpr);
                            this.AutoFillModelData<shipping_trade_partner>(ttpr);

                            usr1 = new shipping_udf();
                            WmsAutoMapper.Mapper.Map(item1, usr1);
                            this.AutoFillModelData<shipping_udf>(usr1);
                            #endregion
                        }
                        else
                        {
                            // Update path: the stored order supplies whatever the caller must not
                            // change or left empty.
                            repeatOr1 = false;
                            // A total whose value on the DTO reads as 0 keeps the stored total.
                            // For example, TOTAL_ORDER_QTY 0 on the DTO and 50 stored gives 50,
                            // while 30 on the DTO is kept.
                            item1.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecValue(item1.TOTAL_ORIGINAL_QTY) == 0 ? sor.TOTAL_ORIGINAL_QTY : item1.TOTAL_ORIGINAL_QTY;
                            item1.TOTAL_ORDER_QTY = CommonMethod.GetDecValue(item1.TOTAL_ORDER_QTY) == 0 ? sor.TOTAL_ORDER_QTY : item1.TOTAL_ORDER_QTY;
                            item1.TOTAL_CASE_QTY = CommonMethod.GetDecValue(item1.TOTAL_CASE_QTY) == 0 ? sor.TOTAL_CASE_QTY : item1.TOTAL_CASE_QTY;
                            item1.TOTAL_AMOUNT = CommonMethod.GetDecValue(item1.TOTAL_AMOUNT) == 0 ? sor.TOTAL_AMOUNT : item1.TOTAL_AMOUNT;
                            item1.TOTAL_GROSS_WGT = CommonMethod.GetDecValue(item1.TOTAL_GROSS_WGT) == 0 ? sor.TOTAL_GROSS_WGT : item1.TOTAL_GROSS_WGT;
                            item1.TOTAL_NET_WGT = CommonMethod.GetDecValue(item1.TOTAL_NET_WGT) == 0 ? sor.TOTAL_NET_WGT : item1.TOTAL_NET_WGT;
                            item1.TOTAL_VOLUME = CommonMethod.GetDecValue(item1.TOTAL_VOLUME) == 0 ? sor.TOTAL_VOLUME : item1.TOTAL_VOLUME;
                            item1.TOTAL_STOCKUP_QTY = CommonMethod.GetDecValue(item1.TOTAL_STOCKUP_QTY) == 0 ? sor.TOTAL_STOCKUP_QTY : item1.TOTAL_STOCKUP_QTY;
                            // An order already assigned to a wave keeps its wave and wave action
                            // whatever the DTO says.
                            if(!string.IsNullOrEmpty(sor.WAVE_ID))
                            {
                                item1.WAVE_ID = sor.WAVE_ID;
                                item1.WAVE_ACTION_ID = sor.WAVE_ACTION_ID;
                            }

                            // Statuses, OUTBOUND_ID, CLOSED_DATE, SKU_COUNT and the Y/N flags are
                            // taken from the stored order, so a save cannot change them.
                            item1.ORDER_STATUS_SC = sor.ORDER_STATUS_SC.ToString();
                            item1.PREALLOCATED_STATUS_SC = sor.PREALLOCATED_STATUS_SC.ToString();
                            item1.STOCKUP_STATUS_SC = sor.STOCKUP_STATUS_SC.ToString();
                            item1.OUTBOUND_ID = sor.OUTBOUND_ID;
                            item1.CLOSED_DATE = sor.CLOSED_DATE;
                            item1.SKU_COUNT = sor.SKU_COUNT;
                            item1.ACTUAL_WEIGHT = CommonMethod.GetDecValue(item1.ACTUAL_WEIGHT) == 0 ? sor.ACTUAL_WEIGHT : item1.ACTUAL_WEIGHT;
                            item1.IS_BILLING = sor.IS_BILLING;
                            item1.IS_CANCEL = sor.IS_CANCEL;
                            item1.IS_EDI_SYNC = sor.IS_EDI_SYNC;
                            item1.IS_EDI_SYNC_T = sor.IS_EDI_SYNC_T;
                            item1.IS_WAVE = sor.IS_WAVE;
                            item1.IS_SHIPPING_ALLOWED = sor.IS_SHIPPING_ALLOWED;
                            // For a stored order still in New, the four quantity totals on the DTO
                            // are set to 0.
                            if (sor.ORDER_STATUS_SC == OrderStatus.New)
                            {
                                //新建状态清空数量
                                CommonMethod.UpdateQty<ShippingOrderEditDTO>(item1, 0, new string[] { "TOTAL_ORIGINAL_QTY", "TOTAL_ORDER_QTY", "CONTAINER_QTY", "TOTAL_STOCKUP_QTY" });
                            }

                            // In edit mode the stored order's full DTO is merged with the incoming
                            // one, and the creation audit fields are restored from the stored row.
                            if (isedit)
                            {
                                item1 = CommonMethod.MapData<ShippingOrderEditDTO, ShippingOrderEditDTO>(GetShippingOrder(sor.SHIPPING_ORDER_ID), item1, null, "", false, false, false, false);
                                item1.CREATED_DATE = sor.CREATED_DATE;
                                item1.CREATED_BY = sor.CREATED_BY;
                            }
                            // The source always comes from the stored order, falling back to
                            // "FromManual"; a status of "0" is normalised to New.
                            item1.ORDER_FROM_SC = sor.ORDER_FROM_SC;
                            if (string.IsNullOrEmpty(item1.ORDER_FROM_SC))
                            {
                                item1.ORDER_FROM_SC = "FromManual";
                            }
                            if (item1.ORDER_STATUS_SC == "0")
                            {
                                item1.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            }

                            //检查编辑控制
                            string owner = string.IsNullOrEmpty(item1.SKU_OWNER_ID) ? item1.OWNER_ID : item1.SKU_OWNER_ID;
                            // Edit control is checked against the SKU owner when present, else the
                            // owner; a refusal surfaces through the per-order catch.
                            CheckEditControl(unity, owner, item1.ORDER_TYPE_SC, item1.ORDER_FROM_SC, EnumEditControl.EditType_SaveOrder);

                            item1.ORDER_DATE = item1.ORDER_DATE != null ? item1.ORDER_DATE : DateTime.Now;
                            // The merged DTO is mapped onto the tracked header entity and marked
                            // for update.
                            WmsAutoMapper.Mapper.Map(item1, sor);
                            this.AutoFillModelData<shipping_order>(sor);
                            crudRepository.Update<shipping_order>(sor);

                            //数据编码保存
                            item1 = item1.SaveDtoInfoPIM(item1.ORDER_TYPE_SC, item1.SKU_OWNER_ID, "ShippingOrder", CommonMethod.BuildOrderPimDtoField(), repeatOr1) as ShippingOrderEditDTO;


                            // Transport, trade-partner and custom-field rows are each updated in
                            // place when one exists. When none exists, a new row is inserted only
                            // if DTOValueIsNull, given SHIPPING_ORDER_ID, returns false.
                            itt1 = itt.GetByID(item1.SHIPPING_ORDER_ID);
                            if (itt1 == null)
                            {
                                itt1 = new shipping_transport();
                                WmsAutoMapper.Mapper.Map(item1, itt1);
                                if (!CommonMethod.DTOValueIsNull(itt1, "SHIPPING_ORDER_ID")) //检测是运输信息不全则不保存
                                {
                                    this.AutoFillModelData<shipping_transport>(itt1);
                                    itt.Insert(itt1);
                                }
                            }
                            else
                            {
                                if (ims != null)
                                {
                                    //更新前检查更新数据
                                    item1 = CommonMethod.CheckUpdateData("UPDATE", ims, item1, WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(sor, new ShippingOrderEditDTO())) as ShippingOrderEditDTO;
                                }

                                WmsAutoMapper.Mapper.Map(item1, itt1);
                                this.AutoFillModelData<shipping_transport>(itt1);
                            }

                            ttpr = ittp.GetByID(item1.SHIPPING_ORDER_ID);
                            if (ttpr == null)
                            {
                                ttpr = new shipping_trade_partner();
                                WmsAutoMapper.Mapper.Map(item1, ttpr);
                                if (!CommonMethod.DTOValueIsNull(ttpr, "SHIPPING_ORDER_ID")) //检测是否已经有效填写
                                {
                                    this.AutoFillModelData<shipping_trade_partner>(ttpr);
                                    ittp.Insert(ttpr);
                                }
                            }
                            else
                            {
                                WmsAutoMapper.Mapper.Map(item1, ttpr);
                                this.AutoFillModelData<shipping_trade_partner>(ttpr);
                            }

                            usr1 = usr.GetByID(item1.SHIPPING_ORDER_ID);
                            if (usr1 == null)
                            {
                                usr1 = new shipping_udf();
                                WmsAutoMapper.Mapper.Map(item1, usr1);
                                if (!CommonMethod.DTOValueIsNull(usr1, "SHIPPING_ORDER_ID")) //检测是否已经有效填写
                                {
                                    this.AutoFillModelData<shipping_udf>(usr1);
                                    usr.Insert(usr1);
                                }
                            }
                            else
                            {
                                if (ims != null)
                                {
                                    //更新前检查更新数据
                                    item1 = CommonMethod.CheckUpdateData("UPDATE", ims, item1, WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(sor, new ShippingOrderEditDTO())) as ShippingOrderEditDTO;
                                }
                                WmsAutoMapper.Mapper.Map(item1, usr1);
                                this.AutoFillModelData<shipping_udf>(usr1);
                                crudRepository.Update<shipping_order>(sor);
                            }

                        }

                        //出库单详情
                        var listO = new List<shipping_order_detail>();
                        var listL = new List<shipping_detail_lot>();
                        var listU = new List<shipping_detail_udf>();
                        #region  退货申请
                        //出库单状态为新建且有退货供应商时，补全供应商名称
                        if (sor.ORDER_STATUS_SC == OrderStatus.New && !string.IsNullOrWhiteSpace(sor.RETURN_VENDOR_ID))
                        {
                            var v = unity.Resolve<VendorService>();
                            var dtov = v.GetVendorEditDTOById(sor.RETURN_VENDOR_ID);
                            if (dtov == null)
                            {
                                throw new BusinessException(C.R("OutboundInfoService_000018"));
                            }
                            sor.RETURN_VENDOR_NAME = dtov.VENDOR_NAME;
                            item1.RETURN_VENDOR_NAME = dtov.VENDOR_NAME;
                        }

                        #endregion



                        // Detail lines inherit the header's EXTERNAL_ORDER_ID when they have none,
                        // and always take its OWNER_ID and SHIPPING_ORDER_ID.
                        if (item1.ShippingOrderDetailList.Count > 0)
                        {
                            var sorItemList = new List<object>();
                            foreach (var n in item1.ShippingOrderDetailList)
                            {
                                if (string.IsNullOrEmpty(n.EXTERNAL_ORDER_ID))
                                {
                                    n.EXTERNAL_ORDER_ID = item1.EXTERNAL_ORDER_ID;
                                }
                                n.OWNER_ID = item1.OWNER_ID;
                                n.SHIPPING_ORDER_ID = item1.SHIPPING_ORDER_ID;
                                sorItemList.Add(n);
                            }
                            // The related entities are attached to the header before the details
                            // are saved. The detail save fills listO, listL and listU, which batch
                            // mode later collects.
                            sor.shipping_trade_partner = ttpr;
                            sor.shipping_transport = itt1;
                            sor.shipping_udf = usr1;
                            var eio = SaveShippingOrderDetail(operation, sorItemList, sor, unity, uow, ims, listO, listL, listU, repeatOr1, isBatchCreate, isSetDefaultVal, true, true);
                            if (eio.Count > 0)
                            {
                                // Detail errors are joined with ";" from the message element of
                                // each error pair.
                                sdmlist.Add(new List<object>() { item1, string.Join(";", eio.Select(p => (p as List<object>)[1].ToString()).ToList()) });
                                // On the update path the header and its related entities are
                                // already tracked. Detaching them keeps their pending changes out
                                // of any later Commit on this unit of work.
                                if (!repeatOr1) new object[] { sor, itt1, ttpr, usr1 }.ToList().ForEach(e => uow.DataContext.Entry(e).State = EntityState.Detached);
                                continue;
                            }
                        }
                        else
                        {

                            //修改了外部单号，或者修改了SO号，则更新明细的
                            if (item1.ORIGINAL_EXTERNAL_ORDER_ID != item1.EXTERNAL_ORDER_ID || item1.ORIGINAL_SO_ID != item1.SO_ID)
                            {
                                var shippingOrderSobj = sodc.GetByQuery(s => s.SHIPPING_ORDER_ID == item1.SHIPPING_ORDER_ID, true, false);
                                foreach (var so in shippingOrderSobj)
                                {
                                    if (item1.ORIGINAL_EXTERNAL_ORDER_ID != item1.EXTERNAL_ORDER_ID)
                                    {
                                        so.EXTERNAL_ORDER_ID = item1.EXTERNAL_ORDER_ID;
                                    }

                                    if (item1.ORIGINAL_SO_ID != item1.SO_ID)
                                    {
                                        so.SO_ID = item1.SO_ID;
                                    }
                                    so.OWNER_ID = item1.OWNER_ID;
                                    so.SHIPPING_ORDER_ID = item1.SHIPPING_ORDER_ID;
                                    sodc.Update(so);
                                }
                            }
                        }

                        string printInfo31 = "SaveShippingOrder,ShippingOrderDetailList:{0}ms";
                        var ss11 = (DateTime.Now - start).TotalMilliseconds;
                        LogEx.LogInfo(string.Format(printInfo31, ss11));

                        //设备信息
                        var equipmentRecord = new List<shipping_equipment_detail>();
                        // Equipment lines start in New status and take the order ID; on failure
                        // only the last message of the last error entry is reported.
                        if (item1.EquipmentDetailList != null && item1.EquipmentDetailList.Count > 0)
                        {
                            var sorItemList = new List<object>();
                            foreach (var n in item1.EquipmentDetailList)
                            {
                                n.EQIPMENT_STATUS = OrderStatus.New.ToString();
                                n.SHIPPING_ORDER_ID = item1.SHIPPING_ORDER_ID;
                                sorItemList.Add(n);
                            }
                            var apply = SaveEquipmentDetail(operation, sorItemList, sor, unity, uow, equipmentRecord, isBatchCreate);
                            if (apply.Count > 0)
                            {
                                sdmlist.Add(new List<object>() { item1, (apply.LastOrDefault() as List<object>).LastOrDefault() });
                                if (!repeatOr1) new object[] { sor, itt1, ttpr, usr1 }.ToList().ForEach(e => uow.DataContext.Entry(e).State = EntityState.Detached);
                                continue;
                            }
                        }

                        // Any error recorded for this order skips the waybill, process, commit and
                        // batch queuing steps below.
                        if (sdmlist.Count > 0)
                        {
                            continue;
                        }

                        #region 生成运单号

                        // The first generated waybill number, if any, is stored on the header and
                        // logged as an operation.
                        var omno = omm.BuildWayBillNO(item1.CARRIER_ID, 1, "10", sor, wh, unity).FirstOrDefault();
                        if (omno != null)
                        {
                            sor.WAYBILL_NO = omno;
                            //保存出库单头
                            sorc.Update(sor);
                            //添加物流单号操作日志
                            omm.ShippingOrderOperationNew(item1.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000019", "{1}"+ omno, "OutboundInfoService_000020", unity, uow);
                        }

                        unity.CR<UdfMethod>(_udfmethod).SaveUdfData<shipping_order, ShippingOrderEditDTO>(sor, item1, unity.CR<WMSUnitOfWork>(uow).DataContext);
                        // From here the order counts as accepted and is visible to the duplicate
                        // checks of later orders in this call.
                        newdtoList.Add(item1);
                        #endregion

                        #region 创建出库单相应流程菜单
                        //新建的时候才插入
                        if (repeatOr1)
                        {
                            var osp = new shipping_process
                            {
                                WH_ID = item1.WH_ID,
                                ORDER_ID = item1.SHIPPING_ORDER_ID,
                                IS_ORDER_HANDOVER = classifyMo.IS_HANDOVER,//交接
                                IS_ORDER_REVIEW = classifyMo.IS_REVIEW,//复核
                                IS_ORDER_LOADING = classifyMo.IS_LOADING,//装车
                                IS_ORDER_STOCKUP = classifyMo.IS_STOCKUP,//备货
                                IS_ORDER_WAVE = classifyMo.IS_WAVE,//分派
                                IS_ORDER_WAVE_AFTER_ALLOCATE=string.IsNullOrEmpty(classifyMo.IS_WAVE_AFTER_ALLOCATE)?"N":classifyMo.IS_WAVE_AFTER_ALLOCATE,//分配后分派
                                IS_ORDER_WEIGHT = classifyMo.IS_WEIGHT,//称重
                                OOPS_GUID = classifyMo.OOPS_GUID
                            };
                            this.AutoFillModelData<shipping_process>(osp);
                            // Step descriptions from the "ExecuteOpStep" system codes replace the
                            // setting's description when the step code is found.
                            var stepDic = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", unity);
                            var spli = new List<shipping_process_list>();
                            // One process-list row is created per setting step with a 32-character
                            // GUID. The New step is marked Complete with both begin and end set to
                            // now.
                            foreach (var n in owner_op_setting_lists)
                            {
                                shipping_process_list spItem = new shipping_process_list();
                                spItem.GUID = Guid.NewGuid().ToString("N");
                                spItem.WH_ID = item1.WH_ID;
                                spItem.ORDER_ID = item1.SHIPPING_ORDER_ID;
                                spItem.SEQ_NO = n.SEQ_NO;
                                spItem.EXECUTE_OPSTEP_SC = n.EXECUTE_STEP_SC;
                                spItem.EXECUTE_OPSTEP_DESCR = n.EXECUTE_STEP_DESCR;
                                if (n.EXECUTE_STEP_SC.Equals(OrderStatus.New))
                                {
                                    spItem.PROCESS_STATUS = ProcessStatus.Complete;
                                    spItem.EXECUTE_B_DATE = DateTime.Now;
                                    spItem.EXECUTE_E_DATE = DateTime.Now;
                                }
                                if (stepDic.ContainsKey(spItem.EXECUTE_OPSTEP_SC.ToString()))
                                {
                                    spItem.EXECUTE_OPSTEP_DESCR = stepDic[spItem.EXECUTE_OPSTEP_SC.ToString()];
                                }
                                this.AutoFillModelData<shipping_process_list>(spItem);
                                spli.Add(spItem);
                            }

                            //流程环节
                            osp.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(sor.SHIPPING_ORDER_ID, classifyMo.ORDER_OPERATION_FLOW, spli, "OT", true);
                            // New entities are queued in the shared lists. A single save adds them
                            // to the context right away, while batch mode leaves them for the
                            // final commit.
                            ss.Add(sor);
                            list.Add(itt1);
                            stpList.Add(ttpr);
                            it.Add(usr1);
                            sptList.Add(osp);
                            item.AddRange(spli);
                        }
                        #endregion

                        string printInfo41 = "SaveShippingOrder,Build:{0}ms";
                        var ss12 = (DateTime.Now - start).TotalMilliseconds;
                        LogEx.LogInfo(string.Format(printInfo41, ss12));

                        // Single-save mode adds the queued entities to the context and clears each
                        // list, so the next order starts with empty queues.
                        if (!isBatchCreate)
                        {
                            #region 提交保存数据
                            if (ss.Count > 0)
                            {
                                uow.DataContext.shipping_order.AddRange(ss);
                                ss.Clear();
                            }

                            if (list.Count > 0)
                            {
                                uow.DataContext.shipping_transport.AddRange(list);
                                list.Clear();
                            }

                            if (stpList.Count > 0)
                            {
                                uow.DataContext.shipping_trade_partner.AddRange(stpList);
                                stpList.Clear();
                            }

                            if (it.Count > 0)
                            {
                                uow.DataContext.shipping_udf.AddRange(it);
                                it.Clear();
                            }

                            if (sptList.Count > 0)
                            {
                                uow.DataContext.shipping_process.AddRange(sptList);
                                sptList.Clear();
                            }

                            if (item.Count > 0)
                            {
                                uow.DataContext.shipping_process_list.AddRange(item);
                                item.Clear();
                            }


                            #endregion

                            #region 记录日志

                            // The operation log records a different message for a new order than
                            // for an update.
                            if (repeatOr1)
                            {
                                //操作日志
                                omm.ShippingOrderOperationNew(item1.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "OutboundInfoService_000021", unity, uow);
                            }
                            else
                            {
                                omm.ShippingOrderOperationNew(item1.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "OutboundInfoService_000022", unity, uow);
                            }

                            // The first commit persists the order, so the reload from the list
                            // view sees it before the appointment flag is set.
                            uow.Commit();
                            var dtoAfterSave = unity.Resolve<BaseDataServiceEx>().GetEditModel<v_shipping_list, ShippingOrderEditDTO>(x => x.SHIPPING_ORDER_ID == item1.SHIPPING_ORDER_ID);
                            TrySetIsAppointment(dtoAfterSave, user, unity, uow, true);


                            if (repeatOr1)
                            {
                                //添加日志
                                MessageTool.SaveEventLogToWms(
                                LoggerCategory.WMS.ToString(),
                                C.R("出库单新建"),
                                JsonConvert.JsonSerializer(item1),
                                user,
                                unity,
                                null,
                                null,
                                item1?.SHIPPING_ORDER_ID,
                                item1?.SHIPPING_ORDER_ID);
                            }
                            else
                            {
                                //保存数量
                                UpdateShppingSkuCount(item1.SHIPPING_ORDER_ID, unity);
                                //添加日志
                                MessageTool.SaveEventLogToWms(
                                LoggerCategory.WMS.ToString(),
                                C.R("出库单新建"),
                                JsonConvert.JsonSerializer(item1),
                                user,
                                unity,
                                null,
                                null,
                                item1?.SHIPPING_ORDER_ID,
                                item1?.SHIPPING_ORDER_ID);
                            }

                            // The second commit persists the appointment, SKU count and log
                            // changes; the appointment message is sent after it and is told
                            // whether the order is new.
                            uow.Commit();

                            omm.SendShippingOrderAppointmentMessage(dtoAfterSave, user, sessionID, repeatOr1);
                            #endregion
                        }
                        else
                        {

                            // Batch mode only copies this order's detail and equipment entities
                            // into the call-wide accumulators; nothing is committed yet.
                            if (listO.Any())
                            {
                                listso.AddRange(listO);
                            }
                            if (listL.Any())
                            {
                                listLot.AddRange(listL);
                            }
                            if (listU.Any())
                            {
                                listudf.AddRange(listU);
                            }
                            if (equipmentRecord.Any())
                            {
                                slie.AddRange(equipmentRecord);
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the try, including continue, so each order's
                        // lock is always released.
                        if (locker != null)
                        {
                            locker.Dispose();
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogExExt.LogError(exception);
                    // The exception message becomes this order's result entry; the remaining
                    // orders still run.
                    rlist.Add(new List<object>() { item1, exception.Message });
                }
            }

            #endregion

            // Flushes the errors of the last order processed in the loop.
            rlist.AddRange(sdmlist);
            #region 创建整单


            // Batch commit runs only when at least one order was accepted. All queued entities are
            // added and committed together, so a failure marks every accepted order with the same
            // exception message.
            if (isBatchCreate && newdtoList.Count > 0)
            {
                try
                {
                    if (ss.Count > 0)
                    {
                        uow.DataContext.shipping_order.AddRange(ss);
                    }


                    if (list.Count > 0)
                    {
                        uow.DataContext.shipping_transport.AddRange(list);
                    }

                    if (stpList.Count > 0)
                    {
                        uow.DataContext.shipping_trade_partner.AddRange(stpList);
                    }

                    if (it.Count > 0)
                    {
                        uow.DataContext.shipping_udf.AddRange(it);
                    }

                    if (sptList.Count > 0)
                    {
                        uow.DataContext.shipping_process.AddRange(sptList);
                    }

                    if (item.Count > 0)
                    {
                        uow.DataContext.shipping_process_list.AddRange(item);
                    }

                    if (listso.Count > 0)
                    {
                        uow.DataContext.shipping_order_detail.AddRange(listso);
                    }

                    if (listLot.Count > 0)
                    {
                        uow.DataContext.shipping_detail_lot.AddRange(listLot);
                    }

                    if (listudf.Count > 0)
                    {
                        uow.DataContext.shipping_detail_udf.AddRange(listudf);
                    }

                    if (slie.Count > 0)
                    {
                        uow.DataContext.shipping_equipment_detail.AddRange(slie);
                    }

                    string printInfo21 = "SaveShippingOrder,提交:{0}ms";
                    var s = (DateTime.Now - start).TotalMilliseconds;
                    LogEx.LogInfo(string.Format(printInfo21, s));

                    uow.Commit();

                    string printInfo2 = "SaveShippingOrder,Commit提交:{0}ms";
                    var s2 = (DateTime.Now - start).TotalMilliseconds;
                    LogEx.LogInfo(string.Format(printInfo2, s2));

                    // After the commit each accepted order gets its operation log, appointment
                    // flag, event log and carrier appointment message. A final commit then
                    // persists these log and flag changes.
                    foreach (var n in newdtoList)
                    {
                        //操作日志
                        omm.ShippingOrderOperationNew(n.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "OutboundInfoService_000021", unity, uow);

                        var dtoAfterSave = unity.Resolve<BaseDataServiceEx>().GetEditModel<v_shipping_list, ShippingOrderEditDTO>(x => x.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID);

                        TrySetIsAppointment(dtoAfterSave, user, unity, uow, false);
                        //添加日志
                        MessageTool.SaveEventLogToWms(
                        LoggerCategory.WMS.ToString(),
                        C.R("出库单新建"),
                        JsonConvert.JsonSerializer(n),
                        user,
                        unity,
                        null,
                        null,
                        n?.SHIPPING_ORDER_ID,
                        n?.SHIPPING_ORDER_ID);

                        //发送承运商预约信息
                        omm.SendShippingOrderAppointmentMessage(dtoAfterSave, user, sessionID, true);
                    }


                    uow.Commit();
                }
                catch (Exception exception)
                {
                    LogExExt.LogError(exception);
                    foreach (var n in newdtoList)
                    {
                        rlist.Add(new List<object>() { n, exception.Message });
                    }
                }
                #endregion
            }
            // When no database transaction is open on the context, pending event logs are sent
            // from a background scoped task with its own container.
            if (uow.DataContext.Database.CurrentTransaction == null)
            {
                ScopedTask.Run(taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            }

            // Holds only failures, each a [DTO, message] list; an empty list means every order was
            // saved.
            return rlist;
        }
    }
}
