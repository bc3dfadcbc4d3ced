/*
 * Serial numbers scanned during goods receipt are checked against stored receipt, shipping and
 * inventory data, then recorded as receipt serial history rows. CheckSerialReceiptAfter throws
 * BusinessException on any failure and inserts rows only after all checks pass. checkedReceiptType
 * instead returns a localized message, with an empty string meaning pass, and is driven by a
 * per-rule, per-receipt-type configuration row. It reads configurable field names from receipt and
 * shipping entities through GetModelValue. Both methods resolve their repository and
 * InvSerialService from the IWmsWorkContext passed in, so they share that context's state.
 * BatchImportPackDetail spreads a pack detail import over worker threads and flattens the results
 * into data/error pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.MultiDataHandler;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Proxy.ThirdParty;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 方法CheckSerialReceiptAfter
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="serialEntities"></param>
        /// <param name="serial1"></param>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuProperty"></param>
        /// <param name="_unity"></param>
        public void CheckSerialReceiptAfter(string ownerId, List<SCM.WMS7.DTO.Query.SerialEntity> serialEntities, string serial1, string orderId, string skuId, string skuProperty, IWmsWorkContext _unity)
        {
            //从序列号实体中取出序列号列表
            List<string> serialList = serialEntities.Select(n => n.SERIAL_NO).ToList();
            CrudRepositoryBase rep = _unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();

            //判断序列号是否已被收货
            List<receipt_serial_detail_history> revertHisList = rep.GetByQuery<receipt_serial_detail_history>(n => serialList.Contains(n.SERIAL_NO) && n.RECEIPT_ID.Equals(orderId) && n.SKU_ID == skuId && n.RECEIPT_SERIAL_STATUS.Equals(ReceiptSerialStatus.RECEIVED));
            // Any submitted serial that already has a RECEIVED history row for this order and SKU
            // rejects the whole batch, and the message lists every such serial.
            if (revertHisList.Any())
            {
                var dataListVal = revertHisList.Select(n => n.SERIAL_NO);
                throw new BusinessException(string.Format(C.R("BaseInfoService_000037"), string.Join(", ", dataListVal)));
            }

            // This sits after the duplicate query, so an empty input still runs it (with no
            // matches) and then returns without opening a transaction or inserting anything.
            if (serialList.Count == 0)
            {
                return;
            }

            //获取收货单明细
            List<receipt_detail> receiptDetails = rep.GetByQuery<receipt_detail>(n => n.RECEIPT_ID.Equals(orderId) && n.SKU_ID.Equals(skuId));

            //获取该收货单(未交易)skuId最大计量单位收货单量
            decimal? StandardCounts = receiptDetails.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY);

            //获取该收货单(未交易)skuId序列号总量
            decimal? serialsCount = rep.GetByQuery<receipt_serial_detail_history>(n => n.RECEIPT_ID.Equals(orderId)
                && n.SKU_ID.Equals(skuId) && n.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.New).Sum(n => (n.PACK_QTY == 0 ? 1 : n.PACK_QTY));

            //现有序列号总量
            decimal? currentCount = serialEntities.Sum(n => (n.PACK_QTY == 0 ? 1 : n.PACK_QTY));

            // Open quantity is expected minus received minus rejected, summed over the order's
            // detail lines for the SKU. Pending and submitted counts add PACK_QTY, and a PACK_QTY
            // of 0 counts as 1. Example: expected 10, received 4, rejected 1 gives 5; 3 pending
            // plus 3 submitted gives 6, which is more than 5, so this throws. The null checks
            // ensure .Value below is read only on values that are not null.
            if ((StandardCounts < serialsCount + currentCount) && (StandardCounts != null && serialsCount != null && currentCount != null))
            {
                throw new BusinessException(string.Format(C.R("BaseInfoService_000038"), orderId, skuId, StandardCounts.Value.ToString("F0"), serialsCount.Value.ToString("F3"), currentCount.Value.ToString("F3")));
            }

            //批量设置序列号基础信息
            InvSerialService service = _unity.Resolve<InvSerialService>();
            // First() needs at least one receipt_detail row for the order and SKU, and throws if
            // there is none. The owner passed on is that row's SKU_OWNER_ID, not the ownerId
            // parameter. The uniqueness check on the next line works on the data loaded here, so
            // the two calls must stay in this order.
            service.SetSerialsProcessData(serialList, receiptDetails.First().SKU_OWNER_ID, skuId, null);
            service.CheckInvSerialUnique(InvSerialStatus.New);

            string GS1Sign = string.Empty;
            var skuRuleModel = rep.GetByID<sku_rule>(ownerId, skuId);
            // RSDH_UDF3 is set below only when the SKU rule for this owner and SKU names exactly
            // "GS1" as its serial rule; otherwise it stays empty.
            if (skuRuleModel != null && !string.IsNullOrWhiteSpace(skuRuleModel.SERIAL_RULE_ID))
            {
                GS1Sign = skuRuleModel.SERIAL_RULE_ID;
            }

            List<receipt_serial_detail_history> resIst = new List<receipt_serial_detail_history>();
            // The batch insert and the unit-of-work commit both run before the transaction commit.
            // Any exception in this block rolls back and is rethrown carrying only the original
            // message.
            var transaction = unitOfWork.DataContext.Database.BeginTransaction();

            try
            {
                //插入收货序列号履历
                foreach (string serial in serialList)
                {
                    // If a serial number appears more than once in the input, each occurrence
                    // takes its carton, expiry, lot, pack quantity and QR code from the first
                    // matching entity.
                    SerialEntity serialEntity = serialEntities.First(n => n.SERIAL_NO == serial);
                    receipt_serial_detail_history receiptSerialDetailHistoryDTO = new receipt_serial_detail_history()
                    {
                        WH_ID = CommonMethod.GetWhGid(_unity),
                        SERIAL_NO = serial,
                        SKU_ID = skuId,
                        IS_EDI_SYNC_FLG = "N",
                        RECEIPT_SERIAL_STATUS = CommonStatus.New,
                        SERIAL_GUID = CommonMethod.GenerateGUID(),
                        SKU_PROPERTY = skuProperty,
                        RECEIPT_ID = orderId,
                        OWNER_ID = ownerId,
                        CARTON_NUMBER = serialEntity.CARTON_NO,
                        EXPIRE_DATE = serialEntity.EXPIRE_DATE,
                        EXTERNAL_LOT = serialEntity.EXTERNAL_LOT,
                        PACK_QTY = serialEntity.PACK_QTY,
                        RSDH_UDF3 = GS1Sign == "GS1" ? GS1Sign : string.Empty,
                        SERIAL_QR_CODE = serialEntity.SERIAL_QR_CODE,
                    };
                    AutoFillModelData<receipt_serial_detail_history>(receiptSerialDetailHistoryDTO);
                    resIst.Add(receiptSerialDetailHistoryDTO);
                }
                rep.BatchInsert(resIst.ToArray());
                unitOfWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new BusinessException(string.Format(C.R("BaseInfoService_000036"), ex.Message));
            }
        }

        /// <summary>
        /// 方法checkedReceiptType
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="serialList"></param>
        /// <param name="serialrule"></param>
        /// <param name="receipttype"></param>
        /// <param name="skuProperty"></param>
        /// <param name="orderId"></param>
        /// <param name="_unity"></param>
        /// <param name="checktype"></param>
        /// <returns></returns>
        public string checkedReceiptType(string ownerId, string skuId, List<string> serialList, SerialRuleEditDTO serialrule, string receipttype, string skuProperty, string orderId, IWmsWorkContext _unity, string checktype = "RF")
        {
            var rep = _unity.Resolve<CrudRepositoryBase>();
            // The rule applies only when the comma-separated SERIAL_BUSINESS list contains the
            // code "10"; otherwise no check runs and the result is a pass.
            if (!serialrule.SERIAL_BUSINESS.Split(',').Contains("10"))
            {
                return "";
            }
            // With no configuration row for this rule and receipt type, nothing is checked. When
            // several rows match, only the first is used.
            var _datalist = rep.GetByQuery<serial_rule_receipt_type>(n => n.RULE_ID.Equals(serialrule.SERIAL_RULE_ID) && n.RECEIPT_TYPE_SC.Equals(receipttype));
            if (_datalist.Count == 0)
            {
                return "";
            }
            var model = new SerialRuleReceiptTypeEditDTO();
            WmsAutoMapper.Mapper.Map(_datalist.First(), model);

            // An empty SKU_PROPERTY allows any property. Otherwise skuProperty must exactly equal
            // one comma-separated entry. Example: "A,B" with "C" fails, and with "B" passes.
            if (!string.IsNullOrEmpty(model.SKU_PROPERTY) && !model.SKU_PROPERTY.Split(',').Contains(skuProperty))
            {
                return string.Format(C.R("BaseInfoService_000040"), skuProperty, model.SKU_PROPERTY);
            }

            bool isexecute = false;
            // The default "RF" call uses the scan-check flag; any other checktype uses the
            // receiving-check flag.
            if (checktype == "RF")
            {
                isexecute = model.IS_SCAN_CHECK == "Y";
            }
            else
            {
                isexecute = model.IS_RECEIVING_CHECK == "Y";
            }


            //获取 receipt 的基础信息
            receipt rModel = rep.GetByID<receipt>(orderId);

            if (isexecute)
            {
                //当收货需要进行序列号检查时 是否已被收货，
                var receivedserialData = rep.GetByQuery<receipt_serial_detail>(
                    n => serialList.Contains(n.SERIAL_NO) && n.RECEIPT_ID.Equals(orderId));
                // Except reports submitted serials that have no receipt_serial_detail row on this
                // order, so each serial must already be recorded there to pass.
                var receivedNoSerialdata = serialList.Except(receivedserialData.Select(n => n.SERIAL_NO)).ToList();
                if (receivedNoSerialdata.Count > 0)
                {
                    return string.Format(C.R("BaseInfoService_000041"), string.Join(", ", receivedNoSerialdata));
                }

                if (model.IS_SHIPPING_RECORD_CHECK == "Y")
                {
                    // With shipping-record checking on, each serial also needs shipping history
                    // whose RECEIPT_ID equals this order.
                    var shippedSerialData = rep.GetQueryableByQuery<shipping_serial_detail_history>(n => serialList.Contains(n.SERIAL_NO) && n.RECEIPT_ID.Equals(orderId), false).ToList();
                    var shippedNoSerialdata = serialList.Except(shippedSerialData.Select(n => n.SERIAL_NO)).ToList();
                    if (shippedNoSerialdata.Any())
                    {
                        return string.Format(C.R("BaseInfoService_000042"), string.Join(", ", shippedNoSerialdata));
                    }
                }

                // 是否转单价值
                if ( model.IS_TRANSFER_CHECK == "Y" && !string.IsNullOrEmpty(model.TRANSFER_RECEIPT_FIELD) && !string.IsNullOrEmpty(model.TRANSFER_SHIPPING_FIELD))
                {

                    // A transfer check needs the source warehouse id on the receipt, because the
                    // remote lookups below go to that warehouse.
                    string fromwhid = rModel.FROM_WH_ID;
                    if (string.IsNullOrEmpty(fromwhid))
                    {
                        return string.Format(C.R("BaseInfoService_000043"), orderId);
                    }

                    // 获取转单 收货单的特定栏位
                    string _receiptvalue = GetModelValue(model.TRANSFER_RECEIPT_FIELD, rModel);

                    if (string.IsNullOrEmpty(_receiptvalue))
                    {
                        return string.Format(C.R("BaseInfoService_000044"), model.TRANSFER_RECEIPT_FIELD);
                    }

                    // 实例化出库代理
                    WMSWebApiServiceClient client = new WMSWebApiServiceClient(UserContext.SetLoginUser(UserContext.GetLoginUser(), false), fromwhid);

                    var query = new SearchParameters();
                    query.PageInfo.PageSize = 99;

                    query.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field = model.TRANSFER_SHIPPING_FIELD,
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQUAL,
                        Value = _receiptvalue
                    });

                    // Only whether any order matches is tested: a shipping order whose
                    // TRANSFER_SHIPPING_FIELD equals the receipt's TRANSFER_RECEIPT_FIELD value.
                    if (client.GetShippingOrder(query).Count == 0)
                    {
                        return string.Format(C.R("BaseInfoService_000045"), model.TRANSFER_SHIPPING_FIELD, _receiptvalue);
                    }

                    // Serials are looked up in the source warehouse's shipping history by serial
                    // number alone, not limited to the matched shipping order.
                    List<ShippingSerialDetailHistoryQueryDTO> nList = client.GetShippingSerialDetailHistory(serialList);
                    var errorSerialNoList = serialList.Except(nList.Select(n => n.SERIAL_NO)).ToList();
                    if (errorSerialNoList.Count > 0)
                    {
                        return string.Format(C.R("BaseInfoService_000046"), string.Join(", ", errorSerialNoList), fromwhid);
                    }
                }

                //借货对应关系
                if ( model.IS_BORROW_CHECK == "Y" && !string.IsNullOrEmpty(model.BORROW_RECEIPT_FIELD) && !string.IsNullOrEmpty(model.BORROW_SHIPPING_FIELD))
                {

                    // 获取借货 收货单的特定栏位
                    string _receiptvalue = GetModelValue(model.BORROW_RECEIPT_FIELD, rModel);

                    if (string.IsNullOrEmpty(_receiptvalue))
                    {
                        return string.Format(C.R("BaseInfoService_000047"), model.BORROW_RECEIPT_FIELD);
                    }

                    // 获取出库单的特定栏位
                    var conditions = new List<object[]>
                    {
                        new object[] { model.BORROW_SHIPPING_FIELD, _receiptvalue }
                    };

                    // Local shipping orders are filtered by BORROW_SHIPPING_FIELD equal to the
                    // receipt's borrow field value.
                    var parameter = CommonMethod.ScreenListWhere<shipping_order>(null, conditions, true, false, true);
                    var _shippinglist = rep.GetByQuery<shipping_order>(parameter);
                    if (_shippinglist.Count == 0)
                    {
                        return string.Format(C.R("BaseInfoService_000048"), model.BORROW_SHIPPING_FIELD, _receiptvalue);
                    }

                    string _shippingvalue = GetModelValue(model.BORROW_SHIPPING_FIELD, _shippinglist.First());

                    // The same field is read back from the first matching order and compared as a
                    // string with the receipt value.
                    if (_receiptvalue != _shippingvalue)
                    {
                        return string.Format(C.R("BaseInfoService_000049"), _shippingvalue, _receiptvalue);
                    }

                    // Unlike the shipping-record check above, this one searches all local shipping
                    // history for the serials, not only rows for this order.
                    var shippedSerialData = rep.GetQueryableByQuery<shipping_serial_detail_history>(n => serialList.Contains(n.SERIAL_NO), false).ToList();
                    var shippedNoSerialdata = serialList.Except(shippedSerialData.Select(n => n.SERIAL_NO)).ToList();
                    if (shippedNoSerialdata.Any())
                    {
                        return string.Format(C.R("BaseInfoService_000050"), string.Join(", ", shippedNoSerialdata));
                    }
                }

            }

            // This runs whether or not the configured checks were enabled. A serial that inventory
            // data still holds in New status fails with the order, SKU and those serials.
            if (serialList != null && serialList.Count > 0)
            {
                InvSerialService service = _unity.Resolve<InvSerialService>();
                service.SetSerialsProcessData(serialList, ownerId, skuId, serialrule.SERIAL_BUSINESS);
                List<inv_serial> invSerialsNew = service.InvSerials.Where(n => n.SERIAL_STATUS == InvSerialStatus.New).ToList();
                if (invSerialsNew.Count > 0)
                {
                    return string.Format(C.R("Processor_Serial_000002"), orderId, skuId, string.Join(",", invSerialsNew.Select(n => n.SERIAL_NO)));
                }
            }

            // An empty string means every applicable check passed; callers tell failure apart by a
            // non-empty message.
            return "";
        }
        /// <summary>
        /// Returns the named public property's value as a string, or null when the value is empty.
        /// It also returns null when obj is null or the property does not exist, because the
        /// resulting exception is caught. Callers can therefore test with IsNullOrEmpty alone.
        /// </summary>
        private string GetModelValue(string FieldName, object obj)
        {
            try
            {
                string value = Convert.ToString(obj.GetType().GetProperty(FieldName).GetValue(obj, null));
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }
                else
                {
                    return value;
                }
            }
            catch
            {
                return null;
            }
        }

        #region 处理PACK明细上传
        private List<object> BatchImportPackDetail(List<PackDetailFlattenEditDTO> details)
        {
            // More than 50000 rows is rejected before any work starts. Above 2000 rows, five
            // threads are used, otherwise one; for example 1500 rows run on one thread and 2500
            // rows on five.
            if (details.Count > 50000)
            {
                throw new BusinessException(C.R(string.Format("导入数据不能超过{0}条", 50000)));
            }
            var threadCount = 1;
            if (details.Count > 2000)
            {
                threadCount = 5;
            }
            var unity = UnityTool.GetUnityContainer();
            var handler = new MultiThreadBatchDataHandler<PackDetailFlattenEditDTO>(unity);
            ((IMultiDataBatchHandler<PackDetailFlattenEditDTO>)handler).SetThreadCount(threadCount);
            var results = ((IMultiDataBatchHandler<PackDetailFlattenEditDTO>)handler).Handler(details, batch =>
            {
                // Each batch handed over by the handler is imported with the container created
                // above.
                var result = ImportPackDetail(batch.ToList(), true, unity);
                return result;
            });
            // Each result becomes a two-item list: its DATA, then an empty string when IS_OK is
            // "Y" or its ERROR_MSG otherwise.
            return results.Select(n => (object)new List<object>() { n.DATA, n.IS_OK == "Y" ? String.Empty : n.ERROR_MSG }).ToList();
        }
        #endregion

    }
}
