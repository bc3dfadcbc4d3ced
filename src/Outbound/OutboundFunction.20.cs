/*
 * Turns a shipped transfer order into a new receipt draft for the destination warehouse, and also
 * rewrites pallet and case ids on shipping detail history. OutTransferIn reads the order header,
 * its udf, trade partner and transport rows by the shipping order id, and the in-transit rows by
 * the in-transit id. It builds a ReceiptEditDTO with one detail per in-transit row, sums the
 * weights and volume onto the header, and chooses a receipt type. When IsIntransitSerial finds a
 * serial-managed SKU, GenerateReceiptSerialDetails adds serial lines from the order's serial
 * history. FullShippingHistoies works on its own, changing the given history rows in place
 * according to an owner setting.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// Returns null when no shipping order has the given id; otherwise a receipt draft that is
        /// built here but not saved. shippingorderid keys the header, udf, partner and transport
        /// reads. intransitid picks the in-transit rows and becomes the receipt PO_ID. towh is the
        /// receiving warehouse and wh the sending one. orderType is the fallback receipt type, and
        /// an empty value is replaced by "Transfer".
        /// </summary>
        public ReceiptEditDTO OutTransferIn(string intransitid, string shippingorderid,WHConfigQueryDTO towh, IWmsWorkContext unity, WHConfigQueryDTO wh, string orderType = "Transfer")
        {
            var shippingRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var udfRepository = unity.Resolve<CrudRepository<shipping_udf>>();
            var partnerRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var transportRepository = unity.Resolve<CrudRepository<shipping_transport>>();
            var vendorRepository = unity.Resolve<CrudRepository<vendor>>();
            var detailRepository = unity.Resolve<CrudRepository<shipping_intransit_detail>>();
            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            var historyRepository = unity.Resolve<CrudRepository<shipping_serial_detail_history>>();
            var user = UserContext.GetLoginUser();
            var userCache = CacheManager.GetCache();
            // The udf, trade partner and transport rows are all read by the shipping order id
            // itself, so each is looked up as a single row per order.
            shipping_order shippingOrder = shippingRepository.GetByID(shippingorderid);
            shipping_udf udf = udfRepository.GetByID(shippingorderid);
            shipping_trade_partner tradePartner = partnerRepository.GetByID(shippingorderid);
            shipping_transport shippingTransPort = transportRepository.GetByID(shippingorderid);
            // With no matching in-transit rows the receipt is still built, with no detail lines,
            // SKU_COUNT 0 and no row added to the totals.
            List < shipping_intransit_detail > inDetails = detailRepository.GetByQuery(q=>q.INTRANSIT_ID == intransitid).ToList();
            //转换成ReceiptEditDTO
            ReceiptEditDTO recepitModel = null;
            // Every step below needs the order header, so a missing order skips all of them and
            // the method returns the null set above.
            if (shippingOrder != null)
            {
                recepitModel = new ReceiptEditDTO();
                recepitModel.ACTUAL_ARRIVAL_DATE = DateTime.Now;
                recepitModel.EXPECTED_ARRIVAL_DATE = shippingOrder.ACTUAL_SHIP_DATE;
                recepitModel.EXTERNAL_RECEIPT_ID = shippingOrder.EXTERNAL_ORDER_ID;
                recepitModel.EXTERNAL_RECEIPT_ID2 = shippingOrder.SHIPPING_ORDER_ID;
                recepitModel.FROM_WH_GID = wh == null ? string.Empty : wh.WH_GID;
                // FROM_WH_ID keeps the text after the last dot of the source warehouse gid, so
                // "A.B.C" gives "C" and a gid without a dot is kept whole.
                recepitModel.FROM_WH_ID = wh == null ? string.Empty : wh.WH_GID.Split('.').LastOrDefault();
                recepitModel.OWNER_ID = shippingOrder.OWNER_ID;
                recepitModel.SKU_OWNER_ID = shippingOrder.SKU_OWNER_ID;
                recepitModel.RECEIPT_FROM_SC = ReceiptFromType.FromManual.ToString();
                recepitModel.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
                recepitModel.PT_STATUS_SC = PutawayStatus.New.ToString();

                //TELVOVIK 直接用搬退货类型
                if(user.TTID.ToUpper() == ("TELVOVIK"))
                {
                    var type = string.IsNullOrEmpty(orderType) ? "Transfer" : orderType;
                    recepitModel.RECEIPT_TYPE_SC = udf == null|| string.IsNullOrEmpty(udf.SO_UDF8)?type : udf.SO_UDF8;
                }
                else
                {
                    //处理成当前仓库存在的销售类型
                    using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(towh))
                    {
                        CrudRepositoryBase repository = scope.Resolve<CrudRepositoryBase>();
                        // The order's own type is kept only when it is an active ReceiptType code
                        // in the receiving warehouse and the owner has an active receipt setting
                        // for it. For example, a type that exists as a code but has no owner
                        // setting falls back to orderType or "Transfer".
                        if (repository.GetQueryableByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == "ReceiptType" && c.SYS_CODE == shippingOrder.ORDER_TYPE_SC && c.IS_ACTIVE == "Y").Any())
                        {
                            if (repository.GetQueryableByQuery<owner_rp_setting>(c => c.OWNER_ID == recepitModel.OWNER_ID && c.RECEIPT_TYPE_SC == shippingOrder.ORDER_TYPE_SC && c.IS_ACTIVE == "Y").Any())
                            {
                                recepitModel.RECEIPT_TYPE_SC = shippingOrder.ORDER_TYPE_SC;
                            }
                            else
                            {
                                recepitModel.RECEIPT_TYPE_SC = string.IsNullOrEmpty(orderType) ? "Transfer" : orderType;
                            }
                        }
                        else
                        {
                            recepitModel.RECEIPT_TYPE_SC = string.IsNullOrEmpty(orderType) ? "Transfer" : orderType;
                        }
                    }
                }

                recepitModel.SERVICE_TYPE = shippingOrder.SERVICE_TYPE;
                // Counts distinct SKU ids over the in-transit rows, so rows for SKUs A, A and B
                // give 2.
                recepitModel.SKU_COUNT = inDetails.Select(s => s.SKU_ID).Distinct().Count();
                recepitModel.SKU_OWNER_ID = shippingOrder.SKU_OWNER_ID;
                recepitModel.WH_ID = towh.WH_GID;
                recepitModel.PO_ID = intransitid;
                // The model is passed through CommonMethod.MapData with the trade partner and then
                // with the transport record. Each returned object, cast back to ReceiptEditDTO,
                // replaces the model, so the partner mapping runs first and the transport mapping
                // second.
                recepitModel.ConvertNULL();
                recepitModel = CommonMethod.MapData(tradePartner, recepitModel) as ReceiptEditDTO;
                recepitModel = CommonMethod.MapData(shippingTransPort, recepitModel) as ReceiptEditDTO;
                List<ReceiptDetailEditDTO> receiptDetailList = new List<ReceiptDetailEditDTO>();
                // Only distinct, non-null and non-empty vendor ids are kept, and their vendors are
                // read in one query so the loop below can match names in memory.
                List<string> vendorids = inDetails.Select(s => s.VENDOR_ID).Distinct().Where(w => w != null && w != "").ToList();
                List<vendor> vendors = vendorRepository.GetByQuery(q => vendorids.Contains(q.VENDOR_ID));
                foreach (var item in inDetails)
                {
                    // EXPECTED_QTY and ORIGINAL_QTY both start as the in-transit quantity, and
                    // PO_LINE_ID repeats the in-transit LINE_ID. EXTERNAL_RECEIPT_ID on each line
                    // carries the shipping order id, matching EXTERNAL_RECEIPT_ID2 on the header.
                    var receipDetailsModel = new ReceiptDetailEditDTO()
                    {
                        LINE_ID = item.LINE_ID,
                        CASE_ID = item.CASE_ID,
                        LPN_ID = item.LPN_ID,
                        EA_UOM_ID = item.EA_UOM_ID,
                        EXPECTED_QTY = (decimal)item.INTRANSIT_QTY,
                        OWNER_ID = item.OWNER_ID,
                        SKU_OWNER_ID = item.SKU_OWNER_ID,
                        PACK_ID = item.PACK_ID,
                        PACK_QTY = item.PACK_QTY,
                        RECEIPT_STATUS_SC = ReceiptStatus.New.ToString(),
                        DISTRIBUTE_STATUS_SC = CommonStatus.New,
                        RECEIVED_QTY = item.RECEIVED_QTY,
                        ORIGINAL_QTY = (decimal)item.INTRANSIT_QTY,
                        SKU_ID = item.SKU_ID,
                        SKU_NAME = item.SKU_NAME,
                        UOM_ID = item.UOM_ID,
                        WH_ID = towh.WH_GID,
                        PO_ID = recepitModel.PO_ID,
                        PO_LINE_ID = item.LINE_ID,
                        EXTERNAL_RECEIPT_ID = shippingOrder.SHIPPING_ORDER_ID,
                        EXTERNAL_LINE_ID = item.ORDER_LINE_ID,

                    };
                    // The SKU is read by its key of sku owner and sku id, once per in-transit row.
                    // Line totals are per-unit values times the expected quantity, so a unit
                    // volume of 0.5 with 4 expected gives a TOTAL_VOLUME of 2.
                    var sku = skuRepository.GetByID(item.SKU_OWNER_ID, item.SKU_ID);
                    receipDetailsModel.LENGTH = sku.LENGTH;
                    receipDetailsModel.WIDTH = sku.WIDTH;
                    receipDetailsModel.HEIGHT = sku.HEIGHT;
                    receipDetailsModel.TOTAL_VOLUME = sku.VOLUME * receipDetailsModel.EXPECTED_QTY;
                    receipDetailsModel.TOTAL_GROSS_WGT = sku.GROSS_WGT * receipDetailsModel.EXPECTED_QTY;
                    receipDetailsModel.TOTAL_NET_WGT = sku.NET_WGT * receipDetailsModel.EXPECTED_QTY;
                    // The expiry, external lot and all thirty lot attributes are copied one to
                    // one, so the received stock keeps the lot identity it was shipped with.
                    receipDetailsModel.EXPIRE_DATE = item.EXPIRE_DATE;
                    receipDetailsModel.EXTERNAL_LOT = item.EXTERNAL_LOT;
                    receipDetailsModel.LOT_ATTR01 = item.LOT_ATTR01;
                    receipDetailsModel.LOT_ATTR02 = item.LOT_ATTR02;
                    receipDetailsModel.LOT_ATTR03 = item.LOT_ATTR03;
                    receipDetailsModel.LOT_ATTR04 = item.LOT_ATTR04;
                    receipDetailsModel.LOT_ATTR05 = item.LOT_ATTR05;
                    receipDetailsModel.LOT_ATTR06 = item.LOT_ATTR06;
                    receipDetailsModel.LOT_ATTR07 = item.LOT_ATTR07;
                    receipDetailsModel.LOT_ATTR08 = item.LOT_ATTR08;
                    receipDetailsModel.LOT_ATTR09 = item.LOT_ATTR09;
                    receipDetailsModel.LOT_ATTR10 = item.LOT_ATTR10;
                    receipDetailsModel.LOT_ATTR11 = item.LOT_ATTR11;
                    receipDetailsModel.LOT_ATTR12 = item.LOT_ATTR12;
                    receipDetailsModel.LOT_ATTR13 = item.LOT_ATTR13;
                    receipDetailsModel.LOT_ATTR14 = item.LOT_ATTR14;
                    receipDetailsModel.LOT_ATTR15 = item.LOT_ATTR15;
                    receipDetailsModel.LOT_ATTR16 = item.LOT_ATTR16;
                    receipDetailsModel.LOT_ATTR17 = item.LOT_ATTR17;
                    receipDetailsModel.LOT_ATTR18 = item.LOT_ATTR18;
                    receipDetailsModel.LOT_ATTR19 = item.LOT_ATTR19;
                    receipDetailsModel.LOT_ATTR20 = item.LOT_ATTR20;
                    receipDetailsModel.LOT_ATTR21 = item.LOT_ATTR21;
                    receipDetailsModel.LOT_ATTR22 = item.LOT_ATTR22;
                    receipDetailsModel.LOT_ATTR23 = item.LOT_ATTR23;
                    receipDetailsModel.LOT_ATTR24 = item.LOT_ATTR24;
                    receipDetailsModel.LOT_ATTR25 = item.LOT_ATTR25;
                    receipDetailsModel.LOT_ATTR26 = item.LOT_ATTR26;
                    receipDetailsModel.LOT_ATTR27 = item.LOT_ATTR27;
                    receipDetailsModel.LOT_ATTR28 = item.LOT_ATTR28;
                    receipDetailsModel.LOT_ATTR29 = item.LOT_ATTR29;
                    receipDetailsModel.LOT_ATTR30 = item.LOT_ATTR30;

                    receipDetailsModel.FACTORY_CODE = item.FACTORY_CODE;
                    receipDetailsModel.STORAGE_LOCATION = item.STORAGE_LOCATION;
                    receipDetailsModel.PRODUCE_DATE = item.PRODUCE_DATE;
                    receipDetailsModel.SKU_PROPERTY = item.SKU_PROPERTY;
                    receipDetailsModel.VENDOR_ID = item.VENDOR_ID;
                    receipDetailsModel.FIRST_RECEIPT_DATE = item.FIRST_RECEIPT_DATE;
                    // When no vendor matches, which includes rows with an empty vendor id,
                    // VENDOR_NAME is left as it is.
                    var vendormodel = vendors.FirstOrDefault(f=>f.VENDOR_ID== item.VENDOR_ID);
                        if (vendormodel != null)
                    {
                        receipDetailsModel.VENDOR_NAME = vendormodel.VENDOR_NAME;
                    }
                    // Null fields of the line are converted before it is added and before its
                    // totals are read for the header sums below.
                    receipDetailsModel.ConvertNULL();
                    receiptDetailList.Add(receipDetailsModel);
                    // Each line adds its gross weight, net weight and volume to the header through
                    // CommonMethod.GetDecValue. For example, two lines with gross weights of 2 and
                    // 3 raise the header gross weight by 5.
                    recepitModel.TOTAL_GROSS_WGT = CommonMethod.GetDecValue(recepitModel.TOTAL_GROSS_WGT) + CommonMethod.GetDecValue(receipDetailsModel.TOTAL_GROSS_WGT);
                    recepitModel.TOTAL_NET_WGT = CommonMethod.GetDecValue(recepitModel.TOTAL_NET_WGT) + CommonMethod.GetDecValue(receipDetailsModel.TOTAL_NET_WGT);
                    recepitModel.TOTAL_VOLUME = CommonMethod.GetDecValue(recepitModel.TOTAL_VOLUME) + CommonMethod.GetDecValue(receipDetailsModel.TOTAL_VOLUME);
                }
                recepitModel.ReceiptDetailList = receiptDetailList;
                // The serial history is read for the whole shipping order, not only for this
                // in-transit id.
                List<shipping_serial_detail_history> shsdhs = historyRepository.GetByQuery(x => x.SHIPPING_ORDER_ID == shippingorderid);
                // When no SKU of the order is serial-managed, SerialDetailList is left as the
                // model set it.
                if(IsIntransitSerial(unity, shippingOrder))
                    recepitModel.SerialDetailList = GenerateReceiptSerialDetails(shsdhs);
            }
            return recepitModel;
        }

        /// <summary>
        /// Builds one serial line per history row, in the same order, so an empty history gives an
        /// empty list. Serial number, SKU, carton, LPN, case, lot, dates, factory and storage
        /// fields are copied as they are. SSHD_UDF1 to 10 map to RECEIPT_SERIAL_UDF1 to 10.
        /// </summary>
        private List<ReceiptSerialDetailEditDTO> GenerateReceiptSerialDetails(List<shipping_serial_detail_history> ssdhs)
        {
            var receiptSerialDetailList = new List<ReceiptSerialDetailEditDTO>();
                foreach (shipping_serial_detail_history ssdh in ssdhs)
                {
                    ReceiptSerialDetailEditDTO receiptSerialDetailListModel = new ReceiptSerialDetailEditDTO();
                    receiptSerialDetailListModel.SERIAL_NO = ssdh.SERIAL_NO;
                    receiptSerialDetailListModel.OWNER_ID = ssdh.OWNER_ID;
                    receiptSerialDetailListModel.SKU_ID = ssdh.SKU_ID;
                    receiptSerialDetailListModel.SKU_NAME = ssdh.SKU_NAME;
                    receiptSerialDetailListModel.SKU_PROPERTY = ssdh.SKU_PROPERTY;
                    receiptSerialDetailListModel.CARTON_NUMBER = ssdh.CARTON_NUMBER;
                    receiptSerialDetailListModel.LPN_ID = ssdh.LPN_ID;
                    receiptSerialDetailListModel.CASE_ID = ssdh.CASE_ID;
                    receiptSerialDetailListModel.EXTERNAL_LOT = ssdh.EXTERNAL_LOT;
                    receiptSerialDetailListModel.VENDOR_ID = ssdh.VENDOR_ID;
                    receiptSerialDetailListModel.PRODUCE_DATE = ssdh.PRODUCE_DATE;
                    receiptSerialDetailListModel.EXPIRE_DATE = ssdh.EXPIRE_DATE;
                    receiptSerialDetailListModel.LOT_ATTR01 = ssdh.LOT_ATTR01;
                    receiptSerialDetailListModel.LOT_ATTR02 = ssdh.LOT_ATTR02;
                    receiptSerialDetailListModel.LOT_ATTR03 = ssdh.LOT_ATTR03;
                    receiptSerialDetailListModel.LOT_ATTR04 = ssdh.LOT_ATTR04;
                    receiptSerialDetailListModel.LOT_ATTR05 = ssdh.LOT_ATTR05;
                    receiptSerialDetailListModel.LOT_ATTR06 = ssdh.LOT_ATTR06;
                    receiptSerialDetailListModel.LOT_ATTR07 = ssdh.LOT_ATTR07;
                    receiptSerialDetailListModel.LOT_ATTR08 = ssdh.LOT_ATTR08;
                    receiptSerialDetailListModel.LOT_ATTR09 = ssdh.LOT_ATTR09;
                    receiptSerialDetailListModel.LOT_ATTR10 = ssdh.LOT_ATTR10;
                    receiptSerialDetailListModel.LOT_ATTR11 = ssdh.LOT_ATTR11;
                    receiptSerialDetailListModel.LOT_ATTR12 = ssdh.LOT_ATTR12;
                    receiptSerialDetailListModel.LOT_ATTR13 = ssdh.LOT_ATTR13;
                    receiptSerialDetailListModel.LOT_ATTR14 = ssdh.LOT_ATTR14;
                    receiptSerialDetailListModel.LOT_ATTR15 = ssdh.LOT_ATTR15;
                    receiptSerialDetailListModel.LOT_ATTR16 = ssdh.LOT_ATTR16;
                    receiptSerialDetailListModel.LOT_ATTR17 = ssdh.LOT_ATTR17;
                    receiptSerialDetailListModel.LOT_ATTR18 = ssdh.LOT_ATTR18;
                    receiptSerialDetailListModel.LOT_ATTR19 = ssdh.LOT_ATTR19;
                    receiptSerialDetailListModel.LOT_ATTR20 = ssdh.LOT_ATTR20;
                    receiptSerialDetailListModel.LOT_ATTR21 = ssdh.LOT_ATTR21;
                    receiptSerialDetailListModel.LOT_ATTR22 = ssdh.LOT_ATTR22;
                    receiptSerialDetailListModel.LOT_ATTR23 = ssdh.LOT_ATTR23;
                    receiptSerialDetailListModel.LOT_ATTR24 = ssdh.LOT_ATTR24;
                    receiptSerialDetailListModel.LOT_ATTR25 = ssdh.LOT_ATTR25;
                    receiptSerialDetailListModel.LOT_ATTR26 = ssdh.LOT_ATTR26;
                    receiptSerialDetailListModel.LOT_ATTR27 = ssdh.LOT_ATTR27;
                    receiptSerialDetailListModel.LOT_ATTR28 = ssdh.LOT_ATTR28;
                    receiptSerialDetailListModel.LOT_ATTR29 = ssdh.LOT_ATTR29;
                    receiptSerialDetailListModel.LOT_ATTR30 = ssdh.LOT_ATTR30;
                    receiptSerialDetailListModel.FACTORY_CODE = ssdh.FACTORY_CODE;
                    receiptSerialDetailListModel.STORAGE_LOCATION = ssdh.STORAGE_LOCATION;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF1 = ssdh.SSHD_UDF1;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF2 = ssdh.SSHD_UDF2;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF3 = ssdh.SSHD_UDF3;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF4 = ssdh.SSHD_UDF4;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF5 = ssdh.SSHD_UDF5;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF6 = ssdh.SSHD_UDF6;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF7 = ssdh.SSHD_UDF7;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF8 = ssdh.SSHD_UDF8;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF9 = ssdh.SSHD_UDF9;
                    receiptSerialDetailListModel.RECEIPT_SERIAL_UDF10 = ssdh.SSHD_UDF10;

                    receiptSerialDetailList.Add(receiptSerialDetailListModel);
                }
            return receiptSerialDetailList;
        }

        /// <summary>
        /// Rewrites LPN_ID and CASE_ID on each history row in place, according to the owner's
        /// SYS-10012 setting, and returns nothing. An empty setting leaves every row untouched.
        /// </summary>
        private void FullShippingHistoies(
          shipping_order order,
          List<shipping_detail_history> histories, IWmsWorkContext unity)
        {
            // The setting is read once for the order's owner and then used for every history row.
            string settingValue = SCM.WMS7.Service.Common.Cache.CacheSysSetting.GetSettingValue(unity, "SYS-10012", order.OWNER_ID, false);
            foreach (shipping_detail_history history in histories)
            {
                if (!string.IsNullOrEmpty(settingValue))
                {
                    // Both ids are cleared first, so the switch below copies only the target ids
                    // the setting asks for and clears the rest.
                    history.LPN_ID = "";
                    history.CASE_ID = "";
                    // Inside this switch, continue moves on to the next history row. "0" and any
                    // unknown value leave both ids empty. "1" copies only TO_LPN_ID, and "2"
                    // copies only TO_CASE_ID. Only "3" uses break, which falls through to the two
                    // assignments after the switch.
                    switch (settingValue)
                    {
                        case "0":
                            continue;
                        case "1":
                            history.LPN_ID = history.TO_LPN_ID;
                            continue;
                        case "2":
                            history.CASE_ID = history.TO_CASE_ID;
                            continue;
                        case "3":
                            break;
                        default:
                            continue;
                    }
                    // Only reached for setting "3", which takes both the target LPN and the target
                    // case id.
                    history.LPN_ID = history.TO_LPN_ID;
                    history.CASE_ID = history.TO_CASE_ID;
                }
            }
        }

        /// <summary>
        /// Whether the transferred order carries serial-managed goods (a SKU of its lines that InvSerialService.IsSerialSku
        /// says is serial-managed), so that its shipped serials go into the in-transit receipt.
        /// </summary>
        private bool IsIntransitSerial(IWmsWorkContext unity, shipping_order shippingOrder)
        {
            // The serial service keeps the SKU set by SetSerialsProcessData, and IsSerialSku then
            // answers for that SKU. Each call pair below must therefore stay together and in that
            // order.
            var serialService = unity.Resolve<SCM.WMS7.Service.Common.Processor.Serial.InvSerialService>();
            // Each order line is keyed by its sku owner, or by its owner when the sku owner is
            // empty, together with its SKU id. Distinct keys make each SKU checked once, and Any
            // stops at the first serial-managed SKU. An order with no detail lines gives false.
            return unity.Resolve<CrudRepository<shipping_order_detail>>().GetByQuery(d => d.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID)
                .Select(d => (OwnerId: string.IsNullOrEmpty(d.SKU_OWNER_ID) ? d.OWNER_ID : d.SKU_OWNER_ID, d.SKU_ID)).Distinct()
                .Any(d =>
                {
                    serialService.SetSerialsProcessData(null, d.OwnerId, d.SKU_ID);
                    return serialService.IsSerialSku();
                });
        }
    }
}
