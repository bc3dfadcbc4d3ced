/*
 * Saves one outbound order described by a ShippingOrderEditDTO. It checks and enriches the header
 * from owner, customer, carrier and transport mode data, then either creates a new shipping order
 * with its transport, trade partner, UDF and process-flow rows, or updates an existing order and
 * its side tables. It then inserts or updates each detail line, multiplying quantities by the pack
 * quantity of their unit and filling sizes, weights, prices and rules from the SKU, pack and
 * vendor records, and keeps lot and UDF rows alongside each line. All of this is committed once
 * after the detail loop, and the equipment details and the order status refresh run after that
 * commit. Problems that do not stop the save are gathered into the returned list, while fatal ones
 * throw and leave the method as a single BusinessException.
 */
using AutoMapper;
using AutoMapper.Internal;
using AutoMapper.QueryableExtensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.Comm;
using Quantum.Framework.Core.Comm.WebProxy;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Converter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Filter;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.ExpressionBuilder;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.IService;
using SCM.Contract.Cloud.Proxy;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.Mobile.IService;
using SCM.Contract.Mobile.Proxy;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.RoleManage.Proxy;
using SCM.Contract.TMS7.IService;
using SCM.Contract.TMS7.Proxy;
using SCM.Contract.WebApi.DTO.Request;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.IService.Proxy;
using SCM.Contract.WMS7.IService.RestfulApi.Body;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.DisplayObject;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api.TMS;
using SCM.WMS7.Service.Cloud.Mns;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.DispAlloc;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Basic;
using SCM.WMS7.Service.IService.Billing;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Repository;
using SCM.WMS7.Service.VASHelper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 商品、货主、仓库、编码对照表、单据
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 出库单 支持接口导入新增订单
        /// <summary>
        /// Takes the order DTO and the work context that resolves the repositories and most
        /// services used here. It changes the DTO in place: ids, defaults, looked-up names and
        /// converted quantities are written back to it and to its detail lines, so the caller sees
        /// them after return. The returned list holds problems that did not stop the save, and an
        /// empty list means none were recorded. Any exception leaves the method as a
        /// BusinessException.
        /// </summary>
        public List<object> AppendShippingOrderDetail(ShippingOrderEditDTO orderEditDto, IWmsWorkContext unity)
        {
            // This is the step added to the header's SKU_COUNT when a detail line passes the check
            // just before the insert-or-update branch. It stays 1 for the whole call.
            var erly = 1;

            // This unit of work is committed once, after the header and detail work. The early
            // returns for a missing operation setting leave before that commit.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Generic repository used for key lookups of sku, vendor, pack, pack_detail and
            // sku_rule rows in the detail loop.
            var cm = unity.Resolve<CrudRepositoryBase>();
            // This instance is needed only for GetPackQty; the other CommonMethod calls used here
            // are static.
            var common = new CommonMethod();
            var shippingorderRepo = unity.Resolve<CrudRepository<shipping_order>>();
            var shippingtradepartnerRepo = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var shippingtransportRepo = unity.Resolve<CrudRepository<shipping_transport>>();
            var shippingudfRepo = unity.Resolve<CrudRepository<shipping_udf>>();
            var ownerRepo = unity.Resolve<CrudRepository<owner>>();
            var customerRepo = unity.Resolve<CrudRepository<customer>>();
            var carrierRepo = unity.Resolve<CrudRepository<carrier>>();
            // Per-call lookup caches keyed by id. They start empty on every call, so for the
            // single header they save nothing. The SKU, pack and vendor caches help when several
            // detail lines share the same key.
            var ownerDic = new Dictionary<string, owner>();
            var carrierDic = new Dictionary<string, carrier>();
            var customerDic = new Dictionary<string, customer>();
            // This list starts empty, so the Contains test on the header always passes and the
            // transport mode is fetched whenever TRANSPORT_MODE_GID is set.
            var transportmodeidList = new List<string>();

            var shippingorderdetailRepo = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingseriallistRepo = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            var shippingdetailudfRepo = unity.Resolve<CrudRepository<shipping_detail_udf>>();
            // The SKU cache key is the plain concatenation SKU_OWNER_ID + SKU_ID with no
            // separator. It is built from the values the line sent, before the line's owner and id
            // are replaced from the SKU row.
            var skuDic = new Dictionary<string, sku>();
            // Each cached pack already holds its pack_detail list, so later lines with the same
            // PACK_ID skip both queries.
            var packDic = new Dictionary<string, pack>();
            var vendorDic = new Dictionary<string, vendor>();
            var constRow = new List<shipping_order_detail>();

            // The operation-setting templates are read only when a new order is inserted. The
            // process-list repository is also used on update, to reopen Closed steps.
            var ownerOpSettingRepo = unity.Resolve<CrudRepository<owner_op_setting>>();
            var ownerOpSettingListRepo = unity.Resolve<CrudRepository<owner_op_setting_list>>();
            var shippingOrderProcessRepo = unity.Resolve<CrudRepository<shipping_process>>();
            var shippingOrderProcessListRepo = unity.Resolve<CrudRepository<shipping_process_list>>();
            // The order info service saves equipment details after the commit. The outbound helper
            // picks the operation setting that matches a new order.
            var orderInfoService = unity.Resolve<OutboundInfoService>();
            var outboundCMethod = unity.Resolve<OutboundCommonMethod>();

            CacheMethod.GetSysCodeDetail("OrderStatus", unity);
            // Turns off EF Core's automatic change detection on the unit of work's context, so
            // rows changed below are handed to the repositories' Update calls explicitly. Keep
            // that pattern when adding edits to loaded entities.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // Most entries are a two-element list of the offending DTO (header or detail line) and
            // a localized message; the status-refresh entry near the end holds only a message.
            // Adding an entry does not stop processing unless a return or throw follows it.
            var result = new List<object>();
            // Everything below, deliberate BusinessExceptions included, is caught at the end and
            // rethrown as a new BusinessException. That exception's message is a prefix plus the
            // original message; the original exception type and stack are not kept.
            try
            {
                #region 单主单验证
                // This is the same object as orderEditDto and as item below, so changes made
                // through any of the three names change the caller's object. That is why
                // orderEditDto.SHIPPING_ORDER_ID at the status refresh already holds an id
                // generated during insert.
                var shippingordereditdto = orderEditDto;
                if (!string.IsNullOrEmpty(shippingordereditdto.TRANSPORT_MODE_GID) && !transportmodeidList.Contains(shippingordereditdto.TRANSPORT_MODE_GID))
                {
                    // Remote lookup through the configuration proxy. A missing mode only adds a
                    // message naming TRANSPORT_MODE_ID, and the order is still saved.
                    var transportmode = SCM.Contract.Configration.IService.Proxy.BaseInfoServiceProxy.GetInstance().GetTransportModeEditDTO(shippingordereditdto.TRANSPORT_MODE_GID);
                    if (transportmode == null)
                    {
                        result.Add(new List<object> { shippingordereditdto, shippingordereditdto.TRANSPORT_MODE_ID + "," + C.R("CustomizationWebApiService_000158") });
                    }
                    else
                    {
                        transportmodeidList.Add(shippingordereditdto.TRANSPORT_MODE_GID);
                    }
                }
                // A null OWNER_ID makes the ContainsKey call below throw ArgumentNullException,
                // which the outer catch turns into a BusinessException.
                owner owner = null;
                // When the owner is not found, the problem is recorded and owner stays null.
                // Later, OWNER_ID is cleared, and the order is refused when a new order id has to
                // be generated.
                if (!ownerDic.ContainsKey(shippingordereditdto.OWNER_ID))
                {
                    owner = ownerRepo.GetByID(shippingordereditdto.OWNER_ID);
                    if (owner == null)
                    {
                        result.Add(new List<object> { shippingordereditdto, shippingordereditdto.OWNER_ID + "," + C.R("CustomizationWebApiService_000159") });
                    }
                    else
                    {
                        ownerDic.Add(shippingordereditdto.OWNER_ID, owner);
                    }
                }
                else
                {
                    owner = ownerDic[shippingordereditdto.OWNER_ID];
                }

                // Replaces the incoming owner id with the id on the loaded owner row, or with null
                // when no owner was found. The SKU owner fallback below then works from that
                // value.
                shippingordereditdto.OWNER_ID = owner?.OWNER_ID;
                // A blank SKU_OWNER_ID is derived from the header owner through ConvertSkuOwner; a
                // value the caller sent is kept.
                if (string.IsNullOrEmpty(shippingordereditdto.SKU_OWNER_ID))
                {
                    shippingordereditdto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(shippingordereditdto.OWNER_ID, unity);
                }


                customer customer = null;
                // The customer is optional: with no CUSTOMER_ID nothing is looked up. An unknown
                // id only adds a message and leaves customer null, so no customer fields are
                // filled.
                if (!string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_ID))
                {
                    if (!customerDic.ContainsKey(shippingordereditdto.CUSTOMER_ID))
                    {
                        if (customer == null)
                        {
                            customer = customerRepo.GetByID(shippingordereditdto.CUSTOMER_ID);
                            if (customer == null)
                            {
                                result.Add(new List<object> { shippingordereditdto, $"{C.R("BaseInfoService_000259")}:{shippingordereditdto.CUSTOMER_ID}{C.R("BillingService_000015")}" });
                            }
                            else
                            {
                                customerDic.Add(shippingordereditdto.CUSTOMER_ID, customer);
                            }
                        }
                        else
                        {
                            customerDic.Add(shippingordereditdto.CUSTOMER_ID, customer);
                        }
                    }
                    else
                    {
                        customer = customerDic[shippingordereditdto.CUSTOMER_ID];
                    }
                }

                carrier carrier = null;
                // The carrier follows the same rules as the customer: it is optional, looked up
                // once, and an unknown id is recorded without stopping the save.
                if (!string.IsNullOrEmpty(shippingordereditdto.CARRIER_ID))
                {
                    if (!carrierDic.ContainsKey(shippingordereditdto.CARRIER_ID))
                    {
                        if (carrier == null)
                        {
                            carrier = carrierRepo.GetByID(shippingordereditdto.CARRIER_ID);
                            if (carrier == null)
                            {
                                result.Add(new List<object> { shippingordereditdto, $"{C.R("CustomizationWebApiService_000160")}:{shippingordereditdto.CARRIER_ID}{C.R("TradePartner_000002")}" });
                            }
                            else
                            {
                                carrierDic.Add(shippingordereditdto.CARRIER_ID, carrier);
                            }
                        }
                        else
                        {
                            carrierDic.Add(shippingordereditdto.CARRIER_ID, carrier);
                        }
                    }
                    else
                    {
                        carrier = carrierDic[shippingordereditdto.CARRIER_ID];
                    }
                }
                //客户
                if (customer != null)
                {
                    // Master data only fills blanks: a null or empty field takes the customer's
                    // value, and a non-empty one is kept as sent. Contact, email, fax and phone
                    // come from the customer's first-numbered columns, e.g. an empty
                    // CUSTOMER_PHONE takes CUSTOMER_PHONE1.
                    shippingordereditdto.CUSTOMER_NAME = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_NAME) ? customer.CUSTOMER_NAME : shippingordereditdto.CUSTOMER_NAME;
                    shippingordereditdto.CUSTOMER_ADDRESS = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_ADDRESS) ? customer.CUSTOMER_ADDRESS : shippingordereditdto.CUSTOMER_ADDRESS;
                    shippingordereditdto.CUSTOMER_CITY = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_CITY) ? customer.CUSTOMER_CITY : shippingordereditdto.CUSTOMER_CITY;
                    shippingordereditdto.CUSTOMER_CONTACT = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_CONTACT) ? customer.CUSTOMER_CONTACT1 : shippingordereditdto.CUSTOMER_CONTACT;
                    shippingordereditdto.CUSTOMER_COUNTRY = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_COUNTRY) ? customer.CUSTOMER_COUNTRY : shippingordereditdto.CUSTOMER_COUNTRY;
                    shippingordereditdto.CUSTOMER_EMAIL = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_EMAIL) ? customer.CUSTOMER_EMAIL1 : shippingordereditdto.CUSTOMER_EMAIL;
                    shippingordereditdto.CUSTOMER_FAX = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_FAX) ? customer.CUSTOMER_FAX1 : shippingordereditdto.CUSTOMER_FAX;
                    shippingordereditdto.CUSTOMER_PHONE = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_PHONE) ? customer.CUSTOMER_PHONE1 : shippingordereditdto.CUSTOMER_PHONE;
                    shippingordereditdto.CUSTOMER_STATE = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_STATE) ? customer.CUSTOMER_STATE : shippingordereditdto.CUSTOMER_STATE;
                    shippingordereditdto.CUSTOMER_ZIP = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_ZIP) ? customer.CUSTOMER_ZIP : shippingordereditdto.CUSTOMER_ZIP;
                    shippingordereditdto.CUSTOMER_GROUP = string.IsNullOrEmpty(shippingordereditdto.CUSTOMER_GROUP) ? customer.CUSTOMER_GROUP : shippingordereditdto.CUSTOMER_GROUP;
                }
                //承运商
                if (carrier != null)
                {
                    // The same fill-the-blanks rule applies to the carrier, again using the first
                    // contact, email, fax and phone columns. No group field is copied for
                    // carriers.
                    shippingordereditdto.CARRIER_NAME = string.IsNullOrEmpty(shippingordereditdto.CARRIER_NAME) ? carrier.CARRIER_NAME : shippingordereditdto.CARRIER_NAME;
                    shippingordereditdto.CARRIER_ADDRESS = string.IsNullOrEmpty(shippingordereditdto.CARRIER_ADDRESS) ? carrier.CARRIER_ADDRESS : shippingordereditdto.CARRIER_ADDRESS;
                    shippingordereditdto.CARRIER_CITY = string.IsNullOrEmpty(shippingordereditdto.CARRIER_CITY) ? carrier.CARRIER_CITY : shippingordereditdto.CARRIER_CITY;
                    shippingordereditdto.CARRIER_CONTACT = string.IsNullOrEmpty(shippingordereditdto.CARRIER_CONTACT) ? carrier.CARRIER_CONTACT1 : shippingordereditdto.CARRIER_CONTACT;
                    shippingordereditdto.CARRIER_COUNTRY = string.IsNullOrEmpty(shippingordereditdto.CARRIER_COUNTRY) ? carrier.CARRIER_COUNTRY : shippingordereditdto.CARRIER_COUNTRY;
                    shippingordereditdto.CARRIER_EMAIL = string.IsNullOrEmpty(shippingordereditdto.CARRIER_EMAIL) ? carrier.CARRIER_EMAIL1 : shippingordereditdto.CARRIER_EMAIL;
                    shippingordereditdto.CARRIER_FAX = string.IsNullOrEmpty(shippingordereditdto.CARRIER_FAX) ? carrier.CARRIER_FAX1 : shippingordereditdto.CARRIER_FAX;
                    shippingordereditdto.CARRIER_PHONE = string.IsNullOrEmpty(shippingordereditdto.CARRIER_PHONE) ? carrier.CARRIER_PHONE1 : shippingordereditdto.CARRIER_PHONE;
                    shippingordereditdto.CARRIER_STATE = string.IsNullOrEmpty(shippingordereditdto.CARRIER_STATE) ? carrier.CARRIER_STATE : shippingordereditdto.CARRIER_STATE;
                    shippingordereditdto.CARRIER_ZIP = string.IsNullOrEmpty(shippingordereditdto.CARRIER_ZIP) ? carrier.CARRIER_ZIP : shippingordereditdto.CARRIER_ZIP;
                }

                ShippingOrderEditDTO item = shippingordereditdto;

                #endregion

                shipping_order order = null;
                // An existing order is looked up only when an id is supplied. A supplied id that
                // matches nothing also leads to the insert branch, where that id is kept instead
                // of being generated.
                if (!string.IsNullOrEmpty(shippingordereditdto.SHIPPING_ORDER_ID)) order = shippingorderRepo.GetByID(shippingordereditdto.SHIPPING_ORDER_ID);
                if (order == null)
                {
                    // Insert-only defaults: each blank Y/N flag becomes N, while values the caller
                    // set are kept.
                    item.IS_BILLING = string.IsNullOrEmpty(item.IS_BILLING) ? "N" : item.IS_BILLING;
                    item.IS_CANCEL = string.IsNullOrEmpty(item.IS_CANCEL) ? "N" : item.IS_CANCEL;
                    item.IS_EDI_SYNC = string.IsNullOrEmpty(item.IS_EDI_SYNC) ? "N" : item.IS_EDI_SYNC;
                    item.IS_EDI_SYNC_T = string.IsNullOrEmpty(item.IS_EDI_SYNC_T) ? "N" : item.IS_EDI_SYNC_T;
                    item.IS_INVOICE_PRINT = string.IsNullOrEmpty(item.IS_INVOICE_PRINT) ? "N" : item.IS_INVOICE_PRINT;
                    item.IS_RECEIPT_PRINT = string.IsNullOrEmpty(item.IS_RECEIPT_PRINT) ? "N" : item.IS_RECEIPT_PRINT;
                    item.IS_WAVE = string.IsNullOrEmpty(item.IS_WAVE) ? "N" : item.IS_WAVE;

                    //INSERT
                    CommonMethod.ConvertNULL(item, true);

                    //当【EXTERNAL_ORDER_ID】不为空，验证【EXTERNAL_ORDER_ID】是否允许重复，如果不允许重复则验证是否已存在
                    if (!string.IsNullOrEmpty(item.EXTERNAL_ORDER_ID))
                    {
                        // Owner setting SYS-10002 controls the duplicate check on new orders. A
                        // missing setting, an empty value or Y skips the check, and N checks
                        // EXTERNAL_ORDER_ID alone. Any other value is read as a comma-separated
                        // list of extra DTO property names; e.g. SO_ID,CUSTOMER_ID makes the check
                        // match on EXTERNAL_ORDER_ID, SO_ID and CUSTOMER_ID together.
                        var setting = CacheMethod.GetSetting("SYS-10002", item.OWNER_ID, unity);
                        if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE != "Y")
                        {
                            var settingFieldsList = new List<string> { "EXTERNAL_ORDER_ID" };

                            if (setting.VALUE != "N")
                            {
                                // Distinct drops repeats within the setting. A name that repeats
                                // the fixed EXTERNAL_ORDER_ID entry does no harm, because
                                // properties are picked with Contains below.
                                settingFieldsList.AddRange(setting.VALUE.Split(',').RemoveNull().Distinct().ToList());
                            }

                            // Configured names must match these reflected property names exactly,
                            // since List.Contains compares strings ordinally and case-sensitively.
                            var proList = typeof(ShippingOrderEditDTO).GetProperties().ToList();

                            var shippingOrderFields = proList.Select(p => p.Name).ToList();

                            // This is the first configured name that is not a DTO property. It
                            // raises an error only together with a found order whose id differs
                            // from this one.
                            var errField = settingFieldsList.FirstOrDefault(p => !shippingOrderFields.Contains(p));

                            var settingPro = proList.Where(p => settingFieldsList.Contains(p.Name)).ToList();

                            var exp = new DefaultLambdaExpression<ShippingOrderEditDTO>(p => p.ORDER_STATUS_SC != "160" && p.IS_CANCEL != "Y");

                            var query = new Dictionary<string, string>();

                            // Base filter for the existing-order query: it excludes orders whose
                            // ORDER_STATUS_SC is 160 and those with IS_CANCEL = Y.
                            var exp1 = new DefaultLambdaExpression<shipping_order>(p => p.ORDER_STATUS_SC != 160 && p.IS_CANCEL != "Y");

                            foreach (var pro in settingPro)
                            {
                                // A configured field whose value is null or rejected by
                                // CheckIsNull is left out of the filter, so it does not narrow the
                                // match. E.g. with fields EXTERNAL_ORDER_ID and SO_ID and an empty
                                // SO_ID, any open order with the same EXTERNAL_ORDER_ID counts.
                                // Used values are also kept in query for the message.
                                var value = pro.GetValue(item, null);
                                if (value != null && !CommonMethod.CheckIsNull(value.ToString()))
                                {
                                    exp1.Append(pro.Name, value);
                                    exp.Append(pro.Name, value);
                                    query.Add(pro.Name, value.ToString());
                                }
                            }

                            // Takes the first open order matching every collected field value, or
                            // null when there is none.
                            var haveInfo = shippingorderRepo.GetQueryableByQuery(exp1.GetExpression(), false).FirstOrDefault();

                            if (!string.IsNullOrEmpty(errField) && haveInfo.SHIPPING_ORDER_ID != item.SHIPPING_ORDER_ID)
                            {
                                throw new BusinessException(string.Format(C.R("OutboundInfoService_000009"), errField));
                            }

                            ShippingOrderEditDTO haveInfoDTO = null;

                            if (haveInfoDTO == null)
                            {
                                // Under AutoMapper's default, mapping a null source yields null,
                                // so when no order matched, the duplicate check below passes.
                                haveInfoDTO = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(haveInfo);
                            }

                            // A match counts as a duplicate only if it is a different order.
                            // During insert, item.SHIPPING_ORDER_ID is often still blank, so any
                            // match counts. The throw ends the call, and the built message reaches
                            // the caller inside the wrapped BusinessException.
                            if (haveInfoDTO != null && haveInfo.SHIPPING_ORDER_ID != item.SHIPPING_ORDER_ID)
                            {
                                var msg = string.Empty;

                                foreach (var q in query)
                                {
                                    // Builds one "label：value," piece per filtered field, with a
                                    // full-width colon. E.g. the localized label for
                                    // EXTERNAL_ORDER_ID is followed by ：E100, and the localized
                                    // text naming the existing order's id comes last.
                                    msg += C.R(q.Key) + "：" + q.Value + ",";
                                }

                                msg += C.R(string.Format(C.R("OutboundInfoService_000010"), haveInfoDTO.SHIPPING_ORDER_ID));

                                result.Add(new List<object> { item, msg });
                                throw new BusinessException(msg);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(item.OUTBOUND_ID))
                    {
                        // A second non-cancelled order with the same OUTBOUND_ID is only reported;
                        // the insert still goes ahead.
                        if (shippingorderRepo.Get(p => p.OUTBOUND_ID == item.OUTBOUND_ID && p.ORDER_STATUS_SC != CommonStatus.Cancelled, false) != null)
                        {
                            result.Add(new List<object> { item, C.R("OUTBOUND_ID") + "：" + item.OUTBOUND_ID + C.R("CustomizationWebApiService_000162") });
                        }
                    }
                    // New orders always start in New status and active, whatever the DTO carried.
                    item.ORDER_STATUS_SC = OrderStatus.New.ToString();
                    item.IS_ACTIVE = "Y";

                    if (string.IsNullOrEmpty(item.SHIPPING_ORDER_ID))
                    {
                        WHConfigQueryDTO whDTO = null;
                        // Numbering is scoped to the resolved warehouse configuration only when it
                        // has a WH_GID; otherwise null is passed to the generator.
                        var wh = unity.Resolve<WHConfigQueryDTO>();

                        if (wh != null && !string.IsNullOrEmpty(wh.WH_GID))
                        {
                            whDTO = wh;
                        }

                        if (owner == null)
                        {
                            throw new BusinessException(C.R("CustomizationWebApiService_000159"));
                        }

                        // The generated id is the owner's SO_ALPHA_PREFIX followed by the next
                        // SHIPPING_ORDER number, e.g. prefix SO and generated 000123 give
                        // SO000123. Writing it into item also sets it on orderEditDto, which the
                        // status refresh at the end uses.
                        item.SHIPPING_ORDER_ID = owner.SO_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", whDTO);
                    }

                    // A missing order date becomes the current local time.
                    item.ORDER_DATE = item.ORDER_DATE == null ? DateTime.Now : item.ORDER_DATE;

                    if (string.IsNullOrEmpty(item.ORDER_FROM_SC))
                    {
                        // This default for the source marker applies to inserts only; the update
                        // branch copies the stored value instead.
                        item.ORDER_FROM_SC = "FromEdi";
                    }

                    order = new shipping_order();

                    // The header row is built from the DTO. The transport, trade partner and UDF
                    // rows below are mapped from the same DTO and always inserted here. The update
                    // branch inserts them only when the mapped SHIPPING_ORDER_ID is present.
                    WmsAutoMapper.Mapper.Map(item, order);

                    AutoFillModelData(order);
                    CommonMethod.ConvertNULL(order, true);
                    shippingorderRepo.Insert(order);

                    #region 出库单运输表

                    var transport = new shipping_transport();
                    WmsAutoMapper.Mapper.Map(item, transport);

                    AutoFillModelData(transport);
                    shippingtransportRepo.Insert(transport);
                    #endregion

                    #region 出库单交易伙伴表

                    var partner = new shipping_trade_partner();

                    WmsAutoMapper.Mapper.Map(item, partner);
                    AutoFillModelData(partner);
                    shippingtradepartnerRepo.Insert(partner);
                    #endregion

                    #region 出库单UDF表

                    var udf = new shipping_udf();

                    WmsAutoMapper.Mapper.Map(item, udf);

                    AutoFillModelData(udf);
                    shippingudfRepo.Insert(udf);
                    #endregion

                    #region 出库操作模式设置表
                    owner_op_setting ownerOpSettingmodel = null;
                    var ownerOpSettingListmodelList = new List<owner_op_setting_list>();
                    // Templates are matched on SKU_OWNER_ID, not OWNER_ID, plus the order type,
                    // and only active ones are read. ReturnSettngFilter then chooses one of them
                    // for this order.
                    var ownerOpSettingList = ownerOpSettingRepo.GetByQuery(x => x.OWNER_ID == item.SKU_OWNER_ID &&
                                x.ORDER_TYPE_SC == item.ORDER_TYPE_SC && x.IS_ACTIVE.Equals("Y"), true, false).ToList();

                    if (ownerOpSettingList != null && ownerOpSettingList.Count > 0)
                    {
                        ownerOpSettingmodel = outboundCMethod.ReturnSettngFilter(unity, item, ownerOpSettingList, null);
                    }

                    // Without a matching setting, the method returns with a message before the
                    // commit, so the header rows inserted above are not committed by this call.
                    if (ownerOpSettingmodel == null)
                    {
                        result.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + ",[" + item.ORDER_TYPE_SC + "]" + C.R("CustomizationWebApiService_000163") });
                        return result;
                    }

                    ownerOpSettingListmodelList = ownerOpSettingListRepo.GetByQuery(p => p.OOPS_GUID == ownerOpSettingmodel.OOPS_GUID, true, false).OrderBy(o => o.SEQ_NO).ToList();
                    // A setting with no step lines is treated the same way: a message and an early
                    // return before the commit.
                    if (ownerOpSettingListmodelList.Count == 0)
                    {
                        result.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + item.ORDER_TYPE_SC + C.R("CustomizationWebApiService_000164") });
                        return result;
                    }

                    // The process header copies the chosen setting's step flags. Only
                    // IS_WAVE_AFTER_ALLOCATE gets a default, N when blank.
                    var processmodel = new shipping_process();
                    processmodel.WH_ID = item.WH_ID;
                    processmodel.ORDER_ID = item.SHIPPING_ORDER_ID;
                    processmodel.IS_ORDER_HANDOVER = ownerOpSettingmodel.IS_HANDOVER;
                    processmodel.IS_ORDER_REVIEW = ownerOpSettingmodel.IS_REVIEW;
                    processmodel.IS_ORDER_LOADING = ownerOpSettingmodel.IS_LOADING;
                    processmodel.IS_ORDER_STOCKUP = ownerOpSettingmodel.IS_STOCKUP;
                    processmodel.IS_ORDER_WAVE = ownerOpSettingmodel.IS_WAVE;
                    processmodel.IS_ORDER_WAVE_AFTER_ALLOCATE = string.IsNullOrEmpty(ownerOpSettingmodel.IS_WAVE_AFTER_ALLOCATE) ? "N" : ownerOpSettingmodel.IS_WAVE_AFTER_ALLOCATE;
                    processmodel.IS_ORDER_WEIGHT = ownerOpSettingmodel.IS_WEIGHT;
                    processmodel.OOPS_GUID = ownerOpSettingmodel.OOPS_GUID;
                    this.AutoFillModelData(processmodel);

                    // This code-to-description map for ExecuteOpStep replaces a step's template
                    // description whenever its code is listed.
                    var orderStep = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", unity, null);

                    var ownerOpSettingListModelList = new List<shipping_process_list>();
                    // One process line is made per template line, in SEQ_NO order, each with a
                    // fresh 32-character hex GUID in the N format.
                    foreach (var l in ownerOpSettingListmodelList)
                    {
                        var processListmodel = new shipping_process_list();
                        processListmodel.GUID = Guid.NewGuid().ToString("N");
                        processListmodel.WH_ID = item.WH_ID;
                        processListmodel.ORDER_ID = item.SHIPPING_ORDER_ID;
                        processListmodel.SEQ_NO = l.SEQ_NO;
                        processListmodel.EXECUTE_OPSTEP_SC = l.EXECUTE_STEP_SC;
                        processListmodel.EXECUTE_OPSTEP_DESCR = l.EXECUTE_STEP_DESCR;

                        // The step whose code equals OrderStatus.New is stored as already
                        // complete, with begin and end set to now, since the order is being
                        // created in New status. The other steps get no status or dates here.
                        if (l.EXECUTE_STEP_SC.Equals(OrderStatus.New))
                        {
                            processListmodel.PROCESS_STATUS = ProcessStatus.Complete;
                            processListmodel.EXECUTE_B_DATE = DateTime.Now;
                            processListmodel.EXECUTE_E_DATE = DateTime.Now;
                        }

                        if (orderStep.ContainsKey(processListmodel.EXECUTE_OPSTEP_SC.ToString()))
                        {
                            processListmodel.EXECUTE_OPSTEP_DESCR = orderStep[processListmodel.EXECUTE_OPSTEP_SC.ToString()];
                        }

                        this.AutoFillModelData(processListmodel);
                        ownerOpSettingListModelList.Add(processListmodel);
                    }
                    // The combined flow is computed from the template flow and the lines built
                    // above. It must run after the loop and before the process header is inserted.
                    processmodel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.SHIPPING_ORDER_ID, ownerOpSettingmodel.ORDER_OPERATION_FLOW, ownerOpSettingListModelList, "OT", true);
                    shippingOrderProcessRepo.Insert(processmodel);
                    // All process lines are written with one BatchInsert, after the process
                    // header.
                    shippingOrderProcessListRepo.BatchInsert(ownerOpSettingListModelList.ToArray());
                    #endregion
                }
                else
                {
                    // For an order still in New status, CommonMethod.UpdateQty runs over the DTO's
                    // TOTAL_ORIGINAL_QTY and TOTAL_ORDER_QTY with zero, before the DTO is mapped
                    // onto the order. Later, header totals change through
                    // UpdateShippingOrderTotalQTY for each detail line.
                    if (order.ORDER_STATUS_SC == OrderStatus.New)
                    {
                        CommonMethod.UpdateQty(item, decimal.Zero, "TOTAL_ORIGINAL_QTY", "TOTAL_ORDER_QTY");
                    }
                    // Keeps the stored source marker so the mapping below does not overwrite it.
                    // Unlike insert, this branch runs no duplicate checks and maps the DTO onto
                    // the order whatever its current status.
                    item.ORDER_FROM_SC = order.ORDER_FROM_SC;
                    item.ORDER_DATE = item.ORDER_DATE == null ? DateTime.Now : item.ORDER_DATE;
                    WmsAutoMapper.Mapper.Map(item, order);
                    AutoFillModelData(order);
                    shippingorderRepo.Update(order);

                    #region 订单流程表

                    // Closed steps of this order are reopened: their status goes back to New and
                    // their dates are cleared, so the close step has to run again after an update.
                    // Each row goes through Update because change detection is off.
                    var processList = shippingOrderProcessListRepo.GetByQuery(p => p.ORDER_ID == orderEditDto.SHIPPING_ORDER_ID && p.EXECUTE_OPSTEP_SC == OrderOptionStep.Closed, true, false);
                    if (processList != null && processList.Any())
                    {
                        foreach (var processListrow in processList)
                        {
                            processListrow.PROCESS_STATUS = ProcessStatus.New;
                            processListrow.EXECUTE_B_DATE = null;
                            processListrow.EXECUTE_E_DATE = null;
                            shippingOrderProcessListRepo.Update(processListrow);
                        }
                    }

                    #endregion

                    #region 运输信息表

                    // Side tables are upserted by order id. A missing row is created from the DTO
                    // and inserted only when DTOValueIsNull finds its mapped SHIPPING_ORDER_ID
                    // filled. An existing row is overwritten by the mapping and updated.
                    var shippingtransport = shippingtransportRepo.GetByID(item.SHIPPING_ORDER_ID);
                    if (shippingtransport == null)
                    {
                        shippingtransport = new shipping_transport();

                        WmsAutoMapper.Mapper.Map(item, shippingtransport);
                        if (!CommonMethod.DTOValueIsNull(shippingtransport, "SHIPPING_ORDER_ID"))
                        {
                            AutoFillModelData(shippingtransport);
                            shippingtransportRepo.Insert(shippingtransport);
                        }
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, shippingtransport);
                        AutoFillModelData(shippingtransport);
                        shippingtransportRepo.Update(shippingtransport);
                    }
                    #endregion

                    #region 三方订单信息表

                    // Same upsert rule as the transport row.
                    var shippingtradepartner = shippingtradepartnerRepo.GetByID(item.SHIPPING_ORDER_ID);
                    if (shippingtradepartner == null)
                    {
                        shippingtradepartner = new shipping_trade_partner();
                        WmsAutoMapper.Mapper.Map(item, shippingtradepartner);
                        if (!CommonMethod.DTOValueIsNull(shippingtradepartner, "SHIPPING_ORDER_ID"))
                        {
                            AutoFillModelData(shippingtradepartner);
                            shippingtradepartnerRepo.Insert(shippingtradepartner);
                        }
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, shippingtradepartner);
                        AutoFillModelData(shippingtradepartner);
                        shippingtradepartnerRepo.Update(shippingtradepartner);
                    }

                    #endregion

                    #region 出库单UDF表

                    // Same upsert rule again, for the order's UDF row.
                    var shippingudf = shippingudfRepo.GetByID(item.SHIPPING_ORDER_ID);
                    if (shippingudf == null)
                    {
                        shippingudf = new shipping_udf();
                        WmsAutoMapper.Mapper.Map(item, shippingudf);
                        if (!CommonMethod.DTOValueIsNull(shippingudf, "SHIPPING_ORDER_ID"))
                        {
                            AutoFillModelData(shippingudf);
                            shippingudfRepo.Insert(shippingudf);
                        }
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, shippingudf);
                        AutoFillModelData(shippingudf);
                        shippingudfRepo.Update(shippingudf);
                    }

                    #endregion
                }

                // This runs after both branches. A return vendor on an order in New status must
                // exist, or the whole import fails; its name is copied onto the order entity and
                // the DTO.
                if (order.ORDER_STATUS_SC == OrderStatus.New && !string.IsNullOrWhiteSpace(order.RETURN_VENDOR_ID))
                {
                    var baseinfoService = unity.Resolve<VendorService>();
                    var returnVendor = baseinfoService.GetVendorEditDTOById(order.RETURN_VENDOR_ID);
                    if (returnVendor == null)
                    {
                        throw new BusinessException(C.R("CustomizationWebApiService_000165"));
                    }
                    order.RETURN_VENDOR_NAME = returnVendor.VENDOR_NAME;
                    item.RETURN_VENDOR_NAME = returnVendor.VENDOR_NAME;
                }

                #region 出库单商品详情新增
                if (item.ShippingOrderDetailList != null && item.ShippingOrderDetailList.Count > 0)
                {
                    // Detail lines that name an owner must all name the same one. Blank owners are
                    // allowed here and default to the header owner in the loop; e.g. A, blank, A
                    // passes, but A and B fail.
                    if (shippingordereditdto.ShippingOrderDetailList.Where(n => !string.IsNullOrEmpty(n.OWNER_ID)).Select(n => n.OWNER_ID).Distinct().Count() > 1)
                    {
                        throw new BusinessException(C.R("CustomizationWebApiService_000166"));
                    }
                    #region 出库单商品详情bath

                    // Offset from the highest stored LINE_ID, used for lines inserted in this
                    // call. It grows only when a line is inserted, so updated lines do not use up
                    // numbers.
                    var ercount = 1;
                    foreach (var subitem in shippingordereditdto.ShippingOrderDetailList)
                    {
                        //商品详情
                        shipping_order_detail detailrow = null;
                        // An existing line is found by EXTERNAL_LINE_ID when LINE_ID is zero,
                        // otherwise by LINE_ID, both within the line's own SHIPPING_ORDER_ID. A
                        // line that matches no stored row is inserted.
                        if (subitem.LINE_ID == decimal.Zero)
                        {
                            detailrow = shippingorderdetailRepo.GetByQuery(p => p.SHIPPING_ORDER_ID == subitem.SHIPPING_ORDER_ID
                            && p.EXTERNAL_LINE_ID == subitem.EXTERNAL_LINE_ID, true, false).FirstOrDefault();
                        }
                        else
                        {
                            detailrow = shippingorderdetailRepo.GetByQuery(p => p.SHIPPING_ORDER_ID == subitem.SHIPPING_ORDER_ID
                            && p.LINE_ID == subitem.LINE_ID, true, false).FirstOrDefault();
                        }
                        // Line defaults come from the header: the owner only when blank, the
                        // warehouse and New status always. EA_UOM_ID and ORIGINAL_QTY are copied
                        // from what was sent and revisited after the pack lookup.
                        subitem.OWNER_ID = string.IsNullOrEmpty(subitem.OWNER_ID) ? item.OWNER_ID : subitem.OWNER_ID;
                        subitem.WH_ID = item.WH_ID;
                        subitem.ORDER_STATUS_SC = OrderStatus.New.ToString();
                        subitem.EA_UOM_ID = subitem.UOM_ID;
                        subitem.ORIGINAL_QTY = subitem.ORDER_QTY;
                        if (string.IsNullOrEmpty(subitem.SKU_OWNER_ID))
                        {
                            subitem.SKU_OWNER_ID = item.SKU_OWNER_ID;
                        }
                        sku sku = null;
                        // The SKU is required: an unknown SKU, or one with IS_ACTIVE = N, fails
                        // the whole import instead of adding a message.
                        if (!skuDic.ContainsKey(subitem.SKU_OWNER_ID + subitem.SKU_ID))
                        {
                            if (sku == null)
                            {
                                sku = cm.GetByID<sku>(subitem.SKU_OWNER_ID, subitem.SKU_ID);
                                if (sku == null)
                                {
                                    throw new BusinessException(subitem.SKU_ID + C.R("VAS_000260"));
                                }
                                if (sku.IS_ACTIVE == "N") throw new BusinessException(C.R("BaseInfoService_000010") + subitem.OWNER_ID + C.R("VAS_000027") + subitem.SKU_ID + C.R("CustomizationWebApiService_000167"));
                                skuDic.Add(subitem.SKU_OWNER_ID + subitem.SKU_ID, sku);
                            }
                            else
                            {
                                skuDic.Add(subitem.SKU_OWNER_ID + subitem.SKU_ID, sku);
                            }
                        }
                        else
                        {
                            sku = skuDic[subitem.SKU_OWNER_ID + subitem.SKU_ID];
                        }

                        // The line's SKU owner and id are replaced with the stored SKU row's
                        // values.
                        subitem.SKU_OWNER_ID = sku.OWNER_ID;
                        subitem.SKU_ID = sku.SKU_ID;
                        vendor vendor = null;
                        // The vendor is optional, but unlike the header customer and carrier, an
                        // unknown VENDOR_ID is fatal. A found vendor overwrites VENDOR_NAME.
                        if (!string.IsNullOrEmpty(subitem.VENDOR_ID))
                        {
                            if (!vendorDic.ContainsKey(subitem.VENDOR_ID))
                            {
                                if (vendor == null)
                                {
                                    vendor = cm.GetByID<vendor>(subitem.VENDOR_ID);
                                    if (vendor == null)
                                    {
                                        throw new BusinessException(C.R("VENDOR_ID") + ":" + subitem.VENDOR_ID + C.R("BillingService_000015"));
                                    }
                                    else
                                    {
                                        vendorDic.Add(subitem.VENDOR_ID, vendor);
                                    }
                                }
                                else
                                {
                                    vendorDic.Add(subitem.VENDOR_ID, vendor);
                                }
                            }
                            else
                            {
                                vendor = vendorDic[subitem.VENDOR_ID];
                            }
                        }

                        if (vendor != null)
                        {
                            subitem.VENDOR_NAME = vendor.VENDOR_NAME;
                        }

                        // A blank SKU_NAME or PACK_ID falls back to the SKU's value. A line whose
                        // pack is still blank fails the import.
                        subitem.SKU_NAME = string.IsNullOrEmpty(subitem.SKU_NAME) ? sku.SKU_NAME : subitem.SKU_NAME;
                        subitem.PACK_ID = string.IsNullOrEmpty(subitem.PACK_ID) ? sku.PACK_ID : subitem.PACK_ID;
                        pack packm = null;
                        if (string.IsNullOrEmpty(subitem.PACK_ID))
                        {
                            throw new BusinessException(subitem.PACK_ID + C.R("VAS_000253"));
                        }

                        if (!packDic.ContainsKey(subitem.PACK_ID))
                        {
                            if (packm == null)
                            {
                                packm = cm.GetByID<pack>(subitem.PACK_ID);
                                if (packm == null)
                                {
                                    throw new BusinessException(subitem.PACK_ID + C.R("VAS_000253"));
                                }
                                // Pack details are queried when the loaded pack carries none, and
                                // the cached pack keeps them for later lines.
                                if (packm.pack_detail == null || packm.pack_detail.Count == 0)
                                    packm.pack_detail = cm.GetByQuery<pack_detail>(p => p.PACK_ID == subitem.PACK_ID, true, false).ToList();
                                packDic.Add(subitem.PACK_ID, packm);
                            }
                            else
                            {
                                packDic.Add(subitem.PACK_ID, packm);
                            }
                        }
                        else
                        {
                            packm = packDic[subitem.PACK_ID];
                        }

                        // A pack with no detail rows leaves nothing to convert units with, so the
                        // line fails.
                        if (packm.pack_detail == null || packm.pack_detail.Count == 0) { throw new BusinessException(subitem.PACK_ID + C.R("CustomizationWebApiService_000168")); }

                        // The first pack detail's UOM_ID is the fallback unit for a line that sent
                        // none. Since EA_UOM_ID was copied from UOM_ID above, both are blank
                        // together and both take this value.
                        var uom_id = packm.pack_detail.FirstOrDefault().UOM_ID;
                        if (string.IsNullOrEmpty(uom_id))
                        {
                            throw new BusinessException(uom_id + C.R("CustomizationWebApiService_000169"));
                        }

                        subitem.EA_UOM_ID = string.IsNullOrEmpty(subitem.EA_UOM_ID) ? uom_id : subitem.EA_UOM_ID;
                        subitem.UOM_ID = string.IsNullOrEmpty(subitem.UOM_ID) ? uom_id : subitem.UOM_ID;
                        // PACK_QTY comes from GetPackQty for the line's unit, and ORDER_QTY and
                        // ORIGINAL_QTY become the sent quantity times it. If GetPackQty returns
                        // 12, a sent ORDER_QTY of 5 is stored as 60, with PACK_QTY 12.
                        var packqty = common.GetPackQty(subitem.UOM_ID, packm.pack_detail.ToList());

                        subitem.PACK_QTY = packqty;

                        subitem.ORDER_QTY = subitem.ORDER_QTY * packqty;
                        subitem.ORIGINAL_QTY = subitem.ORDER_QTY;

                        // Sizes, volume and weights that are null or zero take the SKU's values;
                        // non-zero values sent by the caller win.
                        subitem.LENGTH = subitem.LENGTH == null || subitem.LENGTH == 0 ? sku.LENGTH : subitem.LENGTH;
                        subitem.WIDTH = subitem.WIDTH == null || subitem.WIDTH == 0 ? sku.WIDTH : subitem.WIDTH;
                        subitem.HEIGHT = subitem.HEIGHT == null || subitem.HEIGHT == 0 ? sku.HEIGHT : subitem.HEIGHT;
                        subitem.VOLUME = subitem.VOLUME == null || subitem.VOLUME == 0 ? sku.VOLUME : subitem.VOLUME;
                        subitem.GROSS_WGT = subitem.GROSS_WGT == null || subitem.GROSS_WGT == 0 ? sku.GROSS_WGT : subitem.GROSS_WGT;
                        subitem.NET_WGT = subitem.NET_WGT == null || subitem.NET_WGT == 0 ? sku.NET_WGT : subitem.NET_WGT;
                        // When not sent, line totals use the converted quantity: GROSS_WGT 0.5 and
                        // ORDER_QTY 60 give TOTAL_GROSS_WGT 30. If the unit value is null, the
                        // product is null too, before ConvertNULL runs below.
                        subitem.TOTAL_GROSS_WGT = subitem.TOTAL_GROSS_WGT == null || subitem.TOTAL_GROSS_WGT == 0 ? subitem.GROSS_WGT * subitem.ORDER_QTY : subitem.TOTAL_GROSS_WGT;
                        subitem.TOTAL_NET_WGT = subitem.TOTAL_NET_WGT == null || subitem.TOTAL_NET_WGT == 0 ? subitem.NET_WGT * subitem.ORDER_QTY : subitem.TOTAL_NET_WGT;
                        subitem.TOTAL_VOLUME = subitem.TOTAL_VOLUME == null || subitem.TOTAL_VOLUME == 0 ? subitem.VOLUME * subitem.ORDER_QTY : subitem.TOTAL_VOLUME;
                        // The unit price falls back to SALE_PRICE on the SKU's loaded sku_rule, or
                        // to null when that rule is not loaded. The amount treats a null price as
                        // 0; e.g. 2.5 × 60 = 150.
                        subitem.UNIT_PRICE = subitem.UNIT_PRICE == null || subitem.UNIT_PRICE == 0 ? sku.sku_rule?.SALE_PRICE : subitem.UNIT_PRICE;
                        subitem.TOTAL_AMOUNT = subitem.TOTAL_AMOUNT == null || subitem.TOTAL_AMOUNT == 0 ? subitem.UNIT_PRICE.GetValueOrDefault() * subitem.ORDER_QTY : subitem.TOTAL_AMOUNT;
                        CommonMethod.ConvertNULL(subitem, false);
                        // Blank rule ids are filled from the loaded sku_rule, or else from a
                        // sku_rule fetched by the line's OWNER_ID and SKU_ID. With neither, they
                        // stay as sent.
                        if (sku.sku_rule != null)
                        {
                            subitem.ROTATION_RULE_ID = string.IsNullOrEmpty(subitem.ROTATION_RULE_ID) ? sku.sku_rule.ROTATION_RULE_ID : subitem.ROTATION_RULE_ID;
                            subitem.PREALLOCATE_RULE_ID = string.IsNullOrEmpty(subitem.PREALLOCATE_RULE_ID) ? sku.sku_rule.PREALLOCATE_RULE_ID : subitem.PREALLOCATE_RULE_ID;
                            subitem.ALLOCATE_RULE_ID = string.IsNullOrEmpty(subitem.ALLOCATE_RULE_ID) ? sku.sku_rule.ALLOCATE_RULE_ID : subitem.ALLOCATE_RULE_ID;
                        }
                        else
                        {
                            var skuRule = cm.GetByID<sku_rule>(subitem.OWNER_ID, subitem.SKU_ID);
                            if (skuRule != null)
                            {
                                subitem.ROTATION_RULE_ID = string.IsNullOrEmpty(subitem.ROTATION_RULE_ID) ? skuRule.ROTATION_RULE_ID : subitem.ROTATION_RULE_ID;
                                subitem.PREALLOCATE_RULE_ID = string.IsNullOrEmpty(subitem.PREALLOCATE_RULE_ID) ? skuRule.PREALLOCATE_RULE_ID : subitem.PREALLOCATE_RULE_ID;
                                subitem.ALLOCATE_RULE_ID = string.IsNullOrEmpty(subitem.ALLOCATE_RULE_ID) ? skuRule.ALLOCATE_RULE_ID : subitem.ALLOCATE_RULE_ID;
                            }
                        }

                        // SKU_COUNT grows by erly only when no line in the incoming list carries
                        // both this order's id and this line's LINE_ID (compared as strings), and
                        // constRow has no such row either.
                        if (!shippingordereditdto.ShippingOrderDetailList.Any(n => Convert.ToString(n.SHIPPING_ORDER_ID) == Convert.ToString(order.SHIPPING_ORDER_ID)
                        && Convert.ToString(n.LINE_ID) == Convert.ToString(subitem.LINE_ID)) &&
                            !constRow.Any(m => Convert.ToString(m.SHIPPING_ORDER_ID) == Convert.ToString(order.SHIPPING_ORDER_ID)
                            && Convert.ToString(m.LINE_ID) == Convert.ToString(subitem.LINE_ID)))

                            item.SKU_COUNT += erly;

                        if (detailrow == null)
                        {
                            // A new line's number is the highest stored LINE_ID for the order plus
                            // ercount; e.g. stored lines up to 3 and ercount 1 give 4. The header
                            // DTO's order id replaces whatever the line carried.
                            var detaillist = shippingorderdetailRepo.GetByQuery(x => x.SHIPPING_ORDER_ID == shippingordereditdto.SHIPPING_ORDER_ID, true, false);
                            decimal LINE_ID = detaillist == null || detaillist.Count == 0 ? decimal.Zero : detaillist.FirstOrDefault(x => x.LINE_ID == detaillist.Max(xx => xx.LINE_ID)).LINE_ID;
                            subitem.LINE_ID = LINE_ID + ercount;
                            subitem.SHIPPING_ORDER_ID = shippingordereditdto.SHIPPING_ORDER_ID;
                            shipping_order_detail row = new shipping_order_detail();
                            WmsAutoMapper.Mapper.Map(subitem, row);

                            AutoFillModelData(row);
                            CommonMethod.ConvertNULL(row, true);
                            // Header totals are adjusted, with no previous row and with the new
                            // row, before the insert is staged.
                            UpdateShippingOrderTotalQTY(unity, order, null, row, "insert");
                            shippingorderdetailRepo.Insert(row);

                            #region 出库单明细表
                            // The lot row is keyed by order id and line number. A new one gets the
                            // OT lot attribute defaults for the row's SKU owner, owner and SKU,
                            // and is inserted only when its mapped SHIPPING_ORDER_ID is present. A
                            // stored one is overwritten.
                            shipping_detail_lot detaillot = shippingseriallistRepo.GetByID(shippingordereditdto.SHIPPING_ORDER_ID, subitem.LINE_ID);
                            if (detaillot == null)
                            {
                                detaillot = new shipping_detail_lot();
                                WmsAutoMapper.Mapper.Map(subitem, detaillot);
                                CommonMethod.SetLotAttrDefault<shipping_detail_lot>(unity, detaillot, "OT",
                                    row.SKU_OWNER_ID, row.OWNER_ID, row.SKU_ID);
                                if (!CommonMethod.DTOValueIsNull(detaillot, "SHIPPING_ORDER_ID"))
                                {
                                    AutoFillModelData(detaillot);
                                    shippingseriallistRepo.Insert(detaillot);
                                }
                            }
                            else
                            {
                                WmsAutoMapper.Mapper.Map(subitem, detaillot);
                                AutoFillModelData(detaillot);
                                shippingseriallistRepo.Update(detaillot);
                            }
                            #endregion

                            #region 出库单详情UDF表
                            // The detail UDF row is upserted the same way, without lot defaults.
                            var detailudf = shippingdetailudfRepo.GetByID(shippingordereditdto.SHIPPING_ORDER_ID, subitem.LINE_ID);
                            if (detailudf == null)
                            {
                                detailudf = new shipping_detail_udf();
                                WmsAutoMapper.Mapper.Map(subitem, detailudf);
                                if (!CommonMethod.DTOValueIsNull(detailudf, "SHIPPING_ORDER_ID"))
                                {
                                    AutoFillModelData(detailudf);
                                    shippingdetailudfRepo.Insert(detailudf);
                                }
                            }
                            else
                            {
                                WmsAutoMapper.Mapper.Map(subitem, detailudf);
                                AutoFillModelData(detailudf);
                                shippingdetailudfRepo.Update(detailudf);
                            }
                            #endregion

                            ercount++;
                        }
                        else if (detailrow.ORDER_STATUS_SC != OrderStatus.New)
                        {
                            // A stored line past New status is left untouched and only reported,
                            // and the loop goes on with the next line.
                            result.Add(new List<object> { subitem, C.R("CustomizationWebApiService_000170") });
                        }
                        else
                        {
                            #region 修改明细
                            // UpdateQty runs over the line's ORDER_QTY, PACK_QTY and ORIGINAL_QTY
                            // with zero before the totals are recomputed.
                            CommonMethod.UpdateQty(subitem, decimal.Zero, "ORDER_QTY", "PACK_QTY", "ORIGINAL_QTY");

                            // Totals must be adjusted before detailrow is overwritten: at this
                            // point the stored row still holds the old values, and a freshly
                            // mapped copy holds the new ones.
                            UpdateShippingOrderTotalQTY(unity, order, detailrow, WmsAutoMapper.Mapper.Map(subitem, new shipping_order_detail()), "update");

                            WmsAutoMapper.Mapper.Map(subitem, detailrow);
                            AutoFillModelData(detailrow);
                            shippingorderdetailRepo.Update(detailrow);


                            #region 出库单明细表
                            // Lot and UDF rows of an updated line are upserted like those of a new
                            // line. A newly created lot row takes its defaults from the stored
                            // detail row.
                            var detaillot = shippingseriallistRepo.GetByID(shippingordereditdto.SHIPPING_ORDER_ID, subitem.LINE_ID);
                            if (detaillot != null)
                            {
                                WmsAutoMapper.Mapper.Map(subitem, detaillot);
                                AutoFillModelData(detaillot);
                                shippingseriallistRepo.Update(detaillot);
                            }
                            else
                            {
                                detaillot = new shipping_detail_lot();
                                WmsAutoMapper.Mapper.Map(subitem, detaillot);
                                CommonMethod.SetLotAttrDefault<shipping_detail_lot>(unity, detaillot, "OT",
                                    detailrow.SKU_OWNER_ID, detailrow.OWNER_ID, detailrow.SKU_ID);
                                if (!CommonMethod.DTOValueIsNull(detaillot, "SHIPPING_ORDER_ID"))
                                {
                                    AutoFillModelData(detaillot);
                                    shippingseriallistRepo.Insert(detaillot);
                                }
                            }
                            #endregion

                            #region 出库单详情UDF表
                            var detailudf = shippingdetailudfRepo.GetByID(shippingordereditdto.SHIPPING_ORDER_ID, subitem.LINE_ID);
                            if (detailudf != null)
                            {
                                WmsAutoMapper.Mapper.Map(subitem, detailudf);
                                AutoFillModelData(detailudf);
                                shippingdetailudfRepo.Update(detailudf);
                            }
                            else
                            {
                                detailudf = new shipping_detail_udf();
                                WmsAutoMapper.Mapper.Map(subitem, detailudf);
                                if (!CommonMethod.DTOValueIsNull(detailudf, "SHIPPING_ORDER_ID"))
                                {
                                    AutoFillModelData(detailudf);
                                    shippingdetailudfRepo.Insert(detailudf);
                                }
                            }
                            #endregion
                            #endregion
                        }
                    }
                    #endregion
                }
                else if (item.ORIGINAL_EXTERNAL_ORDER_ID != item.EXTERNAL_ORDER_ID || item.ORIGINAL_SO_ID != item.SO_ID)
                {
                    var shippingorderdetailByshippid = shippingorderdetailRepo.GetByQuery(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID, true, false);
                    foreach (var d in shippingorderdetailByshippid)
                    {
                        if (item.ORIGINAL_EXTERNAL_ORDER_ID != item.EXTERNAL_ORDER_ID)
                        {
                            d.EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID;
                        }

                        if (item.ORIGINAL_SO_ID != item.SO_ID)
                        {
                            d.SO_ID = item.SO_ID;
                        }

                        d.OWNER_ID = item.OWNER_ID;
                        d.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        shippingorderdetailRepo.Update(d);
                    }
                }
                #endregion

                // This single commit covers everything done above; the equipment save and status
                // refresh below run after it.
                uow.Commit(true);

                #region 出库单设备信息
                List<shipping_equipment_detail> equipmentDetailList = new List<shipping_equipment_detail>();
                if (item.EquipmentDetailList != null && item.EquipmentDetailList.Count > 0)
                {
                    List<object> saveequipmentDetailParamList = new List<object>();
                    foreach (var add in item.EquipmentDetailList)
                    {
                        // Each equipment row is set to New status and tied to this order. It is
                        // then handed to SaveEquipmentDetail together with the unit of work and
                        // the order entity.
                        add.EQIPMENT_STATUS = OrderStatus.New.ToString();
                        add.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        saveequipmentDetailParamList.Add(add);
                    }
                    var resultequipmentDetail = orderInfoService.SaveEquipmentDetail("", saveequipmentDetailParamList, order, unity, uow, equipmentDetailList, false);
                    // When SaveEquipmentDetail returns entries, only the last element of its last
                    // entry is reported, paired with the header DTO.
                    if (resultequipmentDetail.Count > 0)
                    {
                        result.Add(new List<object> { item, (resultequipmentDetail.LastOrDefault() as List<object>).LastOrDefault() });
                    }
                }
                #endregion

                // The status refresh runs after the commit. orderEditDto is the same object as
                // item, so for a new order this passes the generated id. A non-empty return string
                // is recorded as a message-only entry.
                var err = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundFunction>().UpdateShippingOrderSatus(orderEditDto.SHIPPING_ORDER_ID, null, null, null, true, true);

                if (!string.IsNullOrEmpty(err))
                {
                    result.Add(new List<object> { C.R("CustomizationWebApiService_000171：" + err) });
                }
            }
            catch (Exception e)
            {
                // Every failure is wrapped in one BusinessException with a localized prefix, and
                // the original message is appended as is.
                throw new BusinessException(C.R("CustomizationWebApiService_000172") + e.Message);
            }

            // The list reaches the caller here or through the two early returns for a missing
            // operation setting.
            return result;
        }
        #endregion
    }
}
