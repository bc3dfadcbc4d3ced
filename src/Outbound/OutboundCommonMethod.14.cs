/*
 * Private helpers for outbound shipping processing. Two helpers build SQL condition fragments over
 * lot attributes: one compares a date attribute, the other matches empty or null values, and both
 * branch on whether the context's database is Oracle. AutoPackingOfWholePackage turns an order's
 * pick details into whole-carton packing records, updates reviewed quantities, order statuses and
 * process steps, and commits them together in one unit of work. A last helper updates shipping
 * container status in its own warehouse-scoped container and only logs any failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Context;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// Returns true when the object is exactly shipping_order_detail or v_shipping_detail_list,
        /// or a type whose immediate base class is one of them. A type two or more levels below
        /// either class returns false, because only BaseType is checked.
        /// </summary>
        private bool OrderAllocated(object allocateData)
        {
            var t = allocateData.GetType();
            return (t.BaseType == typeof(shipping_order_detail) || t == typeof(shipping_order_detail) || t.BaseType == typeof(v_shipping_detail_list) || t == typeof(v_shipping_detail_list));
        }

        /// <summary>
        /// 批属性日期类型匹配条件处理
        /// 按单值处理成日期字段匹配的部分SQL, 值无法解析为日期时返回空字符串
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="filterValue"></param>
        /// <param name="alphaprefix"></param>
        /// <returns></returns>
        private string ProcessDatetimeTypeLotAttribute(string fieldName, string filterValue, string alphaprefix, string dbType, string op)
        {
            // 见实际发送请求数据模式: AND l.LOT05 < to_date('1904/09/01 10:10:10','yyyy/MM/dd hh24:mi:ss')
            var sqlDemo = string.Empty;
            // If TryParse fails, filterDateValue is left at DateTime.MinValue, so the guard below
            // treats an unparseable value the same as one that parses to that minimum.
            DateTime filterDateValue;
            DateTime.TryParse(filterValue, out filterDateValue);
            // An unparseable or minimum date adds no condition, and the caller gets an empty
            // string.
            if (filterDateValue != DateTime.MinValue)
            {
                // The value is re-emitted from the parsed DateTime in a fixed 24-hour format.
                // Input such as "2020-1-5 8:00" therefore becomes "2020/01/05 08:00:00" no matter
                // how the caller wrote it.
                string dateStrfilterDateValue = filterDateValue.ToString("yyyy/MM/dd HH:mm:ss");
                if (dbType.Equals(ResolveName.ExecuteSql_Oracle))
                {
                    // The Oracle mask HH24:mi:ss matches the .NET "HH:mm:ss" format used above.
                    // With prefix l, field LOT05 and op "<", this produces " AND l.LOT05 <
                    // to_date('2020/01/05 08:00:00','yyyy/MM/dd HH24:mi:ss') ".
                    sqlDemo = " AND {0}.{1} {2} to_date('{3}','yyyy/MM/dd HH24:mi:ss') ";
                }
                else
                {
                    // Other databases get the formatted date as a plain quoted literal and rely on
                    // the database to convert it.
                    sqlDemo = @" AND {0}.{1} {2} '{3}' ";
                }
                // The operator text is inserted verbatim, so the caller must pass a valid SQL
                // comparison such as "<", ">=" or "=".
                sqlDemo = string.Format(sqlDemo, alphaprefix, fieldName, op, dateStrfilterDateValue);
            }
            return sqlDemo;
        }

        /// <summary>
        /// 强制匹配时日期类型非空首次插入时的特殊处理
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="alphaprefix"></param>
        /// <param name="dbType"></param>
        /// <returns></returns>
        private string ProcessDatetimeTypeForcedMatchingLotAttribute(string fieldName, string alphaprefix, string dbType)
        {
            // Builds a date condition that accepts either a null column or the formatted
            // DateTime.MinValue, which is the value an empty date compares against here.
            var sqlDemo = string.Empty;
            if (dbType.Equals(ResolveName.ExecuteSql_Oracle))
            {
                sqlDemo = @"  AND ({0} = to_date('{1}','yyyy/MM/dd HH24:mi:ss') OR {0} IS NULL) ";
            }
            else
            {
                sqlDemo = @" AND ({0} = '{1}' OR {0} IS NULL) ";
            }
            // The column is written as "prefix.field", and DateTime.MinValue formats as
            // "0001/01/01 00:00:00". The Oracle branch yields " AND (LOT_ATTRIBUTE.LOT05 =
            // to_date('0001/01/01 00:00:00',...) OR LOT_ATTRIBUTE.LOT05 IS NULL) ".
            sqlDemo = string.Format(sqlDemo, alphaprefix + "." + fieldName, DateTime.MinValue.ToString("yyyy/MM/dd HH:mm:ss"));
            return sqlDemo;
        }

        /// <summary>
        /// Returns AND-clauses that restrict LOT_ATTRIBUTE columns to empty or null, for each
        /// forced-matching attribute the lot model leaves unset. forcedMatching is a
        /// comma-separated list of property names. The result is empty when lotModel is null or
        /// forcedMatching is null or empty.
        /// </summary>
        private StringBuilder BuildForcedMatchingLotAttribute(object lotModel, string alphaprefix, IWmsWorkContext unity, string forcedMatching, StringBuilder strCondition = null)
        {
            var sb = new StringBuilder();
            if (lotModel == null || string.IsNullOrEmpty(forcedMatching))
            {
                return sb;
            }
            // The database type is read once up front because every date attribute below needs it.
            var dbType = CommonMethod.GetDatabaseType(unity);
            // Names are split on commas without trimming, so " LOT02" with a leading space matches
            // no property and is skipped. A name listed twice produces its clause twice.
            var conditions = forcedMatching.Split(',').ToList();
            // Only public properties whose names appear in the list are kept, and the loop below
            // looks each name up again in list order.
            var propertyArray = lotModel.GetType().GetProperties().Where(n => conditions.Contains(n.Name));
            foreach (var itemCondition in conditions)
            {
                var propertyInfo = propertyArray.FirstOrDefault(f => f.Name == itemCondition);
                // A listed name that is not a property of the lot model is ignored silently.
                if (propertyInfo == null)
                {
                    continue;
                }
                var value = propertyInfo.GetValue(lotModel);
                // A non-null value skips the attribute, unless it is an int or decimal equal to
                // zero. Null values and numeric zeros fall through to emit the empty-or-null
                // clause. Because a non-nullable DateTime always yields a boxed non-null value,
                // only a null DateTime? reaches the date branch.
                if (value != null)
                {
                    // Non-null values of any other type, such as strings or dates, count as set,
                    // and no clause is added for them.
                    if (propertyInfo.PropertyType != typeof(decimal) && propertyInfo.PropertyType != typeof(decimal?)
                    && propertyInfo.PropertyType != typeof(int) && propertyInfo.PropertyType != typeof(int?))
                    {
                        continue;
                    }
                    decimal decimalTempValue = 0;
                    // If the text does not parse, decimalTempValue stays 0, so it is handled like
                    // a zero value.
                    decimal.TryParse(value.ToString(), out decimalTempValue);
                    // A non-zero number counts as set. For example, 5 is skipped while 0 or 0.00
                    // produces a clause.
                    if (decimalTempValue != 0)
                    {
                        continue;
                    }
                }
                // 匹配逻辑是值为空或者值为null(在进行调整这里时相绕的利用了日期为空时是1753/01/01这个特性)
                if (propertyInfo.PropertyType == typeof(DateTime) || propertyInfo.PropertyType == typeof(DateTime?))
                {
                    // The date form compares against the minimum-date literal built above, and the
                    // table alias is fixed to LOT_ATTRIBUTE regardless of the alphaprefix
                    // argument.
                    sb.Append(ProcessDatetimeTypeForcedMatchingLotAttribute(itemCondition, "LOT_ATTRIBUTE", dbType));
                }
                else
                {
                    // Non-date columns match an empty string or NULL.
                    sb.Append(" AND (LOT_ATTRIBUTE." + itemCondition + " = '' OR LOT_ATTRIBUTE." + itemCondition + " IS NULL)");
                }
                //用于比较batch_ref
                strCondition?.Append("LOT_ATTRIBUTE." + itemCondition + " is null");
            }
            // Clauses appear in forcedMatching order, each beginning with " AND", so the result
            // can be appended directly to an existing WHERE clause.
            return sb;
        }

      

        /// <summary>
        /// 自动打包
        /// </summary>
        /// <returns></returns>
        private void AutoPackingOfWholePackage(IWmsWorkContext unity, string shippingOrderId, int statusId)
        {
            // oo is the fallback carton size of 1 when a pack has no level "3" detail, so every
            // picked unit then becomes its own carton.
            const int oo = 1;
            var scmUnitWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var shippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingPickDetailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippingTradePartnerRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var shippingProcessRepository = unity.Resolve<CrudRepository<shipping_process>>();
            var shippingProcessListRepository = unity.Resolve<CrudRepository<shipping_process_list>>();
            var reviewService = unity.Resolve<ReviewService>();
            var user = UserContext.GetLoginUser();
            var shippingOrderTemp = shippingOrderRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            var shippingOrderDetailList = shippingOrderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId);
            // Pick details are materialized with ToList so the Count check and the loop below see
            // the same rows.
            var shippingPickDetailList = shippingPickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId).ToList();
            var shippingPackingList = new List<shipping_packing>();
            var shippingPackingDetailList = new List<shipping_packing_detail>();
            var shippingPackingDetailListList = new List<shipping_packing_detail_list>();
            var shippingPackingItem = new shipping_packing();
            // A single packing header is created only when something was picked. It starts at zero
            // totals, which the loop accumulates.
            if (shippingPickDetailList.Count > 0)
            {
                shippingPackingItem.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING", null);
                shippingPackingItem.PACKING_STATUS_SC = OrderStatus.Reviewed;
                shippingPackingItem.PACKING_TYPE_SC = "";
                var shippingPackingTemp = new ShippingOrderEditDTO();
                // Order fields are mapped first and trade partner fields are mapped over them, so
                // partner values take precedence where both supply a field.
                WmsAutoMapper.Mapper.Map(shippingOrderTemp, shippingPackingTemp);
                var tradePartner = shippingTradePartnerRepository.GetByID(shippingOrderTemp.SHIPPING_ORDER_ID);
                if (tradePartner != null)
                {
                    WmsAutoMapper.Mapper.Map(tradePartner, shippingPackingTemp);
                }
                shippingPackingItem.SHIPPING_ORDER_ID = shippingPackingTemp.SHIPPING_ORDER_ID;
                shippingPackingItem.EXTERNAL_ORDER_ID = shippingPackingTemp.EXTERNAL_ORDER_ID;
                shippingPackingItem.WAYBILL_NO = shippingPackingTemp.WAYBILL_NO;
                shippingPackingItem.OWNER_ID = shippingPackingTemp.OWNER_ID;
                shippingPackingItem.OWNER_NAME = "";
                shippingPackingItem.CUSTOMER_ID = shippingPackingTemp.CUSTOMER_ID;
                shippingPackingItem.CUSTOMER_NAME = shippingPackingTemp.CUSTOMER_NAME;
                shippingPackingItem.CARRIER_ID = shippingPackingTemp.CARRIER_ID;
                shippingPackingItem.CARRIER_NAME = shippingPackingTemp.CARRIER_NAME;
                shippingPackingItem.TOTAL_PACKING_QTY = 0m;
                shippingPackingItem.TOTAL_CARTON_COUNT = 0m;
                //公共自动填充方法
                AutoFillModelData(shippingPackingItem);
                shippingPackingList.Add(shippingPackingItem);
            }
            pack packTemp = null;
            foreach (var item in shippingPickDetailList)
            {
                // The pack and its details come from the cache. The details are attached to the
                // pack object so the level "3" lookup below can read them.
                packTemp = CacheMethod.GetPack(item.PACK_ID, unity);
                if (packTemp != null)
                    packTemp.pack_detail = CacheMethod.GetPackDetailList(item.PACK_ID, unity).ToList();
                // The whole-package size is the PACK_QTY of the level "3" pack detail. If the pack
                // or that detail is missing, it falls back to oo.
                var wholepackPackQty = packTemp?.pack_detail?.FirstOrDefault(q => q.PACK_LEVEL == "3") == null ? oo : packTemp.pack_detail.FirstOrDefault(q => q.PACK_LEVEL == "3").PACK_QTY;
                // Only complete packages are boxed. With PICKED_QTY 25 and a package size of 12,
                // packingCount is 2, maxPackedQty is 24, and the leftover unit is not packed here.
                // A null quotient counts as 0 cartons.
                var packingCount = Math.Floor(item.PICKED_QTY / wholepackPackQty ?? 0m);
                var maxPackedQty = packingCount * wholepackPackQty;
                shippingPackingItem.TOTAL_PACKING_QTY = shippingPackingItem.TOTAL_PACKING_QTY + maxPackedQty;
                shippingPackingItem.TOTAL_CARTON_COUNT = shippingPackingItem.TOTAL_CARTON_COUNT + packingCount;
                // One carton row and one carton-content row are created per whole package, each
                // holding exactly wholepackPackQty units of this pick line's SKU.
                for (int i = 0; i < packingCount; i++)
                {
                    var shippingPackingDetailItem = new shipping_packing_detail();
                    shippingPackingDetailItem.SHIPPING_PACKING_ID = shippingPackingItem.SHIPPING_PACKING_ID;
                    // Carton numbers are generated per customer and order through the review
                    // service, which shares this unit of work.
                    shippingPackingDetailItem.CARTON_NO = reviewService.CustomerGenNext_CartonNo(shippingPackingItem.CUSTOMER_ID,
                        shippingPackingItem.SHIPPING_ORDER_ID, unity, scmUnitWork); //按客户分箱号
                    shippingPackingDetailItem.SHIPPING_ORDER_ID = shippingPackingItem.SHIPPING_ORDER_ID;
                    shippingPackingDetailItem.EXTERNAL_ORDER_ID = shippingPackingItem.EXTERNAL_ORDER_ID;
                    shippingPackingDetailItem.WAYBILL_NO = shippingPackingItem.WAYBILL_NO;
                    shippingPackingDetailItem.CARTON_TYPE = "";
                    shippingPackingDetailItem.CARTON_QTY = wholepackPackQty;
                    shippingPackingDetailItem.SEAL_NO = "";
                    shippingPackingDetailItem.LENGTH = 0m;
                    shippingPackingDetailItem.WIDTH = 0m;
                    shippingPackingDetailItem.HEIGHT = 0m;
                    shippingPackingDetailItem.VOLUME = 0m;
                    shippingPackingDetailItem.GROSS_WGT = 0m;
                    shippingPackingDetailItem.NET_WGT = 0m;
                    shippingPackingDetailItem.IS_ACTIVE = "Y";
                    // Each generated carton is immediately complete and stamped as reviewed by the
                    // current user.
                    shippingPackingDetailItem.CARTON_STATUS = CartonStatus.Complete;
                    shippingPackingDetailItem.REVIEW_BY = user.UserID;
                    shippingPackingDetailItem.REVIEW_DATE = DateTime.Now;
                    //公共自动填充方法
                    AutoFillModelData(shippingPackingDetailItem);
                    shippingPackingDetailList.Add(shippingPackingDetailItem);
                    var shippingPackingDetailListItem = new shipping_packing_detail_list();
                    // A new GUID in "N" format (32 hex digits, no hyphens) is the key for each
                    // carton-content row.
                    shippingPackingDetailListItem.GUID = Guid.NewGuid().ToString("N");
                    shippingPackingDetailListItem.CARTON_NO = shippingPackingDetailItem.CARTON_NO;
                    shippingPackingDetailListItem.SHIPPING_PACKING_ID = shippingPackingDetailItem.SHIPPING_PACKING_ID; ;
                    shippingPackingDetailListItem.SKU_ID = item.SKU_ID;
                    shippingPackingDetailListItem.SKU_NAME = item.SKU_NAME;
                    shippingPackingDetailListItem.PACKING_QTY = wholepackPackQty; ;
                    shippingPackingDetailListItem.PACK_ID = item.PACK_ID;
                    shippingPackingDetailListItem.UOM_ID = item.UOM_ID;
                    shippingPackingDetailListItem.EA_UOM_ID = item.EA_UOM_ID;
                    shippingPackingDetailListItem.PACK_QTY = item.PACK_QTY;
                    shippingPackingDetailListItem.BARCODE = "";
                    //公共自动填充方法
                    AutoFillModelData(shippingPackingDetailListItem);
                    shippingPackingDetailListList.Add(shippingPackingDetailListItem);
                }
                var shippingOrderDetailItem = shippingOrderDetailList.FirstOrDefault(q => q.LINE_ID == item.ORDER_LINE_ID);
                // Only the packed quantity, not the full picked quantity, is added to the order
                // line and the order total. For example, a line ordered 24 and packed 24 becomes
                // Reviewed, while one packed 12 becomes PartReviewed.
                shippingOrderDetailItem.REVIEWED_QTY = CommonMethod.GetDecPlus(shippingOrderDetailItem.REVIEWED_QTY, maxPackedQty);
                shippingOrderTemp.TOTAL_REVIEWED_QTY = CommonMethod.GetDecPlus(shippingOrderTemp.TOTAL_REVIEWED_QTY,
                    maxPackedQty);
                // A line with zero reviewed quantity keeps its existing status.
                if (shippingOrderDetailItem.REVIEWED_QTY > 0 && shippingOrderDetailItem.REVIEWED_QTY >= shippingOrderDetailItem.ORDER_QTY)
                    shippingOrderDetailItem.ORDER_STATUS_SC = OrderStatus.Reviewed;
                else if (shippingOrderDetailItem.REVIEWED_QTY > 0 && shippingOrderDetailItem.REVIEWED_QTY < shippingOrderDetailItem.ORDER_QTY)
                    shippingOrderDetailItem.ORDER_STATUS_SC = OrderStatus.PartReviewed;
            }

            // The new packing rows are only added to the context here, and nothing is saved until
            // the Commit at the end.
            if (shippingPackingList.Count > 0)
                scmUnitWork.DataContext.shipping_packing.AddRange(shippingPackingList);
            if (shippingPackingDetailList.Count > 0)
                scmUnitWork.DataContext.shipping_packing_detail.AddRange(shippingPackingDetailList);
            if (shippingPackingDetailListList.Count > 0)
                scmUnitWork.DataContext.shipping_packing_detail_list.AddRange(shippingPackingDetailListList);

            //出库单流程状态修改
            var shippingProcessList = shippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingOrderId).ToList();
            // The process step whose EXECUTE_OPSTEP_SC equals statusId is marked complete, with
            // both begin and end times set to now.
            var shippingProcessItem = shippingProcessList.Find(q => q.EXECUTE_OPSTEP_SC == statusId);
            if (shippingProcessItem != null)
            {
                shippingProcessItem.PROCESS_STATUS = ProcessStatus.Complete;
                shippingProcessItem.EXECUTE_E_DATE = DateTime.Now;
                shippingProcessItem.EXECUTE_B_DATE = DateTime.Now;
            }
            var shippingProcessTemp = shippingProcessRepository.GetByID(shippingOrderId);
            // The operation flow is recomputed from the process list after the triggering step has
            // been completed.
            shippingProcessTemp.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrderId, shippingProcessTemp.ORDER_OPERATION_FLOW, shippingProcessList, "OT");

            // The order is Reviewed only when total reviewed equals total ordered. Any shortfall,
            // including nothing packed at all, sets both the order and the packing header to
            // PartReviewed.
            if (shippingOrderTemp.TOTAL_REVIEWED_QTY == shippingOrderTemp.TOTAL_ORDER_QTY)
            {
                shippingOrderTemp.ORDER_STATUS_SC = OrderStatus.Reviewed;
            }
            else
            {
                shippingPackingItem.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                shippingOrderTemp.ORDER_STATUS_SC = OrderStatus.PartReviewed;
            }
            // The Reviewed process step mirrors the order status: complete with both dates when
            // fully reviewed, otherwise processing with only a begin date.
            var shippingProcessListReviewed = shippingProcessList.Find(q => q.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed);
            if (shippingOrderTemp.ORDER_STATUS_SC == OrderStatus.Reviewed)
            {
                shippingProcessListReviewed.PROCESS_STATUS = ProcessStatus.Complete;
                shippingProcessListReviewed.EXECUTE_E_DATE = DateTime.Now;
                shippingProcessListReviewed.EXECUTE_B_DATE = DateTime.Now;
            }
            else if (shippingOrderTemp.ORDER_STATUS_SC == OrderStatus.PartReviewed)
            {
                shippingProcessListReviewed.PROCESS_STATUS = ProcessStatus.Processing;
                shippingProcessListReviewed.EXECUTE_B_DATE = DateTime.Now;
            }

            // The flow is recomputed a second time so it also reflects the change to the Reviewed
            // step.
            shippingProcessTemp.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrderId, shippingProcessTemp.ORDER_OPERATION_FLOW, shippingProcessList, "OT");
            // All packing inserts, quantity and status updates, and process changes are saved in
            // this single commit.
            scmUnitWork.Commit(true);
        }

        private void AsynUpdateShippingContainerStatusToShipping(string shippingOrderId, DTO_LOGIN_USER_INFO user, string userssid, string whGid)
        {
            // A separate child container is created for the given warehouse and disposed when the
            // block ends, so this work does not use the caller's container.
            using (var unity = UnityTool.GetCreateChildContainer(whGid)) 
            {
                try
                {
                    // The user and session values are passed in explicitly rather than read from
                    // the current context.
                    unity.Resolve<ShippingContainerService>().UpdateStatusToShipping(shippingOrderId, user, userssid);
                }
                catch (Exception ex)
                {
                    // Failures are logged with the order ID and the serialized exception and then
                    // swallowed, so the caller never sees an error from the container status
                    // update.
                    LogEx.LogInfo(C.R("出库单[" + shippingOrderId + "]发货更新容器状态异常[" + ex.JsonSerializer(false) + "]"));
                }
            }
        }
    }
}
