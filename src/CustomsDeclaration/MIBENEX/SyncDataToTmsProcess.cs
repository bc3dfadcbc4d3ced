/*
 * Pushes one shipping order to the TMS in three stages, each guarded by flags on the order's udf
 * record held in the shared related-data cache. The header stage sets SO_UDF6 to "Y". The detail
 * stage sends the marked lines grouped by SKU; it needs SO_UDF9 empty and sets it to "T". The
 * history stage sends shipped quantities and weights; it needs SO_UDF9 to be "T" and sets it to
 * "Y". Init must be called first so the cache knows the order id. Flags change only on the cached
 * entities, and only after the remote call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWork.Model;
using Quantum.FrameWorkCore.ConstValue;
using Quantum.FrameWorkCore.Core.CurrentInfo;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common.DataModel;
using SCM.Contract.Configration.XmlHelper;
using SCM.TMS7.DTO.Api;
using SCM.WMS7.Model.ExPort;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.SaveFile;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX
{
    /// <summary>
    /// 订单同步TMS
    /// </summary>
    public class SyncDataToTmsProcess
    {
        private readonly CrudRepositoryBase _repo;
        private readonly TMSWebApiServiceClient _client;
        private readonly CacheShippingOrderRelatedData _relatedData;
        /// <summary>
        /// Details fills this on first read and keeps it for the instance's lifetime; Init does not
        /// clear it, so one instance should serve one order.
        /// </summary>
        private List<shipping_order_detail> _details = null;
        private readonly string _whId;

        protected List<shipping_order_detail> Details => _details ?? (_details = GetDetails());
        
        protected v_shipping_list Order => _relatedData.GetVOrder();
        
        protected List<shipping_detail_udf> DetailUdfs => _relatedData.GetDetailUdfs();

        protected List<shipping_detail_lot> DetailLots => _relatedData.GetDetailLots();

        protected List<shipping_detail_history> DetailHistorys => _relatedData.GetShippingHistoryDetails();


        public SyncDataToTmsProcess(IWmsWorkContext unity,
            CrudRepositoryBase repo,
            TMSWebApiServiceClient client,
            CacheShippingOrderRelatedData relatedData)
        {
            _repo = repo;
            _client = client;
            _relatedData = relatedData;
            // _whId is null when the context has no warehouse, and that null is then sent as
            // source location, department and country code.
            _whId = unity.GetWh()?.WH_ID;
        }

        public void Init(string orderId)
        {
            _relatedData.Register(orderId);
        }

        private List<shipping_order_detail> GetDetails()
        {
            // Selects line ids whose SOD_UDF1 is "Y" and whose SOD_UDF3 is not "Y". The detail
            // sync later sets SOD_UDF3 to "Y", which keeps those lines out of the next query.
            var udfs = _repo.GetQueryableByQuery<shipping_detail_udf>(x =>
                x.SHIPPING_ORDER_ID == _relatedData.OrderId && x.SOD_UDF1 == "Y" &&
                x.SOD_UDF3 != "Y", false).Select(x => x.LINE_ID).ToList();
            
            if (!udfs.IsEmpty())
            {
                // The line ids are registered with the cache before details are read from it. With
                // no matching lines, an empty list is returned and nothing is registered, which
                // makes CheckDetails throw.
                _relatedData.RegisterLines(udfs.ToArray());
                return _relatedData.GetDetails();
            }

            return new List<shipping_order_detail>();
        }

        /// <summary>
        /// Changes SO_UDF9 only on the cached udf object; the stage checks read this same object,
        /// so a later check on this instance sees the new value.
        /// </summary>
        private void UpdateOrderSyncFlag(string flag)
        {
            var udf = _relatedData.GetUdf();
            udf.SO_UDF9 = flag;
        }

        /// <summary>
        /// Blocks a second header sync once SO_UDF6 is "Y".
        /// </summary>
        private void CheckOrderIsSync()
        {
            if (_relatedData.GetUdf().SO_UDF6 == "Y")
            {
                throw new BusinessException("出库单已经同步TMS".R());
            }
        }

        /// <summary>
        /// Detail sync runs only while SO_UDF9 is null or empty, so it cannot repeat after it has
        /// set "T".
        /// </summary>
        private void CheckOrderIsSyncDetail()
        {
            if (_relatedData.GetUdf().SO_UDF9.IsNotNullOrEmpty())
            {
                throw new BusinessException("出库单不满足同步明细的条件".R());
            }
        }

        /// <summary>
        /// History sync needs SO_UDF9 to be exactly "T", the value written by a successful detail
        /// sync. The "Y" written afterwards blocks a repeat.
        /// </summary>
        private void CheckOrderIsSyncHistory()
        {
            if (_relatedData.GetUdf().SO_UDF9 != "T")
            {
                throw new BusinessException("出库单不满足同步发货明细的条件".R());
            }
        }


        private void CheckDetails()
        {
            if (Details.IsEmpty())
            {
                throw new BusinessException("符合条件的出库明细为空".R());
            }
        }

        public void SyncShippingOrderToTms()
        {
            CheckOrderIsSync();

            // The header payload has no OrderLines. Each date is sent as the nullable value's
            // ToString, or as an empty string when it is unset.
            OrderAndUdfDTO entity = new OrderAndUdfDTO()
            {
                ORDER_ID = Order.SHIPPING_ORDER_ID,
                ORDER_RELEASE_TYPE_PSC = "10",
                RELEASE_FROM_TYPE_PSC = "10",


                CUSTOMER_ID = Order.CUSTOMER_ID, //客户ID
                SRC_LOCATION_ID = _whId, //发货方
                DEST_LOCATION_ID = Order.CUSTOMER_ID, //客户标识

                SALESMAN_DEPT = _whId,
                SALESMAN_NAME = Order.CREATED_BY, //创建人

                LATE_PICKUP_DATE = Order.REQUEST_SHIP_DATE.HasValue ? Order.REQUEST_SHIP_DATE.ToString() : "", //计划发货日期
                LATE_DELIVERY_DATE = Order.REQUEST_ARRIVAL_DATE.HasValue ? Order.REQUEST_ARRIVAL_DATE.ToString() : "", //计划到货日期
                CREATED_BY = Order.CREATED_BY,

                PLAN_SP_ID = Order.CARRIER_ID, //计划承运商
                PLAN_TM_ID = Order.TRANSPORT_MODE_ID, //运输方式

                DEST_LOCATION_NAME = Order.CUSTOMER_NAME, //客户名称

                SRC_COUNTRY_CODE_ID = _whId,
                DEST_ADDRESS = Order.CUSTOMER_ADDRESS, //目的地的地址
                DEST_COUNTY_ID = Order.CUSTOMER_COUNTY, //目的地的区县
                DEST_CITY = Order.CUSTOMER_CITY, //目的地的城市
                DEST_PROVINCE = Order.CUSTOMER_STATE, //州
                DEST_POST_CODE = Order.CUSTOMER_ZIP, //目的地的邮政编码
                DEST_CONTACT_NAME = Order.CUSTOMER_CONTACT, //收件人名称
                DEST_CONTACT_PHONE = Order.CUSTOMER_PHONE, //目的地的收件人电话
                DEST_EMAIL = Order.CUSTOMER_EMAIL,
                PLAN_TM_GID = Order.TRANSPORT_MODE_GID, //运输方式ID
            };

            // A null or empty reply is only logged: SO_UDF6 stays unchanged, no exception is
            // thrown, and the header can be sent again.
            if ((_client.SaveOrderInfo(entity)).IsNullOrEmpty())
            {
                LogEx.LogError("同步失败,未返回订单号");
            }
            else
            {
                _relatedData.GetUdf().SO_UDF6 = "Y";
            }
        }

        public void SyncShippingOrderDetailToTms()
        {
            CheckOrderIsSyncDetail();
            // Reading Details here runs the query in GetDetails, so an order with no pending
            // marked lines fails before any payload is built.
            CheckDetails();

            // Unlike the header payload, the release type here comes from the order's
            // ORDER_TYPE_SC.
            OrderAndUdfDTO entity = new OrderAndUdfDTO()
            {
                ORDER_ID = Order.SHIPPING_ORDER_ID,
                ORDER_RELEASE_TYPE_PSC = Order.ORDER_TYPE_SC,
                RELEASE_FROM_TYPE_PSC = "10",
                CUSTOMER_ID = Order.CUSTOMER_ID, //客户ID
                SRC_LOCATION_ID = _whId, //发货方
                DEST_LOCATION_ID = Order.CUSTOMER_ID, //客户标识

                SALESMAN_DEPT = _whId,
                SALESMAN_NAME = Order.CREATED_BY, //创建人
                LATE_PICKUP_DATE = Order.REQUEST_SHIP_DATE.HasValue ? Order.REQUEST_SHIP_DATE.ToString() : "", //计划发货日期
                CREATED_BY = Order.CREATED_BY,

                PLAN_SP_ID = Order.CARRIER_ID, //计划承运商
                PLAN_TM_ID = Order.TRANSPORT_MODE_ID, //运输方式
                LATE_DELIVERY_DATE = Order.REQUEST_ARRIVAL_DATE.HasValue ? Order.REQUEST_ARRIVAL_DATE.ToString() : "", //计划到货日期

                SRC_COUNTRY_CODE_ID = _whId,
                DEST_ADDRESS = Order.CUSTOMER_ADDRESS, //目的地的地址
                DEST_COUNTY_ID = Order.CUSTOMER_COUNTY, //目的地的区县
                DEST_CITY = Order.CUSTOMER_CITY, //目的地的城市
                DEST_PROVINCE = Order.CUSTOMER_STATE, //州
                DEST_POST_CODE = Order.CUSTOMER_ZIP, //目的地的邮政编码
                DEST_CONTACT_NAME = Order.CUSTOMER_CONTACT, //收件人名称
                DEST_CONTACT_PHONE = Order.CUSTOMER_PHONE, //目的地的收件人电话
                DEST_EMAIL = Order.CUSTOMER_EMAIL,
                PLAN_TM_GID = Order.TRANSPORT_MODE_GID, //运输方式ID
                OrderLines = Details.GroupBy(x => x.SKU_ID).Select(x =>
                    new OrderLineDTO()
                    {
                        PACKAGE_COUNT = x.Sum(y => y.ORDER_QTY)!.Value, //数量
                        PACKAGE_COUNT_UOM = x.FirstOrDefault()!.PACK_ID, //数量单位
                        PACKAGE_REMARK = x.FirstOrDefault()!.SKU_ID,
                        OrderLineItems = new List<OrderLineItemDTO>()
                        {
                            new OrderLineItemDTO()
                            {
                                // Each SKU group becomes one order line holding a single item.
                                // Quantities, volume and weights are summed over the group, while
                                // pack, name, dimensions, price and buyer PO come from the group's
                                // first line. For example, two lines of one SKU with ORDER_QTY 3
                                // and 5 give PACKAGE_COUNT and ORL_COUNT of 8.
                                ITEM_ID = x.Key, //货品ID
                                ITEM_NAME = x.FirstOrDefault()!.SKU_NAME, //货品名称
                                ORL_COUNT = x.Sum(y => y.ORDER_QTY)!.Value, //目标货品数
                                LENGTH = Convert.ToDecimal(x.FirstOrDefault()!.LENGTH), //长
                                WIDTH = Convert.ToDecimal(x.FirstOrDefault()!.WIDTH), //宽
                                HEIGHT = Convert.ToDecimal(x.FirstOrDefault()!.HEIGHT), //高
                                OLI_VOLUME = Convert.ToDecimal(x.Sum(y => y.VOLUME)), //体积
                                OLI_WEIGHT = Convert.ToDecimal(x.Sum(y => y.GROSS_WGT)), //毛重
                                OLI_NET_WEIGHT = Convert.ToDecimal(x.Sum(y => y.NET_WGT)), //净重
                                PRICE = Convert.ToDecimal(x.FirstOrDefault()!.UNIT_PRICE), //单价
                                OLI_UDF1 = x.FirstOrDefault()!.BUYER_PO, //采购单
                                OLI_UDF2 = GetLot(x.Select(y => y.LINE_ID).ToList()), //批号
                                WEIGHT = x.Sum(y => y.ORIGINAL_QTY)!.Value //原始数量
                            }
                        }
                    }).ToList()
            };

            // On a non-empty reply, every detail udf in the cache gets SOD_UDF3 "Y", not only the
            // lines that were sent. SO_UDF9 then becomes "T", which opens the history stage. An
            // empty reply is only logged and leaves all flags as they were.
            if ((_client.SaveOrderDetailInfo(entity)).IsNullOrEmpty())
            {
                LogEx.LogError("同步失败,未返回订单号");
            }
            else
            {
                foreach (var item in DetailUdfs)
                {
                    item.SOD_UDF3 = "Y";
                }

                UpdateOrderSyncFlag("T");
            }
        }

        /// <summary>
        /// Takes the LOT_ATTR02 of each lot record whose LINE_ID belongs to the group and drops
        /// duplicates, so lots A, B and A across the group's lines yield A and B. These distinct
        /// values go to Plain with a comma separator.
        /// </summary>
        private string GetLot(List<decimal> lineIds)
        {
            return DetailLots.Where(x => lineIds.Contains(x.LINE_ID)).Select(x => x.LOT_ATTR02).Distinct().Plain(",");
        }

        public void SyncShippingHistoryDetailToTms()
        {
            CheckOrderIsSyncHistory();

            // This stage uses a newly created open-API client instead of the injected _client.
            TMSOpenApiServiceClient openApiServiceClient = new TMSOpenApiServiceClient();

            // The shipment is keyed by the order's SO_UDF10 and holds one order entry, whose items
            // are the shipped history grouped by SKU.
            var shipment = new
            {
                //出口到货通知单号
                ShipmentNo = Order.SO_UDF10,
                OrderNoList = new[]
                {
                    //非领用物资出库单
                    new
                    {
                        //非领用物资出库单号
                        OrderNo = Order.SHIPPING_ORDER_ID,
                        ItemQtyDetailList = DetailHistorys.GroupBy(x => x.SKU_ID)
                            .Select(x =>
                            {
                                // Qty is the SKU's total SHIPPED_QTY. The single lot entry repeats
                                // the group totals, and Weight and NetWeight both carry the one
                                // value from GetWeight.
                                var sum = x.Sum(y => y.SHIPPED_QTY)!.Value;
                                var weight = GetWeight(x.ToList());
                                return new
                                {
                                    Qty = sum,
                                    Uom = x.FirstOrDefault()!.PACK_ID,
                                    Weight = weight,
                                    NetWeight = weight,
                                    ItemQtyLotList = new[]
                                    {
                                        new
                                        {
                                            ItemCode = x.Key,
                                            Qty = sum,
                                            Weight = weight,
                                            NetWeight = weight
                                        }
                                    }
                                };
                            }).ToArray()
                    }
                }
            };

            // Any failure from the call is rethrown as a BusinessException that keeps only the
            // message. SO_UDF9 then stays "T", so the history sync can be tried again.
            try
            {
                openApiServiceClient.UpdateShipmentActualLoading(shipment);
                
                UpdateOrderSyncFlag("Y");
            }
            catch (Exception e)
            {
                throw new BusinessException(e.Message);
            }
        }

        /// <summary>
        /// Adds up, over the history lines, CommonMethod.GetDecMultiply applied to LOT_ATTR03 and
        /// LOT_ATTR04 (both converted from strings to decimals) and to SHIPPED_QTY.
        /// </summary>
        private decimal GetWeight(List<shipping_detail_history> detailHistorys)
        {
            return detailHistorys.Sum(x =>
                CommonMethod.GetDecMultiply(CommonMethod.ConvertString2Decimal(x.LOT_ATTR03),
                    CommonMethod.ConvertString2Decimal(x.LOT_ATTR04),
                    x.SHIPPED_QTY));
        }
    }
}
