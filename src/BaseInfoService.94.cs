/*
 * Implements custom warehouse base-information operations. They print receipt labels with new LPN
 * numbers, copy a SKU's label attachment on FTP into a download folder, set a shipping order's
 * SO_UDF11 flag based on the customer's other orders, delete receipts or shipping orders found by
 * waybill number, and read reference data through a per-tenant cache. SaveReceiptLabelPrint builds
 * its own container and commits through a UnitOfWorkWrap. The other methods resolve repositories
 * from the inherited `unity` container, and ShippingUpdateUdf commits through `_unitofWork`.
 * DeleteOrderByExtIds first checks every requested order and deletes only when no error was
 * collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 【自定义功能服务】

        /// <summary>
        /// 生成客户补贴标签打印数据并生成唯一码
        /// </summary>
        /// <param name="receiptLabelPrintDto"></param>
        /// <returns></returns>
        public List<ReturnPrintDTO> SaveReceiptLabelPrint(ReceiptLabelPrintDTO receiptLabelPrintDto)
        {
            // Every dependency here comes from a container made by UnityTool rather than the
            // inherited `unity`, so the repository, the LPN service and the wrapper that commits
            // at the end all come from the same container.
            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer();
            unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase crudRepositoryBase = unityContainer.Resolve<CrudRepositoryBase>();
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = unityContainer.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            ILpnService iLpnService = unityContainer.Resolve<ILpnService>();

            // One call reserves all numbers from the "LPN_ID" sequence; the cast truncates
            // LPN_PRINT_TIME, so 3.7 gives 3 numbers, and each number becomes one label and one
            // LPN.
            List<string> nums = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", (int)receiptLabelPrintDto.LPN_PRINT_TIME, unityContainer);

            // The SKU is matched on owner plus SKU id taken from the detail line, and the receipt
            // header comes from the v_receipt_list view to supply vendor and external receipt id.
            var detailModel = crudRepositoryBase.Get<receipt_detail>((p) => p.RECEIPT_ID == receiptLabelPrintDto.RECEIPT_ID && p.LINE_ID == receiptLabelPrintDto.LINE_ID);
            var skuModel = crudRepositoryBase.Get<sku>(p => p.OWNER_ID == detailModel.OWNER_ID && p.SKU_ID == detailModel.SKU_ID);
            var receiptModel = crudRepositoryBase.Get<v_receipt_list>(p => p.RECEIPT_ID == detailModel.RECEIPT_ID);

            List<ReturnPrintDTO> dtos = new List<ReturnPrintDTO>();
            // All labels share the same receipt, SKU, quantity and date values; only LPN_ID
            // differs between them.
            foreach (var lpnId in nums)
            {
                var Dto = new ReturnPrintDTO();
                Dto.VENDOR_ID = receiptModel?.VENDOR_ID;
                Dto.EXTERNAL_RECEIPT_ID = receiptModel?.EXTERNAL_RECEIPT_ID;
                Dto.SKU_ID = skuModel?.SKU_ID;
                Dto.LPN_QTY = receiptLabelPrintDto?.LPN_QTY;
                Dto.SKU_NAME = skuModel?.SKU_NAME;
                Dto.SKU_COLOR = skuModel?.SKU_COLOR;
                Dto.SKU_SPEC = skuModel?.SKU_SPEC;
                // A produce date keeps only its date part, formatted as yyyy-MM-dd; a null date
                // becomes an empty string, used both in the DTO and in the QR text.
                var pro_Date = receiptLabelPrintDto.PRODUCE_DATE == null ? string.Empty :
                    receiptLabelPrintDto.PRODUCE_DATE.Value.Date.ToString("yyyy-MM-dd");
                Dto.PRODUCE_DATE = pro_Date;
                Dto.LPN_ID = lpnId;
                // The QR payload joins labelled fields in a fixed order; a missing receipt or SKU
                // leaves that field empty because of the null-conditional access.
                Dto.QR_CODE = $"订单号{receiptModel?.EXTERNAL_RECEIPT_ID}物料编码{skuModel?.SKU_ID}数量{receiptLabelPrintDto?.LPN_QTY}生产日期{pro_Date}唯一码{lpnId}";
                dtos.Add(Dto);
                // LPN records are created inside the loop and committed together by the call after
                // it.
                iLpnService.Create(lpnId);
            }
            unitOfWorkWrap.Commit();
            return dtos;
        }
        #endregion

        /// <summary>
        /// 获取货品标签附件并返回下载地址
        /// </summary>
        /// <param name="receiptId">入库单单号</param>
        /// <param name="lineId">入库单行号</param>
        /// <param name="labelType">标签类型</param>
        /// <returns></returns>
        public string SkuLabelPrint(string receiptId, decimal lineId, string labelType)
        {
            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            // The receipt line must exist, because its owner and SKU build the attachment key
            // below.
            var detailModel = crudRepositoryBase.Get<receipt_detail>(p => p.RECEIPT_ID == receiptId && p.LINE_ID == lineId);
            if (detailModel == null)
                throw new BusinessException(C.R($"入库单[{receiptId}]行号[{lineId}]未查询到符合条件的数据,请检查！"));

            var userModel = UserContext.GetLoginUser();
            var conifg = unity.Resolve<WHConfigQueryDTO>();
            var condition = new List<ConditionItem>();
            condition.Add(new ConditionItem()
            {
                Field = "RELATED_TYPE",
                Value = "ITEM",
            });
            // The key joins tenant, ".DBA.", owner and SKU: tenant T1, owner O1 and SKU S1 give
            // "T1.DBA.O1.S1"; attachments must also have type ITEM and a display name equal to
            // labelType.
            condition.Add(new ConditionItem()
            {
                Field = "RELATED_KEY",
                Value = userModel.TTID + ".DBA." + detailModel.OWNER_ID + "." + detailModel.SKU_ID,
            });
            condition.Add(new ConditionItem()
            {
                Field = "DISPLAY_NAME",
                Method = QueryMethod.EqualForString,
                Value = labelType,
            });
            // Only the first returned attachment is used; an empty or null result raises a
            // business error naming the SKU.
            var models = BaseInfoServiceProxy.GetInstance().GetQueryAttachmentList(CommonMethod.BuildSearchParameters(100, condition.ToArray()));
            if (models == null || !models.Any())
                throw new BusinessException(C.R($"请检查货品[{detailModel.SKU_ID}]是否上传对应附件！"));

            // The copy keeps the original file name prefixed by warehouse and label type: WH_ID
            // WH01, labelType BOX and FILE_PATH a/b/label.pdf give "WH01.BOX.label.pdf".
            var filePath = $"{conifg.WH_ID}.{labelType}." + Path.GetFileName(models.First().FILE_PATH);
            FtpClient ftpClient = new FtpClient();
            // The stored FILE_PATH is treated as relative to the FTP root, hence the leading
            // slash.
            var bytes = ftpClient.DownLoadBytes("/" + models.First().FILE_PATH);

            if (bytes == null)
                throw new BusinessException(C.R($"标签不存在,请检查"));

            // The bytes are re-uploaded under TTID/LocalPrint with the new name; the returned URL
            // passes that name to DownLoadFile, prefixed by the request PathBase, which is empty
            // when there is no HttpContext.
            ftpClient.UpLoad(new MemoryStream(bytes), filePath, Path.Combine(userModel.TTID, "LocalPrint"));
            return $"{ServiceLocator.HttpContext?.Request?.PathBase}/UdfUI/DownLoadFile?fileName={filePath}";
        }

        /// <summary>
        /// 用于出库订单UDF11字段批量处理
        /// </summary>
        /// <param name="shippingOrderID">出库订单</param>
        public void ShippingUpdateUdf(string shippingOrderID)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();

            // Both rows are loaded by the shipping order id; the udf row carries SO_UDF8 and
            // SO_UDF11, and the trade partner supplies the CUSTOMER_ID used to find the same
            // customer's other orders.
            var modle = crud.GetByID<shipping_udf>(shippingOrderID);

            var partner = crud.GetByID<shipping_trade_partner>(shippingOrderID);

            var orderIdList = new List<string>();

            var udfList = new List<shipping_udf>();
            //如果当前单据的SO_UDF8为空  则将当前单据及该客户名下状态为10且SO_UDF8不为空的单据标记 UDF11='Y'
            if (string.IsNullOrWhiteSpace(modle.SO_UDF8))
            {
                modle.SO_UDF11 = "Y";    
                if(partner != null)
                {
                    // Only the customer's status-10 orders are considered, and of those only the
                    // ones with SO_UDF8 filled get flagged, so the current order (empty SO_UDF8)
                    // is flagged separately above.
                    orderIdList = crud.GetQueryableByQuery<v_shipping_list>(x => x.CUSTOMER_ID == partner.CUSTOMER_ID && x.ORDER_STATUS_SC == 10).Select(x => x.SHIPPING_ORDER_ID).ToList();
                    if(orderIdList.Count > 0)
                    {
                        udfList = crud.GetByQuery<shipping_udf>(x => orderIdList.Contains(x.SHIPPING_ORDER_ID) && !string.IsNullOrWhiteSpace(x.SO_UDF8));

                        foreach (var item in udfList)
                        {
                            item.SO_UDF11 = "Y";
                        }
                        crud.Update(udfList);
                    }
                }
                // The current order is saved with the flag even when it has no trade partner row.
                crud.Update(modle);
            }
            else
            {
                //如果当前单据SO_UDF8不为空  则查询该客户名下未拣货完成的单据  如果存在SO_UDF8为空的单据  则标记UDF11="Y"
                if (partner !=null)
                {
                    // Statuses 10 through 40 in steps of 5 count as not yet fully picked.
                    var statusList = new List<int> { 10, 15, 20, 25, 30, 35, 40 };  //未拣货完成都为未优化单据
                    orderIdList = crud.GetQueryableByQuery<v_shipping_list>(x => x.CUSTOMER_ID == partner.CUSTOMER_ID && statusList.Contains(x.ORDER_STATUS_SC)).Select(x => x.SHIPPING_ORDER_ID).ToList();
                    if (orderIdList.Count > 0)
                    {
                        // Only orders with an empty SO_UDF8 are fetched, so the current order,
                        // whose SO_UDF8 is filled, never matches itself.
                        udfList = crud.GetByQuery<shipping_udf>(x => orderIdList.Contains(x.SHIPPING_ORDER_ID) && string.IsNullOrWhiteSpace(x.SO_UDF8));

                        if(udfList.Count > 0)
                        {
                            modle.SO_UDF11 = "Y";
                        }

                        // The current order is saved only when the customer has open orders, and
                        // it is flagged only if one of them has an empty SO_UDF8; this branch
                        // never clears an existing flag.
                        crud.Update(modle);
                    }
                }
            }
            // All updates from either branch are written in this single commit.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 根据订单交易号删除订单
        /// </summary>
        /// <param name="orderExts">order_ext列表</param>
        /// <param name="IsPartialSuccess">是否允许部分删除成功</param>
        /// <returns>如果全部删除成功则返回null ,如果不是全部删除成功;为了保证所有WMS相关的入库和出库单明细不存在。只要有错误则不删除任何单据。根据错误信息重新调用请求来保证。则返回错误信息</returns>
        public List<SyncResult> DeleteOrderByExtIds(List<OrderExts> orderExts, bool IsPartialSuccess =false)
        {
            // resultList collects only failures; receipt and shipping ids are gathered across all
            // entries and deleted together at the end.
            var resultList = new List<SyncResult>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            var inbounInfoService = unity.Resolve<InboundInfoService>();
            var outboundInfoService = unity.Resolve<OutboundInfoService>();
            var receiptIds = new List<string>();
            var shippingorderIds = new List<string>();
            foreach (var order in orderExts)
            {
                var isReceipt = false;

                // Only WaybillNo is used in the lookups below. An order with just ExternalId or
                // ShippingOrderId passes this check but matches nothing.
                if (StringHelper.IsEmpty(order.WaybillNo) && StringHelper.IsEmpty(order.ExternalId) && StringHelper.IsEmpty(order.ShippingOrderId))
                {
                    resultList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = "操作单号不能为空" });
                    continue;
                }
                // If any receipt matches the waybill, the shipping lookup is skipped for this
                // entry; if none matches, isReceipt becomes true and shipping orders are searched
                // instead.
                var receiptList = StringHelper.IsEmpty(order.WaybillNo) ? new List<v_receipt_list>() : crud.GetByQuery<v_receipt_list>(s => s.WAYBILL_NO == order.WaybillNo);
                if (StringHelper.IsEmpty(receiptList))
                {
                    isReceipt = true;
                }
                else
                {
                    if (!StringHelper.IsEmpty(receiptList))
                    {
                        // Every matching receipt must still be New; one receipt in another status
                        // records an error and skips the whole entry.
                        if (receiptList.Where(s => s.RECEIPT_STATUS_SC == SCM.WMS7.DTO.Enum.ReceiptStatus.New).Count() != receiptList.Count)
                        {
                            resultList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = $"单号:{order.WaybillNo},对应WMS入库订单已经不全是开放状态." });
                            continue;
                        }
                    }
                    if (!StringHelper.IsEmpty(receiptList))
                    {
                        receiptIds.AddRange(receiptList.Select(s => s.RECEIPT_ID).ToList());
                    }
                }

                if (isReceipt)
                {
                    // Shipping orders follow the same all-New rule; an entry that matches neither
                    // receipts nor shipping orders adds no error and deletes nothing.
                    var shippingList = StringHelper.IsEmpty(order.WaybillNo) ? new List<shipping_order>() : crud.GetByQuery<shipping_order>(s => s.WAYBILL_NO == order.WaybillNo);
                    if (!StringHelper.IsEmpty(shippingList))
                    {
                        if (!StringHelper.IsEmpty(shippingList))
                        {
                            if (shippingList.Where(s => s.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.New).Count() != shippingList.Count)
                            {
                                resultList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = $"单号:{order.WaybillNo},对应WMS出库订单已经不全是开放状态." });
                                continue;
                            }
                        }
                        if (!StringHelper.IsEmpty(shippingList))
                        {
                            shippingorderIds.AddRange(shippingList.Select(s => s.SHIPPING_ORDER_ID).ToList());
                        }
                    }
                }
            }
            // One failed entry blocks every deletion, so callers resend after correcting the
            // reported entries; each id is passed as a one-element key array together with the
            // shared container.
            if (StringHelper.IsEmpty(resultList))
            {
                if (!StringHelper.IsEmpty(receiptIds))
                {
                    inbounInfoService.DeleteReceipt(receiptIds.Select(k => new object[] { k }).ToList(), unity,true);
                }
                if (!StringHelper.IsEmpty(shippingorderIds))
                {
                    outboundInfoService.DeleteShippingOrder(shippingorderIds.Select(k => new object[] { k }).ToList(), unity,true);
                }
            }
            else
            {
                return resultList;
            }
            // Null means every entry passed, including entries that matched nothing.
            return null;
        }

        /// <summary>
        /// 请求数据缓存
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="crudRepository"></param>
        /// <returns></returns>
        private List<T> GetCacheData<T>(CrudRepository<T> crudRepository) where T : class, new()
        {
            // Without a login the tenant part is empty, so anonymous callers share the key
            // "_WMS7_" plus the type name.
            string ttid = "";
            if (UserContext.IsLogin())
            {
                ttid = UserContext.GetLoginUser().TTID;
            }
            var cache = CacheManager.GetCache();
            List<T> tDataList;

            // The cache key is tenant, "_WMS7_" and entity type name: tenant T1 with type sku
            // gives "T1_WMS7_sku".
            tDataList = cache.Get<List<T>>(ttid + "_WMS7_" + typeof(T).Name);

            if (tDataList != null && tDataList != null)
                return tDataList;
            else
            {
                // One page of 999999 rows is used to read the whole table in a single query.
                var searchParameters = new SearchParameters
                {
                    PageInfo = new PageInfo { CurrentPage = 1, PageSize = 999999 },
                    QueryModel = new QueryModel(),
                };
                // Entities with a TTID property are limited to rows owned by "PUBLIC" or by the
                // current tenant.
                if (typeof(T).GetPropertyInfoFromCache("TTID") != null)
                {
                    searchParameters.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "TTID",
                        Method = QueryMethod.EqualForContains,
                        Value = new string[] { "PUBLIC", ttid },
                    });
                }

               
                // Lazy loading is turned off for the query and turned on again after the list is
                // cached.
                _unitofWork.DataContext.ChangeTracker.LazyLoadingEnabled = false;
                try
                {
                    tDataList = crudRepository.GetByPage(searchParameters).ToList();

                    cache.Set<List<T>>(ttid + "_WMS7_" + typeof(T).Name, tDataList);
                    _unitofWork.DataContext.ChangeTracker.LazyLoadingEnabled = true;
                    return tDataList;
                }
                catch (Exception)
                {
                    // On any exception the same query is repeated against the first warehouse
                    // config that names a database, and its result is cached under the same key;
                    // without such a config a business error is thrown.
                    var config = SCM.WMS7.Service.Common.CommonMethod.GetWhconfigs().FirstOrDefault(n=>!string.IsNullOrEmpty(n.WH_DATABASE));
                    if (config != null)
                    {
                        var unityContainer = UnityTool.GetUnityContainer(ref config);
                        var unit = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
                        var crud = unityContainer.Resolve<CrudRepository<T>>();
                        unit.DataContext.ChangeTracker.LazyLoadingEnabled = false;
                        tDataList = crud.GetByPage(searchParameters).ToList();

                        cache.Set<List<T>>(ttid + "_WMS7_" + typeof(T).Name, tDataList);
                        unit.DataContext.ChangeTracker.LazyLoadingEnabled = true;
                        return tDataList;
                    }
                    else
                    {
                        throw new BusinessException(C.R("BaseInfoService_000123!"));
                    }
                }
            }
        }
    }
}
