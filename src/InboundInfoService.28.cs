/*
 * Saves a batch of inbound receipt DTOs, inserting new receipts or updating existing ones, one row
 * at a time. Master data needed by the whole batch is loaded once before the loop: owners,
 * receipt-flow templates, customers and receipts that already carry the incoming external or
 * inbound ids. For each row, the loop checks references and fills in vendor and carrier data. It
 * then runs an optional duplicate check under a keyed lock, stages the header and its child rows,
 * saves the detail, equipment, serial and appointment lists, and commits. A row that fails adds a
 * {dto, message} entry to the returned list, and the next row first resets the shared unit of
 * work; rows that pass are committed one by one.
 */
using SCM.WMS7.DTO.Other;
using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWork.Core;
using Quantum.FrameworkCore.Utility;
using SCM.AutoMapperConfig;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Log;
using SCM.Message;
using SCM.RoleManage.DTO;
using SCM.WebWork.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.Check;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MessageDTO;
using SCM.WMS7.DTO.New;
using SCM.WMS7.DTO.PalletizedOutbound;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SyncWebsite;
using SCM.WMS7.Model.Models;
using SCM.WMS7.ModelConstant.Common.enums;
using SCM.WMS7.QC.Service.Interface;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.enums;
using SCM.WMS7.Service.Common.OMS;
using SCM.WMS7.Service.Inbound.Processor.UltimatePreReceipt;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Logic.Log;
using SCM.WMS7.Service.QueueProducerService;
using SCM.WMS7.Service.WMO;
using SCM.WMS7.ValueCenter;
using SCM.WMS7.Verify.Cache;
using SCM.WMS7.WorkData.MyExtension;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Quantum.FrameWork.Data.EFCore;
using Quantum.FrameworkCore.SqlSugarEx;
using System.Transactions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.Contract.Configration.IService.Proxy;
using SCM.GidServiceMS.GidServiceMSPorxyService;
using Quantum.Framework.Resolve;
using SCM.WMO.Service.Table;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库单数据服务
    /// </summary>
    public partial class InboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IInboundInfoService
    {
        /// <summary>
        /// 保存入库单
        /// </summary>
        /// <param name="operation">操作</param>
        /// <param name="objectList">dto数组</param>
        /// <param name="createByPalletized">是否为打托入库创建</param>
        /// <param name="res">接口返回结果</param>
        /// <param name="isSetDefaultVal">是否设置默认值</param>
        /// <param name="wh">仓库配置</param>
        /// <returns>错误列表</returns>
        public List<object> SaveReceipt(string operation, List<object> objectList, IWmsWorkContext unity, WHConfigQueryDTO wh = null, bool createByPalletized = false, List<SyncResult> res = null, bool isSetDefaultVal = true)
        {
            // When a warehouse config is passed in, the work context is replaced by one built for
            // that warehouse; wh goes by ref, so the helper can also change it. Every repository
            // below is resolved from this context, so all staged rows share its unit of work.
            if (wh != null) unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);

            // With no explicit warehouse, the one registered in the context is used, but only if
            // it has a non-empty WH_GID; otherwise wh stays null and WH_ID falls back to the
            // session warehouse inside the loop.
            if (wh == null)
            {
                var contextWh = unity.Resolve<WHConfigQueryDTO>();
                if (contextWh != null && !string.IsNullOrEmpty(contextWh.WH_GID))
                    wh = contextWh;
            }

             //初始化泛型
            CrudRepository<receipt> repository = unity.Resolve<CrudRepository<receipt>>();  //通用仓储(入库单)
            CrudRepository<owner> ownerRepository = unity.Resolve<CrudRepository<owner>>();  //通用仓储（货主）
            CrudRepository<customer> customerRepository = unity.Resolve<CrudRepository<customer>>();  //通用仓储（客户）
            CrudRepository<vendor> vendorRepository = unity.Resolve<CrudRepository<vendor>>();  //通用仓储（供应商）
            CrudRepository<carrier> carrierRepository = unity.Resolve<CrudRepository<carrier>>();  //通用仓储（承运商）
            CrudRepository<receipt_arrival> arrivalRepository = unity.Resolve<CrudRepository<receipt_arrival>>();  //通用仓储（收货-到货）
            CrudRepository<receipt_transport> transportRepository = unity.Resolve<CrudRepository<receipt_transport>>();  //通用仓储（收货-运输）
            CrudRepository<receipt_trade_partner> trade_PartnerRepository = unity.Resolve<CrudRepository<receipt_trade_partner>>();  //通用仓储（收货-贸易伙伴）
            CrudRepository<receipt_udf> udfRepository = unity.Resolve<CrudRepository<receipt_udf>>();  //通用仓储（收货-自定义字段）
            CrudRepository<owner_rp_setting> owner_rp_settingRepository = unity.Resolve<CrudRepository<owner_rp_setting>>();  //通用仓储（收货操作流程头仓储）
            CrudRepository<owner_rp_setting_list> owner_rp_settingListRepository = unity.Resolve<CrudRepository<owner_rp_setting_list>>();  //通用仓储（收货操作流程明细仓储）
            CrudRepository<receipt_process> receipt_processRepository = unity.Resolve<CrudRepository<receipt_process>>();  //通用仓储（收货单流程头仓储）
            CrudRepository<receipt_process_list> receipt_process_listRepository = unity.Resolve<CrudRepository<receipt_process_list>>();  //通用仓储（收货单流程明细仓储）
            // The single unit of work shared by every repository here and passed on to the detail
            // savers. Each valid row is committed through it, and it is reset after a failed row.
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();  //工作单元
            CrudRepository<import_setting> import_settingRepository = unity.Resolve<CrudRepository<import_setting>>(); // 通用仓储（导入配置表）
            CrudRepository<import_setting_detail> import_setting_detailRepository = unity.Resolve<CrudRepository<import_setting_detail>>(); // 通用仓储（导入配置明细表）
            CrudRepository<receipt_detail> receipt_detailRepository = unity.Resolve<CrudRepository<receipt_detail>>();  //通用仓储（收货-明细）
            CrudRepository<receipt_detail_lot> receipt_detail_LotRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();  //通用仓储（收货-明细-lot）
            CrudRepository<receipt_detail_lpn> receipt_detail_LpnRepository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();  //通用仓储（收货-明细-Lpn）
            CrudRepository<receipt_detail_udf> receipt_detail_UdfRepository = unity.Resolve<CrudRepository<receipt_detail_udf>>();  //通用仓储（收货-明细-Udf）
            CrudRepositoryBase commonRepository = unity.Resolve<CrudRepositoryBase>();  //通用方法仓储(入库单)
            Inbound.InboundCommonMethod inboundCommonMethod = unity.Resolve<Inbound.InboundCommonMethod>(); // 入库公共方法
            IService.IReceiptService receiptService = unity.Resolve<IService.IReceiptService>();
            // The test is an ordinal, case-sensitive substring match, so any operation name
            // containing "DTO" counts as an import. Imports never look up an existing receipt:
            // they always insert, and their source is forced to "FromImport".
            var isDTO = operation.Contains("DTO") ? true : false; // 是否为导入类型
            import_setting importSettingModel = null;  //导入配置数据
            // result gathers the error entries of every row. fileResult holds only the current
            // row's entries, so the next iteration can tell whether the row before it failed.
            var result = new List<object>();
            var fileResult = new List<object>();
            CacheManager.GetCache();
            var user = UserContext.GetLoginUser();
            var whinfo = CommonHelper.GetWarehouseFromSession();

            Dictionary<string, owner> ownerDict = new Dictionary<string, owner>();
            Dictionary<string, carrier> carrierDict = new Dictionary<string, carrier>();
            Dictionary<string, vendor> vendorDict = new Dictionary<string, vendor>();

            // objectList is expected to hold ReceiptEditDTO instances; the as-cast gives null for
            // an element of any other type.
            var dtoList = (objectList).Select(e => e as ReceiptEditDTO).ToList();

            // 查询业权配置，筛选使用
            ReceiptToConvertValue(dtoList, commonRepository);
            // The owners for the whole batch are fetched in one query, so the loop only searches
            // this in-memory list and does not query per row.
            var ownerids = dtoList.Select(s => s.OWNER_ID).Distinct().ToList();
            var owners = commonRepository.GetByQuery<owner>(q => ownerids.Contains(q.OWNER_ID));
            var skuownerids = owners.Select(s => s.SKU_OWNER_ID).Distinct().RemoveNull().ToList();
            // Flow templates can be defined under a SKU owner or under the owner itself, so both
            // sets of ids are merged. For example, owner O1 with SKU owner S1 gives the ids [S1,
            // O1].
            skuownerids = skuownerids.Union(ownerids).ToList();
            var receipttypelist = dtoList.Select(s => s.RECEIPT_TYPE_SC).Distinct().ToList();
            // Only active templates (IS_ACTIVE "Y") whose receipt type occurs somewhere in the
            // batch are loaded. The filter in the loop picks one of these per row.
            var owner_rp_settings = owner_rp_settingRepository.GetByQuery(d => skuownerids.Contains(d.OWNER_ID) && receipttypelist.Contains(d.RECEIPT_TYPE_SC) && d.IS_ACTIVE.Equals("Y")).ToList();
            var orpsGuids = owner_rp_settings.Select(s => s.ORPS_GUID).ToList();
            // The template steps for all loaded templates come sorted by SEQ_NO; each row later
            // takes only the steps of its own template.
            var owner_rp_settingListmodel = owner_rp_settingListRepository.GetQueryableByQuery(d => orpsGuids.Contains(d.ORPS_GUID)).OrderBy(d => d.SEQ_NO).ToList();

            // 查询客户相关
            var customerIds = dtoList.Select(r => r.CUSTOMER_ID).ToList();
            // Customers are fetched in one query, and a row with a CUSTOMER_ID is checked against
            // this list.
            var customers = customerRepository.GetByQuery(c => customerIds.Contains(c.CUSTOMER_ID));

            // 查询已存在的入库单号
            var receiptmodels = new List<receipt>();
            // Existing receipts that share an external receipt id or an OMS inbound id with the
            // batch are collected here. The insert branch reads this list to reject an INBOUND_ID
            // that is already in use.
            var extOrderids = dtoList.Where(w => !string.IsNullOrEmpty(w.EXTERNAL_RECEIPT_ID)).Select(s => s.EXTERNAL_RECEIPT_ID).Distinct().ToList();
            if (extOrderids.Count > 0)
                receiptmodels.AddRange(commonRepository.GetByQuery<receipt>(q => extOrderids.Contains(q.EXTERNAL_RECEIPT_ID)).ToList());
            var omsOrderids = dtoList.Where(w => !string.IsNullOrEmpty(w.INBOUND_ID)).Select(s => s.INBOUND_ID).Distinct().ToList();
            if (omsOrderids.Count > 0)
                receiptmodels.AddRange(commonRepository.GetByQuery<receipt>(q => omsOrderids.Contains(q.INBOUND_ID)).ToList());
     

            CacheMethod.GetSetting("SYS-10001", null, unity);

            var workSetting = commonRepository.GetByQuery<owner_work_setting>(q => ownerids.Contains(q.OWNER_ID));

            // Transport mode GIDs that have already passed validation, so each distinct GID is
            // checked through the proxy only once per batch.
            var transportmodeids = new List<string>();

            //循环解析每一行数据类型
            for (int j = 0; j < dtoList.Count; j++)
            {
                var item = dtoList[j];
                // The warehouse comes from the explicit config, then the session warehouse, and is
                // otherwise an empty string.
                item.WH_ID = wh != null ? wh.WH_GID : whinfo != null ? whinfo.WH_GID : "";

                // A non-empty fileResult means the previous row failed after it may have staged
                // changes; resetting the shared unit of work drops them so they are not committed
                // with this row.
                if (fileResult.Count > 0)
                    unitOfWork.Reset();

                // The previous row's errors move into the overall result, and fileResult starts
                // empty for this row.
                result.AddRange(fileResult);
                fileResult = new List<object>();
                try
                {
                    //校验物流方式
                    if (!string.IsNullOrEmpty(item.TRANSPORT_MODE_GID) && !transportmodeids.Contains(item.TRANSPORT_MODE_GID))
                    {
                        // An unknown transport mode fails the row. The message shows
                        // TRANSPORT_MODE_ID, but the lookup uses TRANSPORT_MODE_GID.
                        if (SCM.Contract.Configration.IService.Proxy.BaseInfoServiceProxy.GetInstance().GetTransportModeEditDTO((item.TRANSPORT_MODE_GID)) == null)
                        {
                            fileResult.Add(new List<object> { item, C.R("InboundInfoService_000002") + item.TRANSPORT_MODE_ID + C.R("BillingService_000015") });
                            continue;
                        }
                        else transportmodeids.Add(item.TRANSPORT_MODE_GID);
                    }

                    // A receipt type is required because it selects the flow template and the edit
                    // rules.
                    if (string.IsNullOrEmpty(item.RECEIPT_TYPE_SC))
                    {
                        fileResult.Add(new List<object> { item, C.R("InboundInfoService_000003") });
                        continue;
                    }

                    // A missing SKU owner is derived from the owner; it is later used to find the
                    // template and to save the PIM data.
                    if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                        item.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(item.OWNER_ID, unity);

                    owner owner = null;
                    // Owners are taken from the prefetched list and cached by id; an id with no
                    // owner record fails the row.
                    if (!ownerDict.ContainsKey(item.OWNER_ID))
                    {
                        if (owner == null)
                        {
                            owner = owners.FirstOrDefault(q => q.OWNER_ID == item.OWNER_ID);
                            if (owner == null)
                            {
                                fileResult.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + C.R("TradePartner_000002") });
                                continue;
                            }
                            else
                                ownerDict.Add(item.OWNER_ID, owner);
                        }
                    }
                    else
                    {
                        owner = ownerDict[item.OWNER_ID];
                    }

                    // The DTO's owner id is overwritten with the stored owner's id before the
                    // owner is used to build keys and templates.
                    item.OWNER_ID = owner.OWNER_ID;

                    vendor vendor = null;
                    // The vendor is optional. When one is given, it is loaded by id once and
                    // cached. A vendor id that is not found is not cached, so a later row with the
                    // same id queries it again.
                    if (!string.IsNullOrEmpty(item.VENDOR_ID))
                    {
                        if (!vendorDict.ContainsKey(item.VENDOR_ID))
                        {
                            if (vendor == null)
                            {
                                vendor = vendorRepository.GetByID(item.VENDOR_ID);
                                if (vendor == null)
                                {
                                    fileResult.Add(new List<object> { item, C.R("BaseInfoService_000269") + item.VENDOR_ID + C.R("TradePartner_000002") });
                                    continue;
                                }
                                else
                                    vendorDict.Add(item.VENDOR_ID, vendor);
                            }
                        }
                        else
                        {
                            vendor = vendorDict[item.VENDOR_ID];
                        }
                    }

                    carrier carrier = null;
                    // The carrier is optional and follows the same load-once, cache and
                    // fail-on-missing pattern as the vendor.
                    if (!string.IsNullOrEmpty(item.CARRIER_ID))
                    {
                        if (!carrierDict.ContainsKey(item.CARRIER_ID))
                        {
                            if (carrier == null)
                            {
                                carrier = carrierRepository.GetByID(item.CARRIER_ID);
                                if (carrier == null)
                                {
                                    fileResult.Add(new List<object> { item, C.R("InboundInfoService_000004") + item.CARRIER_ID + C.R("BillingService_000015") });
                                    continue;
                                }
                                else
                                    carrierDict.Add(item.CARRIER_ID, carrier);
                            }
                        }
                        else
                        {
                            carrier = carrierDict[item.CARRIER_ID];
                        }
                    }

                    // The customer is optional, but a given id must exist. Unlike the vendor and
                    // carrier fields, CUSTOMER_NAME is always replaced by the master value.
                    if (!string.IsNullOrEmpty(item.CUSTOMER_ID))
                    {
                        var customer = customers.FirstOrDefault(q => q.CUSTOMER_ID == item.CUSTOMER_ID);
                        if (customer == null)
                        {
                            fileResult.Add(new List<object> { item, C.R("BaseInfoService_000259") + item.CUSTOMER_ID + C.R("InboundInfoService_000005") });
                            continue;
                        }
                        else
                        {
                            item.CUSTOMER_NAME = customer.CUSTOMER_NAME;
                        }
                    }

                    // Only blank vendor fields are filled from master data, so values sent in the
                    // DTO are kept. Contact, email, fax and phone come from the vendor's first
                    // contact set.
                    if (vendor != null)
                    {
                        item.VENDOR_NAME = string.IsNullOrEmpty(item.VENDOR_NAME) ? vendor.VENDOR_NAME : item.VENDOR_NAME;
                        item.VENDOR_ADDRESS = string.IsNullOrEmpty(item.VENDOR_ADDRESS) ? vendor.VENDOR_ADDRESS : item.VENDOR_ADDRESS;
                        item.VENDOR_CITY = string.IsNullOrEmpty(item.VENDOR_CITY) ? vendor.VENDOR_CITY : item.VENDOR_CITY;
                        item.VENDOR_CONTACT = string.IsNullOrEmpty(item.VENDOR_CONTACT) ? vendor.VENDOR_CONTACT1 : item.VENDOR_CONTACT;
                        item.VENDOR_COUNTRY = string.IsNullOrEmpty(item.VENDOR_COUNTRY) ? vendor.VENDOR_COUNTRY : item.VENDOR_COUNTRY;
                        item.VENDOR_EMAIL = string.IsNullOrEmpty(item.VENDOR_EMAIL) ? vendor.VENDOR_EMAIL1 : item.VENDOR_EMAIL;
                        item.VENDOR_FAX = string.IsNullOrEmpty(item.VENDOR_FAX) ? vendor.VENDOR_FAX1 : item.VENDOR_FAX;
                        item.VENDOR_PHONE = string.IsNullOrEmpty(item.VENDOR_PHONE) ? vendor.VENDOR_PHONE1 : item.VENDOR_PHONE;
                        item.VENDOR_STATE = string.IsNullOrEmpty(item.VENDOR_STATE) ? vendor.VENDOR_STATE : item.VENDOR_STATE;
                        item.VENDOR_ZIP = string.IsNullOrEmpty(item.VENDOR_ZIP) ? vendor.VENDOR_ZIP : item.VENDOR_ZIP;
                    }

                    // Blank carrier fields are filled the same way, from the carrier record and
                    // its first contact set.
                    if (carrier != null)
                    {
                        item.CARRIER_NAME = string.IsNullOrEmpty(item.CARRIER_NAME) ? carrier.CARRIER_NAME : item.CARRIER_NAME;
                        item.CARRIER_ADDRESS = string.IsNullOrEmpty(item.CARRIER_ADDRESS) ? carrier.CARRIER_ADDRESS : item.CARRIER_ADDRESS;
                        item.CARRIER_CITY = string.IsNullOrEmpty(item.CARRIER_CITY) ? carrier.CARRIER_CITY : item.CARRIER_CITY;
                        item.CARRIER_CONTACT = string.IsNullOrEmpty(item.CARRIER_CONTACT) ? carrier.CARRIER_CONTACT1 : item.CARRIER_CONTACT;
                        item.CARRIER_COUNTRY = string.IsNullOrEmpty(item.CARRIER_COUNTRY) ? carrier.CARRIER_COUNTRY : item.CARRIER_COUNTRY;
                        item.CARRIER_EMAIL = string.IsNullOrEmpty(item.CARRIER_EMAIL) ? carrier.CARRIER_EMAIL1 : item.CARRIER_EMAIL;
                        item.CARRIER_FAX = string.IsNullOrEmpty(item.CARRIER_FAX) ? carrier.CARRIER_FAX1 : item.CARRIER_FAX;
                        item.CARRIER_PHONE = string.IsNullOrEmpty(item.CARRIER_PHONE) ? carrier.CARRIER_PHONE1 : item.CARRIER_PHONE;
                        item.CARRIER_STATE = string.IsNullOrEmpty(item.CARRIER_STATE) ? carrier.CARRIER_STATE : item.CARRIER_STATE;
                        item.CARRIER_ZIP = string.IsNullOrEmpty(item.CARRIER_ZIP) ? carrier.CARRIER_ZIP : item.CARRIER_ZIP;
                    }

                    receipt receiptmodel = null;
                    // Set when this row creates a new receipt. It decides whether the detail save
                    // and the PIM save treat the data as an insert, and which post-commit steps
                    // run.
                    bool isInsert = false;    //插入唯一识别

                    // Only non-import rows that already name a receipt id are looked up. If no
                    // record is found, receiptmodel stays null and the row is inserted under that
                    // id.
                    if (!isDTO && !string.IsNullOrEmpty(item.RECEIPT_ID))
                    {
                        //查询入库单主表
                        receiptmodel = repository.GetByID(item.RECEIPT_ID);
                    }

                    SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(item, true);

                    //判断防重线程是否启动
                    using (FunctionStatusProxyService.QuantumLockManagerProxy _QuantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SaveReceipt"))
                    {
                        _QuantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        // 60 * 60 * 1000 ms = 3,600,000 ms, the expiry of the duplicate-prevention
                        // lock.
                        _QuantumLockManager.SetExpireTime(60 * 60 * 1000); // 防重过期时间：60min
                        var cacheSysSetting = new SCM.WMS7.Service.Common.Cache.CacheSysSetting(unity);
                        // SYS-10001 is registered for this row's owner, so the setting read next
                        // is the owner's value.
                        cacheSysSetting.Register(item.OWNER_ID, new string[] { "SYS-10001" });
                        var ownerSetting = cacheSysSetting.Get("SYS-10001");

                        // The duplicate check runs only when an external receipt id is present and
                        // the owner setting is non-blank and not "Y"; "Y" and blank skip it.
                        if (!string.IsNullOrWhiteSpace(item.EXTERNAL_RECEIPT_ID) && ownerSetting != null && !string.IsNullOrWhiteSpace(ownerSetting.VALUE) && ownerSetting.VALUE != "Y")
                        {
                            var duplicateWhereFields = new List<string>();
                            // "N" means the key is the external receipt id alone. Any other value
                            // is a comma-separated list of extra key fields, with nulls and
                            // repeats removed.
                            if (ownerSetting.VALUE != "N")
                            {
                                var whereFields = ownerSetting.VALUE.Split(',')
                                    .RemoveNull().Distinct().ToList();
                                duplicateWhereFields.AddRange(whereFields);
                            }
                            // The external receipt id is always part of the key, at the front. For
                            // example, "PO_ID,OWNER_ID" gives [EXTERNAL_RECEIPT_ID, PO_ID,
                            // OWNER_ID], and "N" gives [EXTERNAL_RECEIPT_ID].
                            if (duplicateWhereFields.Count == 0 || !duplicateWhereFields.Contains("EXTERNAL_RECEIPT_ID")) duplicateWhereFields.Insert(0, "EXTERNAL_RECEIPT_ID");

                            // The key is built from the DTO values of the chosen fields, so rows
                            // that match on all of them get the same lock key.
                            var uniqueKey = CommonMethod.GenerateUniqueKey(item, duplicateWhereFields.ToArray());

                            // The lock is taken on that key before the duplicate check. Another
                            // save with the same key then has to wait until this block disposes
                            // the manager, which stops two saves from passing the check at the
                            // same moment.
                            _QuantumLockManager.Init(uniqueKey);
                            _QuantumLockManager.Lock();
                            receiptService.Init(item.MapTo<receipt>());
                            try
                            {
                                // CheckDuplicate reports a duplicate by throwing; the exception
                                // message becomes the row error.
                                receiptService.CheckDuplicate();
                            }
                            catch (Exception ex)
                            {
                                // The failure is added to the optional sync result list. When the
                                // DTO has no receipt id, it takes the id from the model the
                                // receipt service holds, or an empty string, so the error entry
                                // shows which receipt it refers to.
                                res?.Add(SCM.WMS7.Service.Common.CommonMethod.BuildSyncResult(ex));
                                if (string.IsNullOrWhiteSpace(item.RECEIPT_ID))
                                {
                                    var receiptModel = receiptService.GetReceiptModel();
                                    item.RECEIPT_ID = receiptModel?.RECEIPT_ID ?? string.Empty;
                                }
                                fileResult.Add(new List<object> { item, ex.Message });
                                continue;
                            }
                        }

                        //如果该入库单不存在，说明需要插入新单
                        if (isDTO || receiptmodel == null)
                        {
                            isInsert = true;

                            // An OMS inbound id may belong to only one receipt; the check is made
                            // against the receipts prefetched before the loop.
                            if (!string.IsNullOrEmpty(item.INBOUND_ID) && receiptmodels.FirstOrDefault(r => r.INBOUND_ID == item.INBOUND_ID) != null)
                            {
                                fileResult.Add(new List<object> { item, C.R("INBOUND_ID") + "：" + item.INBOUND_ID + C.R("InboundInfoService_000006") });
                                continue;
                            }

                            // When no receipt id is given, one is built from the owner's ASN
                            // prefix and the next "RECEIPT" number for the warehouse. For example,
                            // prefix "R" and number "1001" give "R1001".
                            item.RECEIPT_ID = string.IsNullOrEmpty(item.RECEIPT_ID) ? owner.ASN_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", wh: wh) : item.RECEIPT_ID;
                            // Imports are always marked "FromImport". Other rows keep their given
                            // source, and a blank source becomes "FromManual"; the source later
                            // decides which template permission applies.
                            item.RECEIPT_FROM_SC = isDTO ? "FromImport" : item.RECEIPT_FROM_SC;
                            if (string.IsNullOrEmpty(item.RECEIPT_FROM_SC))
                            {
                                item.RECEIPT_FROM_SC = "FromManual";
                            }
                            // A new receipt starts with New receipt and putaway statuses and the
                            // not-yet-booked location appointment status.
                            item.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
                            item.PT_STATUS_SC = PutawayStatus.New.ToString();
                            item.LOC_APPOINMENT_STATUS_SC = LocAppoinmentStatus.未预约.Ordinal();

                            // Default rules run before mapping, so the defaults they fill into the
                            // DTO reach the header and child rows below.
                            if (isSetDefaultVal)
                            {
                                var receiptDataDefaultRuleInboundProcessor = unity.Resolve<Common.Processor.DataDefaultRule.DataDefaultRuleInboundProcessor>();
                                receiptDataDefaultRuleInboundProcessor.Init(item.OWNER_ID);
                                receiptDataDefaultRuleInboundProcessor.SetReceiptData(item);
                                var receiptDataDefaultRuleSetting = receiptDataDefaultRuleInboundProcessor.GetDefaultSetting();
                                CommonMethod.SetDataDefault<ReceiptEditDTO>(item, receiptDataDefaultRuleSetting, false, CommonMethod.GetDefReceiptData(item));
                            }

                            // These flags are set on the empty entity before the DTO is mapped
                            // onto it.
                            receiptmodel = new receipt();
                            receiptmodel.IS_ACTIVE = "Y";
                            receiptmodel.IS_ATTACHMENT = "N";
                            receiptmodel.IS_BILLING = "N";
                            receiptmodel.IS_EDI_SYNC_FLG = "N";
                            receiptmodel.IS_GENERATE_QC = "N";
                            item.MapTo(receiptmodel);
                            // SKU_COUNT is the number of distinct SKU_IDs in the detail list. For
                            // example, lines for SKUs A, A and B give 2; a null list gives 0.
                            receiptmodel.SKU_COUNT = item.ReceiptDetailList != null ? item.ReceiptDetailList.Select(s => s.SKU_ID).Distinct().Count() : 0;
                            AutoFillModelData(receiptmodel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL<receipt>(receiptmodel, true);
                            receiptmodel.PT_STATUS_SC = ReceiptStatus.New;
                            // The header is staged first. The arrival, transport, trade-partner
                            // and udf rows that follow share its RECEIPT_ID.
                            repository.Insert(receiptmodel);

                            // 收货_到货
                            receipt_arrival arrivalmodel = new receipt_arrival();
                            item.MapTo(arrivalmodel);
                            AutoFillModelData(arrivalmodel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL<receipt_arrival>(arrivalmodel, true);
                            arrivalRepository.Insert(arrivalmodel);

                            // 收货_运输
                            receipt_transport transportmodel = new receipt_transport();
                            item.MapTo(transportmodel);
                            AutoFillModelData(transportmodel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL<receipt_transport>(transportmodel, true);
                            transportRepository.Insert(transportmodel);

                            // 收货_贸易伙伴
                            receipt_trade_partner trade_PartnerModel = new receipt_trade_partner();
                            item.MapTo(trade_PartnerModel);
                            AutoFillModelData(trade_PartnerModel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL<receipt_trade_partner>(trade_PartnerModel, true);
                            trade_PartnerRepository.Insert(trade_PartnerModel);

                            receipt_udf udf = new receipt_udf();

                            // PIM data for the receipt type and SKU owner is saved with isInsert
                            // true, before the udf row is mapped.
                            SCM.WMS7.Service.Common.CommonMethod.SaveDtoInfoPIM(item, item.RECEIPT_TYPE_SC, item.SKU_OWNER_ID, "Receipt", SCM.WMS7.Service.Common.CommonMethod.BuildReceiptPimDtoField(), isInsert);

                            item.MapTo(udf);
                            AutoFillModelData(udf);
                            udfRepository.Insert(udf);

                            //新增入库单流程头、流程明细
                            owner_rp_setting owner_rp_settingmodel = null;
                            // With no loaded templates the filter is skipped, and a null template
                            // fails the row below.
                            if (owner_rp_settings != null && owner_rp_settings.Count > 0)
                            {
                                //筛选出符合要求的模板
                                owner_rp_settingmodel = inboundCommonMethod.ReturnSettngFilter(unity, item, owner_rp_settings);
                            }
                            if (owner_rp_settingmodel == null)
                            {
                                fileResult.Add(new List<object> { item, C.R("InboundInfoService_000007") + " " + item.SKU_OWNER_ID + ",[" + item.RECEIPT_TYPE_SC + "]" + C.R("InboundInfoService_000008") });
                                continue;
                            }
                            else
                            {
                                // A template blocks a source only when its flag for that source is
                                // "N": manual, PO, OMS, EDI or import. Any other value lets the
                                // row pass.
                                if (owner_rp_settingmodel.IS_MANUL.Equals("N") && item.RECEIPT_FROM_SC.Equals("FromManual"))
                                {
                                    fileResult.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + item.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000009") });
                                    continue;
                                }
                                else if (owner_rp_settingmodel.IS_PO.Equals("N") && item.RECEIPT_FROM_SC.Equals("FromPo"))
                                {
                                    fileResult.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + item.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + "PO" });
                                    continue;
                                }
                                else if (owner_rp_settingmodel.IS_OMS.Equals("N") && item.RECEIPT_FROM_SC.Equals("FromOms"))
                                {
                                    fileResult.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + item.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + "OMS!" });
                                    continue;
                                }
                                else if (owner_rp_settingmodel.IS_EDI.Equals("N") && item.RECEIPT_FROM_SC.Equals("FromEdi"))
                                {
                                    fileResult.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + item.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + C.R("InboundInfoService_000011") });
                                    continue;
                                }
                                else if (owner_rp_settingmodel.IS_IMPORT.Equals("N") && item.RECEIPT_FROM_SC.Equals("FromImport"))
                                {
                                    fileResult.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + item.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + " " + C.R("InboundInfoService_000012") });
                                    continue;
                                }

                                //筛选出流程明细
                                var owner_rp_settingList = owner_rp_settingListmodel.Where(d => d.ORPS_GUID == owner_rp_settingmodel.ORPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                                if (owner_rp_settingList.Count() == 0)
                                {
                                    fileResult.Add(new List<object> { item, C.R("BaseInfoService_000010") + item.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + item.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000013") });
                                    continue;
                                }
                                // The receipt's process header copies the template's step switches
                                // and flow, and keeps the template GUID so the process can be
                                // traced back to it.
                                receipt_process receipt_processmodel = new receipt_process
                                {
                                    WH_ID = item.WH_ID,
                                    RECEIPT_ID = item.RECEIPT_ID,
                                    IS_RECEIPT_ARRIVAL = owner_rp_settingmodel.IS_ARRIVAL,
                                    IS_RECEIPT_PREQC = owner_rp_settingmodel.IS_PREQC,
                                    IS_RECEIPT_PALLETIZED = owner_rp_settingmodel.IS_PALLETIZED,
                                    IS_RECEIPT_QC = owner_rp_settingmodel.IS_QC,
                                    IS_RECEIPT_PUTAWAY = owner_rp_settingmodel.IS_PUTAWAY,
                                    IS_RECEIPT_PTQC = owner_rp_settingmodel.IS_PTQC,
                                    RECEIPT_OPERATION_FLOW = owner_rp_settingmodel.RECEIPT_OPERATION_FLOW,
                                    //流程头表增加模板GUID
                                    ORPS_GUID = owner_rp_settingmodel.ORPS_GUID,
                                };
                                AutoFillModelData(receipt_processmodel);
                                //将模板下的流程明细插入流程明细表
                                List<receipt_process_list> process_list = new List<receipt_process_list>();

                                // The ExecuteRpStep system-code dictionary supplies step
                                // descriptions; when it has an entry for a step code, that entry
                                // replaces the template's description.
                                var dataDict = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", unity);
                                foreach (var item2 in owner_rp_settingList)
                                {
                                    // Each step gets a new 32-character hex GUID ("N" format, no
                                    // hyphens). The step whose code equals ReceiptStatus.New is
                                    // created Complete, with begin and end set to now; every other
                                    // step starts New with no dates.
                                    var receipt_process_listmodel = new receipt_process_list
                                    {
                                        WH_ID = item.WH_ID,
                                        GUID = Guid.NewGuid().ToString("N"),
                                        RECEIPT_ID = item.RECEIPT_ID,
                                        SEQ_NO = item2.SEQ_NO,
                                        EXECUTE_RPSTEP_SC = item2.EXECUTE_STEP_SC,
                                        EXECUTE_RPSTEP_DESCR = item2.EXECUTE_STEP_DESCR,
                                        PROCESS_STATUS = item2.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? ProcessStatus.Complete : ProcessStatus.New,
                                        EXECUTE_B_DATE = item2.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? DateTime.Now : (DateTime?)null,
                                        EXECUTE_E_DATE = item2.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? DateTime.Now : (DateTime?)null,
                                    };
                                    if (dataDict.ContainsKey(receipt_process_listmodel.EXECUTE_RPSTEP_SC.ToString()))
                                    {
                                        receipt_process_listmodel.EXECUTE_RPSTEP_DESCR = dataDict[receipt_process_listmodel.EXECUTE_RPSTEP_SC.ToString()];
                                    }

                                    AutoFillModelData(receipt_process_listmodel);
                                    process_list.Add(receipt_process_listmodel);
                                }
                                //将operationFlow的障碍转为跳过
                                receipt_processmodel.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(item.RECEIPT_ID, receipt_processmodel.RECEIPT_OPERATION_FLOW, process_list, "IN", true);

                                receipt_processRepository.Insert(receipt_processmodel);
                                // The step rows are added straight to the context's DbSet instead
                                // of going through a repository, so they are saved with the same
                                // commit as the header.
                                unitOfWork.DataContext.receipt_process_list.AddRange(process_list);

                                // Writes the receipt's creation operation record through the
                                // shared unit of work.
                                inboundCommonMethod.ReceiptOperationNew(item.RECEIPT_ID, string.Empty, "InboundInfoService_000333", "{1}  {2}", "InboundInfoService_000014,InboundInfoService_000333", unity, unitOfWork);
                            }
                        }
                        else
                        {
                            // When the stored receipt is still New, UpdateQty runs on the DTO with
                            // 0 and the listed quantity field names before the DTO is mapped onto
                            // the stored row.
                            if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.New)
                            {
                                item.UpdateQty<ReceiptEditDTO>(0, new string[] { "TOTAL_EXPECTED_QTY", "ARRIVAL_QTY", "TOTAL_AMOUNT", "TOTAL_GROSS_WGT", "TOTAL_GROSS_WGT", "TOTAL_VOLUME", "TOTAL_NET_WGT", "SKU_COUNT", "SKU_COUNT", "CONTAINER_QTY" });
                            }

                            // On update the stored source wins over the DTO's; a blank stored
                            // source counts as "FromManual".
                            item.RECEIPT_FROM_SC = receiptmodel.RECEIPT_FROM_SC;

                            if (string.IsNullOrEmpty(item.RECEIPT_FROM_SC)) // 默认为手持
                            {
                                item.RECEIPT_FROM_SC = "FromManual";
                            }

                            try
                            {
                                // CheckEditControl throws when the owner, receipt type and source
                                // may not be updated; its message becomes the row error.
                                CheckEditControl(unity, item.OWNER_ID, item.RECEIPT_TYPE_SC, item.RECEIPT_FROM_SC, SCM.WMS7.DTO.Enum.EnumEditControl.Update);
                            }
                            catch (Exception ex)
                            {
                                fileResult.Add(new List<object> { item, ex.Message });
                                continue;
                            }



                            // Expected quantity is the DTO value if it is above 0, else the stored
                            // value if that is above 0, else 0. For example, DTO 0 and stored 50
                            // give 50.
                            item.TOTAL_EXPECTED_QTY = item.TOTAL_EXPECTED_QTY.GetDecValue() > 0 ? item.TOTAL_EXPECTED_QTY : receiptmodel.TOTAL_EXPECTED_QTY.GetDecValue() > 0 ? receiptmodel.TOTAL_EXPECTED_QTY.GetDecValue() : 0;
                            // Statuses are copied from the stored receipt, so the MapTo below
                            // cannot change them from DTO values.
                            item.RECEIPT_STATUS_SC = receiptmodel.RECEIPT_STATUS_SC.ToString();
                            item.PT_STATUS_SC = receiptmodel.PT_STATUS_SC.ToString();

                            //收货_单头
                            item.MapTo(receiptmodel);
                            AutoFillModelData(receiptmodel);
                            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL<receipt>(receiptmodel, true);
                            repository.Update(receiptmodel);

                            // 收货_到货
                            receipt_arrival arrivalmodel = arrivalRepository.GetByID(item.RECEIPT_ID);
                            if (arrivalmodel == null)
                            {
                                arrivalmodel = new receipt_arrival();
                                item.MapTo(arrivalmodel);
                                if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(arrivalmodel, "RECEIPT_ID"))
                                {
                                    AutoFillModelData(arrivalmodel);
                                    arrivalRepository.Insert(arrivalmodel);
                                }
                            }
                            else
                            {
                                item.MapTo(arrivalmodel);
                                AutoFillModelData(arrivalmodel);
                                arrivalRepository.Update(arrivalmodel);
                            }

                            // 收货_运输
                            receipt_transport transportmodel = transportRepository.GetByID(item.RECEIPT_ID);
                            if (transportmodel == null)
                            {
                                transportmodel = new receipt_transport();
                                item.MapTo(transportmodel);
                                if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(transportmodel, "RECEIPT_ID"))
                                {
                                    AutoFillModelData(transportmodel);
                                    transportRepository.Insert(transportmodel);
                                }
                            }
                            else
                            {
                                item.MapTo(transportmodel);
                                AutoFillModelData(transportmodel);
                                transportRepository.Update(transportmodel);
                            }

                            // 收货_贸易伙伴
                            receipt_trade_partner trade_PartnerModel = trade_PartnerRepository.GetByID(item.RECEIPT_ID);
                            if (trade_PartnerModel == null)
                            {
                                trade_PartnerModel = new receipt_trade_partner();
                                item.MapTo(trade_PartnerModel);
                                if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(trade_PartnerModel, "RECEIPT_ID"))
                                {
                                    AutoFillModelData(trade_PartnerModel);
                                    trade_PartnerRepository.Insert(trade_PartnerModel);
                                }
                            }
                            else
                            {
                                item.MapTo(trade_PartnerModel);
                                AutoFillModelData(trade_PartnerModel);
                                trade_PartnerRepository.Update(trade_PartnerModel);
                            }

                            //更新收货单头外部单号不相等的情况下同步更新明细外部单号
                            if (item.ORIGINAL_EXTERNAL_RECEIPT_ID != receiptmodel.EXTERNAL_RECEIPT_ID || item.ORIGINAL_PO_ID != receiptmodel.PO_ID)
                            {
                                var receipt_detailList = receipt_detailRepository.GetByQuery(r => r.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                                if (receipt_detailList != null && receipt_detailList.Count > 0)
                                {
                                    foreach (var receipt_detail in receipt_detailList)
                                    {
                                        if (item.ORIGINAL_EXTERNAL_RECEIPT_ID != receiptmodel.EXTERNAL_RECEIPT_ID)
                                        {
                                            receipt_detail.EXTERNAL_RECEIPT_ID = receiptmodel.EXTERNAL_RECEIPT_ID;
                                        }
                                        if (item.ORIGINAL_PO_ID != receiptmodel.PO_ID)
                                        {
                                            receipt_detail.PO_ID = receiptmodel.PO_ID;
                                        }
                                        AutoFillModelData(receipt_detail);
                                        receipt_detailRepository.Update(receipt_detail);
                                    }
                                }

                            }

                            // PIM data is saved again here, with isInsert false for the update
                            // path.
                            SCM.WMS7.Service.Common.CommonMethod.SaveDtoInfoPIM(item, item.RECEIPT_TYPE_SC, item.SKU_OWNER_ID, "Receipt", SCM.WMS7.Service.Common.CommonMethod.BuildReceiptPimDtoField(), isInsert);

                            // The udf row follows the same update-or-insert pattern as the other
                            // child rows.
                            receipt_udf udf = udfRepository.GetByID(receiptmodel.RECEIPT_ID);
                            if (udf == null)
                            {
                                udf = new receipt_udf();
                                item.MapTo(udf);
                                if (!SCM.WMS7.Service.Common.CommonMethod.DTOValueIsNull(udf, "RECEIPT_ID"))
                                {
                                    AutoFillModelData(udf);
                                    udfRepository.Insert(udf);
                                }
                            }
                            else
                            {
                                item.MapTo(udf);
                                AutoFillModelData(udf);
                                udfRepository.Update(udf);
                            }

                            //更新入库单流程信息
                            inboundCommonMethod.ReceiptOperationNew(item.RECEIPT_ID, string.Empty, "InboundInfoService_000333", string.Empty, "InboundInfoService_000015", unity, unitOfWork);

                            // The session id is read here and passed to the background task; the
                            // task resolves its own unit of work from its scope.
                            var userssid = UserContext.GetUserSessionID();
                            //客户单号更新日志
                            ScopedTask.Run(t => SCM.WMS7.Service.Common.Log.LogMethod.SyncQtyLogByPalletized(receiptmodel.RECEIPT_ID, t, t.Resolve<UnitOfWork<scmwmsContext>>(),
                        null, null, userssid));
                        }
                        // Runs on both paths, after the header exists, and stages the udf data in
                        // the shared context.
                        unity.CR<UdfMethod>(_udfmethod).SaveUdfData(receiptmodel, item, unity.CR<UnitOfWork<scmwmsContext>>(unitOfWork).DataContext);

                        //保存明细信息
                        if (item.ReceiptDetailList != null && item.ReceiptDetailList.Count > 0)
                        {
                            List<object> saveDetailResult = new List<object>();
                            foreach (var detaildto in item.ReceiptDetailList)
                            {
                                if (string.IsNullOrEmpty(detaildto.EXTERNAL_RECEIPT_ID) && !string.IsNullOrEmpty(item.EXTERNAL_RECEIPT_ID))
                                {
                                    detaildto.EXTERNAL_RECEIPT_ID = item.EXTERNAL_RECEIPT_ID;
                                }
                                detaildto.OWNER_ID = item.OWNER_ID;
                                detaildto.RECEIPT_ID = item.RECEIPT_ID;
                                saveDetailResult.Add(detaildto);
                            }
                            var detailResult = SaveReceiptDetail(operation, saveDetailResult, receiptmodel, unity, unitOfWork, importSettingModel, false, createByPalletized, isInsert, isSetDefaultVal, true, true);//不在此刷新预约和SKUCount;
                            //是否有返回数据

                            if (detailResult.Count > 0)
                            {
                                // The detail errors are joined into one message made of element 1
                                // of each entry. For example, two failures "A" and "B" give "A;B".
                                fileResult.Add(new List<object> { item, string.Join(";", detailResult.Select(p => (p as List<object>)[1].ToString())) });
                                continue;
                            }
                        }


                        //保存设备明细
                        if (item.EquipmentDetailList != null && item.EquipmentDetailList.Count > 0)
                        {
                            List<object> saveDetailResult = new List<object>();
                            foreach (var detaildto in item.EquipmentDetailList)
                            {
                                // Equipment lines start with status New and are tied to this
                                // receipt.
                                detaildto.EQIPMENT_STATUS = ReceiptStatus.New.ToString();
                                detaildto.RECEIPT_ID = item.RECEIPT_ID;
                                saveDetailResult.Add(detaildto);
                            }
                            var detailResult = SaveEquipmentDetail(operation, saveDetailResult, receiptmodel, unity, unitOfWork);
                            if (detailResult.Count > 0)
                            {
                                // Only the last element of the last error entry is reported for
                                // the row.
                                fileResult.Add(new List<object> { item, (detailResult.LastOrDefault() as List<object>).LastOrDefault() });
                                continue;
                            }
                        }
                        //保存串码明细
                        if (item.SerialDetailList != null && item.SerialDetailList.Count > 0)
                        {
                            // Serial lines are passed as they are; the receipt model is given to
                            // the saver alongside them.
                            var detailResult = SaveSerialDetail(operation, item.SerialDetailList, receiptmodel, unity, unitOfWork, importSettingModel);
                            if (detailResult.Count > 0)
                            {
                                fileResult.Add(new List<object> { item, (detailResult.LastOrDefault() as List<object>).LastOrDefault() });
                                continue;
                            }
                        }

                        //保存预约明细
                        if (item.ReceiptAppointmentDetailList != null && item.ReceiptAppointmentDetailList.Count > 0)
                        {
                            // Location-appointment refresh is turned off for each appointment line
                            // before the lines are saved.
                            item.ReceiptAppointmentDetailList.ForEach(pair => pair.RefreshLocAppoinmentStatus = false);
                            var detailResult = SaveAppointmentDetail(item.ReceiptAppointmentDetailList, unity, unitOfWork);
                            if (detailResult.Count > 0)
                            {
                                fileResult.Add(new List<object> { item, (detailResult.LastOrDefault() as List<object>).LastOrDefault() });
                                continue;
                            }
                        }

                        //数据验证成功，保存数据
                        if (fileResult.Count == 0)
                        {
                            // Each valid row is committed on its own, so an error in a later row
                            // does not undo rows that were already saved.
                            unitOfWork.Commit(true);

                            var baseDataServiceEx = unity.Resolve<BaseDataServiceEx>();

                            // The receipt is read back from v_receipt_list after the commit, so
                            // the appointment update and the messages work on the saved data.
                            var appointmentInfo = baseDataServiceEx.GetEditModel<v_receipt_list, ReceiptEditDTO>(x => x.RECEIPT_ID == item.RECEIPT_ID);
                            TrySetIsAppointment(appointmentInfo, user, unity, unitOfWork);

                            var userssid = UserContext.GetUserSessionID();

                            // A new receipt maps the saved header back onto the DTO, starts a
                            // background quantity log with the batch and lot attributes of the
                            // first detail line, and sends the appointment message marked as an
                            // insert.
                            if (isInsert)
                            {
                                //发送入库单消息
                                item = SCM.WMS7.Service.Common.CommonMethod.MapData<receipt, ReceiptEditDTO>(receiptmodel, item, null, "", false, false, true);

                                ScopedTask.Run(t => SCM.WMS7.Service.Common.Log.LogMethod.SyncQtyLogByPalletized(item.RECEIPT_ID, t, t.Resolve<UnitOfWork<scmwmsContext>>(),
                                item.ReceiptDetailList.Select(r => new SkuQtyQueryDTO { BATCH_NO = r.BATCH_NO, LOT_ATT01 = r.LOT_ATT01, LOT_ATT02 = r.LOT_ATT02, LOT_ATT03 = r.LOT_ATT03, LOT_ATT04 = r.LOT_ATT04, LOT_ATT05 = r.LOT_ATT05, LOT_ATT06 = r.LOT_ATT06, LOT_ATT07 = r.LOT_ATT07, LOT_ATT08 = r.LOT_ATT08, LOT_ATT09 = r.LOT_ATT09, LOT_ATT10 = r.LOT_ATT10, LOT_ATT11 = r.LOT_ATT11, LOT_ATT12 = r.LOT_ATT12, LOT_ATT13 = r.LOT_ATT13, LOT_ATT14 = r.LOT_ATT14, LOT_ATT15 = r.LOT_ATT15, LOT_ATT16 = r.LOT_ATT16, LOT_ATT17 = r.LOT_ATT17, LOT_ATT18 = r.LOT_ATT18, LOT_ATT19 = r.LOT_ATT19, LOT_ATT20 = r.LOT_ATT20, LOT_ATT21 = r.LOT_ATT21, LOT_ATT22 = r.LOT_ATT22, LOT_ATT23 = r.LOT_ATT23, LOT_ATT24 = r.LOT_ATT24, LOT_ATT25 = r.LOT_ATT25, LOT_ATT26 = r.LOT_ATT26, LOT_ATT27 = r.LOT_ATT27, LOT_ATT28 = r.LOT_ATT28, LOT_ATT29 = r.LOT_ATT29, LOT_ATT30 = r.LOT_ATT30, LOT_ATT31 = r.LOT_ATT31, LOT_ATT32 = r.LOT_ATT32, LOT_ATT33 = r.LOT_ATT33, LOT_ATT34 = r.LOT_ATT34, LOT_ATT35 = r.LOT_ATT35, LOT_ATT36 = r.LOT_ATT36, LOT_ATT37 = r.LOT_ATT37, LOT_ATT38 = r.LOT_ATT38, LOT_ATT39 = r.LOT_ATT39, LOT_ATT40 = r.LOT_ATT40 }).First(),
                                null, userssid));
                                SendReceiptAppointmentMessage(appointmentInfo, wh, user, userssid, true);

                            }
                            else
                            {
                                // On update the SKU count is recalculated here, since
                                // SaveReceiptDetail was told not to refresh it, and then the
                                // message is sent marked as an update.
                                UpdateReceiptSkuCount(receiptmodel.RECEIPT_ID, unity);
                                SendReceiptAppointmentMessage(appointmentInfo, wh, user, userssid, false);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception fails only this row. Because fileResult is now non-empty, the
                    // next iteration resets the unit of work before it carries on.
                    fileResult.Add(new List<object> { item, exception.Message });
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("SaveReceipt异常:" + exception.GetExMsg());
                }
            }

            // The last row's errors have not yet been moved, so they are added here. An empty list
            // means every row was saved; otherwise each entry is a {dto, message} pair.
            result.AddRange(fileResult);
            return result;
        }
    }
}
