/*
 * Two read-only queries on BaseInfoService, each using a CrudRepositoryBase resolved from unity.
 * The first takes a page of inventory serial records and adds header data to each one, from its
 * shipping order or its receipt depending on the serial's source. Type codes are turned into
 * display names through SysCodeSetting. The second summarises one shipping order per SKU. It sums
 * quantities from the order details and works out a sown quantity either from the pick rows'
 * PICK_UDF2 text or, for serial-tracked SKUs, from shipping serial history rows with status 10.
 */
using Quantum.Framework;
using Quantum.Framework.Cache;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CustomizeQuery;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.MySQLProvider;
using Quantum.FrameWorkCore.ExceptionCatch;
using Quantum.Applications.utilities;
using Quantum.Applications.Session.Interface;
using Quantum.DataAccess.QueryHelper;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Check;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using MySqlConnector;
using SCM.Contract.WMS7;

namespace SCM.WMS7.Service
{

    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// The result is ordered by grouping, not by page order: first by SERIAL_FROM in order of
        /// first appearance, then by order or receipt id. For example, a page of [S1 shipping A, R1
        /// receipt X, S2 shipping A] returns S1, S2, R1.
        /// </summary>
        public List<InvSerialWithOrderInfoQueryDTO> GetInvSerialWithOrderInfoQuery(SearchParameters searchParameter)
        {
            var resultdata = new List<InvSerialWithOrderInfoQueryDTO>();
            var repository = unity.Resolve<CrudRepositoryBase>();
            var invListData = repository.GetByPage<inv_serial>(searchParameter, "").ToList();
            var invListDTO = WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialQueryDTO>>(invListData, new List<InvSerialQueryDTO>());
            // An empty page returns before any order, receipt or code-setting lookup is made.
            if (invListDTO.Count == 0)
            {
                return resultdata;
            }
            // Every source other than Shipping is treated as receipt-backed and is matched by
            // RECEIPT_ID.
            var orderIds = invListDTO.Where(n => n.SERIAL_FROM == InvSerialFrom.Shipping).Select(n => n.SHIPPING_ORDER_ID).Distinct();
            var receiptIds = invListDTO.Where(n => n.SERIAL_FROM != InvSerialFrom.Shipping).Select(n => n.RECEIPT_ID).Distinct();
            var receiptSettings = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, this.unity);
            var shippingOrdeTypeSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, this.unity);
            // Each header set is loaded in one query and then matched in memory per group, which
            // avoids one query per serial.
            var receiptList = repository.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID));
            var shippingOrderList = repository.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            foreach (var serialGroupItem in invListDTO.GroupBy(n => n.SERIAL_FROM))
            {

                //出库序列号
                if (InvSerialFrom.Shipping == serialGroupItem.Key)
                {
                    foreach (var invSerialOrderItem in serialGroupItem.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        var orderInfo = shippingOrderList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == invSerialOrderItem.Key);
                        var orderItems = new List<InvSerialWithOrderInfoQueryDTO>();
                        foreach (var serialItem in invSerialOrderItem)
                        {
                            var newItem = new InvSerialWithOrderInfoQueryDTO();
                            newItem.Extend(serialItem);
                            resultdata.Add(newItem);
                            // The same object goes into both lists, so the header fields set on
                            // orderItems below show up in the returned resultdata.
                            orderItems.Add(newItem);

                        }
                        //复制作业单数据
                        if (orderInfo != null)
                        {
                            var typeName = shippingOrdeTypeSetting.GetDetailName(orderInfo.ORDER_TYPE_SC);
                            orderItems.ForEach(n =>
                            {
                                n.EXTERNAL_ORDER_ID = orderInfo.EXTERNAL_ORDER_ID;
                                n.ORDER_TYPE_SC = orderInfo.ORDER_TYPE_SC;
                                n.ORDER_TYPE_Name = typeName;
                            });
                        }

                    }
                }
                else
                {
                    foreach (var invSerialReceiptItem in serialGroupItem.GroupBy(n => n.RECEIPT_ID))
                    {
                        var receiptInfo = receiptList.FirstOrDefault(n => n.RECEIPT_ID == invSerialReceiptItem.Key);
                        var receiptItems = new List<InvSerialWithOrderInfoQueryDTO>();
                        foreach (var serialItem in invSerialReceiptItem)
                        {
                            var newItem = new InvSerialWithOrderInfoQueryDTO();
                            newItem.Extend(serialItem);
                            resultdata.Add(newItem);
                            receiptItems.Add(newItem);

                        }
                        //复制入库单数据
                        if (receiptInfo != null)
                        {
                            var typeName = receiptSettings.GetDetailName(receiptInfo.RECEIPT_TYPE_SC);
                            receiptItems.ForEach(n =>
                            {
                                n.RECEIPT_TYPE_SC = receiptInfo.RECEIPT_TYPE_SC;
                                n.RECEIPT_TYPE_Name = typeName;
                            });
                        }
                    }
                }
            }
            return resultdata;
        }

        public List<SonyPickQuery> SonyGetPickDataGroupBySku(string shippingOrderId)
        {
            var Resposity = unity.Resolve<CrudRepositoryBase>();
            var shipping_order_obj = Resposity.GetByID<shipping_order>(shippingOrderId);
            // The order's SKU_OWNER_ID limits both the SKU rules and the BOM rows loaded below.
            var OwnerID= shipping_order_obj.SKU_OWNER_ID;

            var shipping_order_detail_list = Resposity.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            // The result gets one item for each distinct SKU found in the order details.
            var skuIds = shipping_order_detail_list.Select(n => n.SKU_ID).Distinct();
            var skuRule = Resposity.GetByQuery<sku_rule>(n => n.OWNER_ID == OwnerID && skuIds.Contains(n.SKU_ID));
            var pickList = Resposity.GetByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId);

            var bomNames = pickList.Select(n => n.LOT_ATTR01).Distinct().ToList();
            // Each pick row's LOT_ATTR01 is matched against bom_detail SKU_ID, and only rows
            // marked as the main component are kept.
            var bomList = Resposity.GetByQuery<bom_detail>(n => n.OWNER_ID == OwnerID && bomNames.Contains(n.SKU_ID)&& n.IS_MAIN_CONPONENT== "Y");

            //已分拣出货序列号
            var sowingSerialDetailList = Resposity.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SHIPPING_SERIAL_STATUS == 10);

            var resultdata= new List<SonyPickQuery>();
            foreach (var skuid in skuIds)
            {
                var detailForSku = shipping_order_detail_list.Where(n => n.SKU_ID == skuid).ToList();
                // Null detail quantities count as zero in these sums.
                var item= new SonyPickQuery()
                {
                    SHIPPING_ORDER_ID = shipping_order_obj.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = shipping_order_obj.EXTERNAL_ORDER_ID,
                    ALLOCATED_QTY = detailForSku.Sum(n=>n.ALLOCATED_QTY.GetValueOrDefault()),
                    PICKED_QTY = detailForSku.Sum(n => n.PICKED_QTY.GetValueOrDefault()),
                    ORDER_QTY = detailForSku.Sum(n => n.ORDER_QTY.GetValueOrDefault()),
                    SKU_ID= skuid,
                };
                var skuRuleInfo= skuRule.FirstOrDefault(n=>n.SKU_ID==skuid);
                var pickForSku = pickList.Where(n => n.SKU_ID == skuid).ToList();
                var pickQty = 0M;
                var sowingQty = 0M;
                //普通商品
                if (skuRuleInfo == null || "Y" != skuRuleInfo.IS_SERIAL)
                {

                    foreach (var pickItem in pickForSku)
                    {
                        decimal.TryParse(pickItem.PICK_UDF2,out sowingQty);
                        pickQty += sowingQty;
                    }

                }
                else
                {
                    //序列号商品
                    foreach (var pickItem in pickForSku)
                    {
                        // For serial SKUs, the switch happens at the first pick row with an empty
                        // LOT_ATTR01, or at the first row of any kind if the SKU is a component in
                        // the loaded BOM rows. At that point the serial history total for the SKU
                        // is added and the loop stops. Rows before it still add their PICK_UDF2.
                        if (string.IsNullOrEmpty(pickItem.LOT_ATTR01) || bomList.Any(n=>n.COMPONENT_SKU_ID== skuid))
                        {
                            //数量累积的再次分拣只会生成累积数量的序列号记录，此方法一定能取到已分拣数据
                            sowingQty = sowingSerialDetailList.Where(n => n.SKU_ID == skuid).ToList().Sum(n => n.PACK_QTY != 0 ? n.PACK_QTY.GetValueOrDefault() : 1);
                            pickQty += sowingQty;
                            //仅获取第一个
                            break;
                        }
                        decimal.TryParse(pickItem.PICK_UDF2,out sowingQty);
                        pickQty += sowingQty;
                    }
                }
                // When the total is zero or negative, SOWING_QTY keeps its default value.
                if (pickQty > 0)
                {
                    item.SOWING_QTY = pickQty;
                }
                resultdata.Add(item);
            }
            return resultdata;
        }


    }
}
