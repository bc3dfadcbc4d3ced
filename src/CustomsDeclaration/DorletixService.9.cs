/*
 * Builds the inventory query behind manual picking for one shipping order line, and shapes
 * outbound rows for the wave activation screens. GetvInvtory turns the line's location, LPN, case,
 * receipt, vendor, zone and lot requirements into SQL AND-clauses. It prefixes them with the
 * lot-attribute filter from OutboundCommonMethod and runs the statement that
 * DBSql.GetOutBoundSqlNew builds. GetvInvtoryView loads the line, calls GetvInvtory, then filters
 * and groups the rows according to queryType. The wave methods match order lines with pick rows to
 * build anonymous result rows, and GenerateReceivingDetails turns receipt lines into fully
 * received history lines.
 */
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Message.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.api_message;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.DataImport.upload;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.IntegrationInterface;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using static SCM.WMS7.Service.Common.DTOManager;
using static SCM.WMS7.Service.Outbound.asnoperator;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出库通知单
    /// </summary>
    public partial class DorletixService :BaseService, IDorletixService, IAppService
    {
        #region 手动查询界面查询库存
        /// <summary>
        /// 手动拣货界面查询库存
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private List<vinventory> GetvInvtory(shipping_order_detail detail)
        {

            // The runtime type is kept so that later code can tell whether detail is a
            // v_shipping_detail_list, which carries its own lot attributes.
            Type winType = detail.GetType();
            string LOC = detail.LOC;                //目标库位
            string ALLOCATE_LOCS = detail.ALLOCATE_LOCS;   //目标库区 (这个字段是目标库区，没扫LOC的时候会用到)
            string lpnID = detail.LPN_ID;              // 目标LPN
            string caseID = detail.CASE_ID;            // 目标箱
            string receiptID = detail.RECEIPT_ID;          // 指定入库单
            string receiptLineID = detail.RECEIPT_LINE_ID.ToString(); // 指定入库单明细
            string vendorID = detail.VENDOR_ID;        // 指定供应商
            string zoneID = detail.ZONE_ID;          // 指定区域
            string skuOwnerID = detail.SKU_OWNER_ID;
            string ownerID = detail.OWNER_ID;           // 指定货主
            string skuID = detail.SKU_ID;           // 商品SkuID

            // sqlWhere collects " AND ..." fragments that are appended after the lot-attribute
            // SQL. detailStr collects a readable summary of the applied conditions and is passed
            // into GetLotAttrSql.
            string sqlWhere = "";//动态条件
            StringBuilder detailStr = new StringBuilder();//动态条件解析标记


            // A comma-separated value becomes an IN list: "A01,,B02" is split with empty entries
            // dropped and joined as 'A01','B02'. Quotes are escaped before the split, so O'K
            // becomes 'O''K'. The summary text uses the raw value.
            if (!CommonMethod.CheckIsNull(LOC))
            {
                sqlWhere = sqlWhere + $@" AND INV_LOT_LOC_LPN_CASE.LOC IN ('{string.Join("','", EscapeSqlLiteral(LOC).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray())}') ";
                detailStr.Append(C.R("Outbound_000125") + string.Join(",", LOC.Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
            }

            // ALLOCATE_LOCS adds a second IN clause on the same LOC column, so when both fields
            // are set a row must appear in both lists.
            if (!CommonMethod.CheckIsNull(ALLOCATE_LOCS))
            {
                sqlWhere = sqlWhere + $@"AND INV_LOT_LOC_LPN_CASE.LOC IN ('{string.Join("','", EscapeSqlLiteral(ALLOCATE_LOCS).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray())}') ";
                detailStr.Append(C.R("Outbound_000125") + string.Join(",", ALLOCATE_LOCS.Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
            }
            if (!CommonMethod.CheckIsNull(lpnID))
            {
                sqlWhere = sqlWhere + $@" AND INV_LOT_LOC_LPN_CASE.LPN_ID IN ('{string.Join("','", EscapeSqlLiteral(lpnID).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray())}') ";
                detailStr.Append("LPN:" + string.Join(",", lpnID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
            }

            if (!CommonMethod.CheckIsNull(caseID))
            {
                sqlWhere = sqlWhere + $@" AND INV_LOT_LOC_LPN_CASE.CASE_ID IN ('{string.Join("','", EscapeSqlLiteral(caseID).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray())}') ";
                detailStr.Append(C.R("Outbound_000126") + string.Join(",", caseID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
            }

            // The receipt check uses string.IsNullOrEmpty and an equality test rather than an IN
            // list, so a comma here is treated as part of the value.
            if (!string.IsNullOrEmpty(receiptID))
            {
                sqlWhere = sqlWhere + $@" AND LOT_ATTRIBUTE.RECEIPT_ID = '{EscapeSqlLiteral(receiptID)}' ";
                detailStr.Append(C.R("Outbound_000127") + receiptID + ";");
            }

            if (!CommonMethod.CheckIsNull(receiptLineID))
            {
                sqlWhere = sqlWhere + $@" AND LOT_ATTRIBUTE.RECEIPT_LINE_ID = '{receiptLineID}' ";
                detailStr.Append(C.R("Outbound_000128") + receiptLineID + ";");
            }
            // The vendor works like the receipt: a single quoted equality on
            // LOT_ATTRIBUTE.VENDOR_ID.
            if (!string.IsNullOrEmpty(vendorID))
            {
                sqlWhere = sqlWhere + $@" AND LOT_ATTRIBUTE.VENDOR_ID = '{EscapeSqlLiteral(vendorID)}' ";
                detailStr.Append(C.R("Outbound_000129") + vendorID + ";");
            }

            // The zone filter adds an IN clause on LOCATION.ZONE_ID but writes nothing to
            // detailStr.
            if (!CommonMethod.CheckIsNull(zoneID))
            {
                sqlWhere = sqlWhere + $@" AND LOCATION.ZONE_ID IN ('{string.Join("','", EscapeSqlLiteral(zoneID).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray())}') ";
            }

            // The warehouse database type is upper-cased and compared with
            // ResolveName.ExecuteSql_Oracle to pick the date literal syntax below.
            string serviceName = this._unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>().WH_DATABASE_TYPE.ToUpper();

            //相关属性查询

            string soID = detail.SHIPPING_ORDER_ID;
            decimal lineID = detail.LINE_ID;
            // Lot requirements come from shipping_detail_lot, keyed by order ID and line ID. When
            // no record is found, only the detail-level conditions above apply.
            shipping_detail_lot shippingDetailLot = this._unity.Resolve<CrudRepository<shipping_detail_lot>>().GetByID(soID, Convert.ToDecimal(lineID));
            shipping_detail_lot item = shippingDetailLot;

            if (item != null)
            {
                // Null and DateTime.MinValue both mean "no requirement". The produce date is a
                // lower bound, formatted as yyyy/MM/dd HH:mm:ss. Oracle gets a to_date call with
                // the matching mask; other databases get a plain quoted string.
                if (item.PRODUCE_DATE != null && item.PRODUCE_DATE != DateTime.MinValue)
                {
                    if (serviceName.Equals(ResolveName.ExecuteSql_Oracle))
                    {
                        sqlWhere = sqlWhere + string.Format(@" AND LOT_ATTRIBUTE.PRODUCE_DATE >= to_date('{0}','yyyy/MM/dd HH24:mi:ss') ", item.PRODUCE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        sqlWhere = sqlWhere + string.Format(@" AND LOT_ATTRIBUTE.PRODUCE_DATE >= '{0}' ", item.PRODUCE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    detailStr.Append(C.R("Outbound_000130") + item.PRODUCE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss") + ";");
                }

                // The expire date is an upper bound, built the same way, so together the two dates
                // keep only lots inside the window.
                if (item.EXPIRE_DATE != null && item.EXPIRE_DATE != DateTime.MinValue)
                {
                    if (serviceName.Equals(ResolveName.ExecuteSql_Oracle))
                    {
                        sqlWhere = sqlWhere + string.Format(@" AND LOT_ATTRIBUTE.EXPIRE_DATE <= to_date('{0}','yyyy/MM/dd HH24:mi:ss') ", item.EXPIRE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        sqlWhere = sqlWhere + string.Format(@" AND LOT_ATTRIBUTE.EXPIRE_DATE <= '{0}' ", item.EXPIRE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    detailStr.Append(C.R("Outbound_000131") + item.EXPIRE_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss") + ";");
                }

                //外部批次属性
                if (!string.IsNullOrEmpty(item.EXTERNAL_LOT))
                {
                    sqlWhere = sqlWhere + string.Format(@" AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{0}' ", EscapeSqlLiteral(item.EXTERNAL_LOT));
                    detailStr.Append(C.R("Outbound_000132") + item.EXTERNAL_LOT + ";");
                }

                //库存属性
                if (!string.IsNullOrEmpty(item.SKU_PROPERTY))
                {
                    sqlWhere = sqlWhere + string.Format(@" AND LOT_ATTRIBUTE.SKU_PROPERTY = '{0}' ", EscapeSqlLiteral(item.SKU_PROPERTY));
                    detailStr.Append(C.R("Outbound_000133") + item.SKU_PROPERTY + ";");
                }
               
            }
            var outboundCommonMethod = this._unity.Resolve<OutboundCommonMethod>();
            object o = null;
            // A v_shipping_detail_list, or a type derived directly from it, supplies its own lot
            // attributes. Any other detail falls back to shippingDetailLot, which may be null.
            if (winType.BaseType == typeof(v_shipping_detail_list) || winType == typeof(v_shipping_detail_list))
            {
                o = detail;
            }
            else
            {
                o = shippingDetailLot;
            }
            // The lot-attribute filter comes first and the fragments from sqlWhere follow. The
            // combined string is passed as the filter argument of the SQL template.
            string lotAttrFilterSql = outboundCommonMethod.GetLotAttrSql(o, $@"LOT_ATTRIBUTE", this._unity,detailStr);
            string lotAttrFind = lotAttrFilterSql + sqlWhere;

            // The GETMANUALALLOCATENEW template is filled for one owner and a one-SKU list. The
            // @JOIN_TABLE@ placeholder is replaced with an empty string, so no extra join is
            // added.
            string sql = DBSql.GetOutBoundSqlNew("GETMANUALALLOCATENEW", this._unitofWork.DataContext.Database, ownerID, new List<string> { skuID }, lotAttrFind).Replace("@JOIN_TABLE@", "");

            // The complete SQL, including all filter values, goes to the info log before it is
            // executed.
            LogEx.LogInfo("查询sql:" + sql);
            return _repo.SqlQuery<vinventory>(sql);
        } 

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubling single quotes keeps a value inside its SQL literal. A null input returns
            // null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// queryType defaults to "20", the grouping that includes produce date and vendor.
        /// </summary>
        public object GetvInvtoryView(string shippingOrderID, decimal LineID, string LOC, string queryType= "20")
        {
            // Only the first returned detail drives the inventory query; an empty result throws.
            List<shipping_order_detail> detailList = GetShippingOrderDetailList(shippingOrderID, new List<decimal>() { LineID });
            if (detailList == null || detailList.Count == 0)
            {
                throw new Exception("明细不存在!");
            } 

            //查询出库区的库存
            List<vinventory> vinventoryList = GetvInvtory(detailList.First());

            //过滤库位
            if (!string.IsNullOrEmpty(LOC))
            {
                // The location filter is an exact match applied in memory, after the query has
                // run.
                vinventoryList = vinventoryList.FindAll(d => d.LOC == LOC);
            }

            //获取旧商品
            List<string> skus = detailList.Select(d => d.SKU_ID).Distinct().ToList();
            // V_SKU_ID below is VENDOR_ALIAS1 of the first alias whose SKU_ID matches, or null
            // when there is none.
            List<sku_alias> skuAliasList = GetSkuAliasList(skus);

            // "10" groups by SKU, name and location. It sums AVAILABLE_QTY, sums LOT_ATTR12 read
            // as a decimal with empty counted as 0, and counts distinct LPN_IDs. Example: rows
            // with LPNs P1, P1, P2 and LOT_ATTR12 "2", "", "3" give 单件净重 5 and 托盘数 2. Non-numeric
            // LOT_ATTR12 makes Convert.ToDecimal throw.
            if (queryType == "10")
            {
                List<object> objList = new List<object>();
                vinventoryList.GroupBy(d => new { d.SKU_ID, d.SKU_NAME, d.LOC })
                .ForEach(d =>
                {
                    var data = new  { d.Key.SKU_ID, d.Key.SKU_NAME, V_SKU_ID = skuAliasList?.FirstOrDefault(s => s.SKU_ID == d.Key.SKU_ID)?.VENDOR_ALIAS1, d.Key.LOC, AVAILABLE_QTY = d.Sum(i => i.AVAILABLE_QTY), 单件净重 = d.Sum(a => string.IsNullOrEmpty(a.LOT_ATTR12) ? 0 : Convert.ToDecimal(a.LOT_ATTR12)), 托盘数 = d.Select(l => l.LPN_ID).Distinct().Count() };


                    objList.Add(data);
                });
                return objList;
            }
            else if (queryType == "20")
            {
                // The list is typed dynamic so that the OrderBy below can read PRODUCE_DATE from
                // the anonymous objects.
                List<dynamic> objList = new List<dynamic>();
                // "20" also groups by produce date and vendor, so one location can yield several
                // rows per SKU.
                vinventoryList.GroupBy(d => new { d.SKU_ID, d.SKU_NAME, d.LOC, d.PRODUCE_DATE, d.VENDOR_ID })
                .ForEach(d =>
                {
                    var data = new { d.Key.SKU_ID, d.Key.SKU_NAME, V_SKU_ID = skuAliasList?.FirstOrDefault(s => s.SKU_ID == d.Key.SKU_ID)?.VENDOR_ALIAS1, d.Key.LOC, d.Key.VENDOR_ID, d.Key.PRODUCE_DATE, AVAILABLE_QTY = d.Sum(i => i.AVAILABLE_QTY), 单件净重 = d.Sum(a => string.IsNullOrEmpty(a.LOT_ATTR12) ? 0 : Convert.ToDecimal(a.LOT_ATTR12)), 托盘数 = d.Select(l => l.LPN_ID).Distinct().Count() };


                    objList.Add(data);
                });
                // The result is a lazily evaluated sequence sorted by produce date ascending,
                // oldest lots first.
                return objList.OrderBy(d => d.PRODUCE_DATE);
            }
            else
            {
                // Any other queryType returns the location-filtered inventory rows ungrouped.
                return vinventoryList;
            }

        }
        #endregion 

        #region 根据波次获取出库任务单信息


        /// <summary>
        /// 根据波次获取出库任务单信息(激活任务界面)
        /// </summary>
        /// <param name="waveID"></param>
        /// <returns></returns>
        public List<Object>  GetShippingDetailInfoByWave(string waveID)
        {
            //根据出库单ID获取出库单
            List<v_shipping_detail_list> detailList = GetShippingOrderDetailListByWaveID(waveID);

            // Pick rows for the same wave are matched to order lines on SHIPPING_ORDER_ID and on
            // ORDER_LINE_ID equal to LINE_ID.
            List<v_shipping_pick_list> pickDetailList = GetShippingPickDetailListByWaveID(waveID);

            // Order-type codes are translated through the ShippingOrderType entries of
            // sys_code_detail, using the Chinese description.
            List<sys_code_detail> ordertypeList = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "ShippingOrderType").ToList();

           
            List<string> skus = detailList.Select(d => d.SKU_ID).Distinct().ToList();
            List<sku_alias> skuAliasList = this.GetSkuAliasList(skus);

            List<Object> palletList = new List<object>();

            detailList.ForEach(d =>
            {
                // ORDER_QTY and the summed LOT_ATTR12 of the matched picks are both divided by
                // 1000, so they appear in the same scaled unit. Example: ORDER_QTY 25000 shows 25,
                // and picks with "12000" and "8000" show 20. 托盘数 counts distinct LPNs among those
                // picks.
                int num = 1000;
                var data = new { SHIPPING_ORDER_ID=d.SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID=d.EXTERNAL_ORDER_ID, 出货类型 = ordertypeList.FirstOrDefault(s => s.SYS_CODE == d.ORDER_TYPE_SC)?.SYS_CODE_DESCR_CH, LINE_ID=d.LINE_ID, TRAILER_NUMBER=d.TRAILER_NUMBER, CUSTOMER_ID = d.CUSTOMER_ID, CUSTOMER_NAME = d.CUSTOMER_NAME, SKU_ID = d.SKU_ID, V_SKU_ID = skuAliasList?.FirstOrDefault(s => s.SKU_ID == d.SKU_ID)?.VENDOR_ALIAS1, 下单数量 = d.ORDER_QTY / num, UOM_ID=d.UOM_ID, 已拣数量 = pickDetailList.FindAll(p => p.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == d.LINE_ID).Sum(p => string.IsNullOrEmpty(p.LOT_ATTR12) ? 0 : Convert.ToDecimal(p.LOT_ATTR12)) / 1000, 托盘数 = pickDetailList.FindAll(p => p.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == d.LINE_ID).Select(p => p.LPN_ID).Distinct().Count() };
                palletList.Add(data);

                
            });

            return palletList;
        }
        #endregion


        /// <summary>
        /// 根据波次获取出货拣货信息(激活任务界面)
        /// </summary>
        /// <param name="waveID"></param>
        /// <returns></returns>
        public List<Object> GetShippingPickInfoByWave(string waveID)
        {
            List<Object> palletPickList = new List<object>();

            List<v_shipping_pick_list> pickDetailList = GetShippingPickDetailListByWaveID(waveID);
            // Without pick rows the method returns an empty list, so the alias lookup is skipped.
            if (pickDetailList == null || pickDetailList.Count == 0)
            {
                return palletPickList;
            }

            // Newest picks come first by CREATED_DATE.
            pickDetailList = pickDetailList.OrderByDescending(d => d.CREATED_DATE).ToList();
            List<string> skus = pickDetailList.Select(d => d.SKU_ID).Distinct().ToList();
            List<sku_alias> skuAliasList = this.GetSkuAliasList(skus);

            pickDetailList.ForEach(d =>
            { 
                // One row per pick record with no grouping, so an LPN picked several times appears
                // several times.
                var data = new { EXTERNAL_ORDER_ID=d.EXTERNAL_ORDER_ID, LPN_ID=d.LPN_ID, V_SKU_ID = skuAliasList?.FirstOrDefault(s => s.SKU_ID == d.SKU_ID)?.VENDOR_ALIAS1 };
                
                palletPickList.Add(data);
            });

            return palletPickList;
        }

        #region 数据转换
        /// <summary>
        /// 生成入库单明细
        /// </summary>
        /// <param name="details">入库单明细</param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> GenerateReceivingDetails(List<ReceiptDetailEditDTO> details)
        {
            List<ReceiptDetailHistoryEditDTO> historyDetailList = new List<ReceiptDetailHistoryEditDTO>();
            // After Extend(detail), the received quantity is set to the expected quantity and
            // RECEIPT_LINE_ID to the line's LINE_ID. An expected 40 is therefore recorded as 40
            // received.
            foreach (ReceiptDetailEditDTO detail in details)
            {
                ReceiptDetailHistoryEditDTO historyDetail = new ReceiptDetailHistoryEditDTO();
                historyDetail.Extend(detail);
                //修改收货
                historyDetail.RECEIVED_QTY = detail.EXPECTED_QTY;
                historyDetail.RECEIPT_LINE_ID = detail.LINE_ID;
                historyDetailList.Add(historyDetail); 
            }
            return historyDetailList;
        }

        #endregion
    }


}
