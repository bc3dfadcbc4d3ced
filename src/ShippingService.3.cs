/*
 * Runs the shipping work for imported order rows and prepares and checks the data it uses.
 * ShippingOrderProcessor walks each group of order ids inside one database transaction: it
 * allocates, then optionally picks and attaches the picks to shipping containers, all through
 * resolved processors whose state is set before each Exceute call. SetShippingDetailListList
 * builds adjusted copies of stored shipping detail rows so each one's open quantity fits the
 * imported shipped quantity. CheckOrderStatus rejects orders in status 150 or 160. Failures go to
 * errorList as two-item lists holding the import row and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库服务
    /// </summary>
    public partial class ShippingService : SCM.WMS7.Service.IService.IShippingService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
#region 发货作业
        /// <summary>
        /// 处理出货单
        /// </summary>
        /// <param name="dicCustOrder">Key BillType，Value出货单</param>
        /// <param name="ImporData"></param>
        /// <param name="sdoLlist">要处理的订单</param>
        /// <param name="shippingOp">执行操作</param>
        /// <param name="errorList"></param>
        private void ShippingOrderProcessor(Dictionary<string, List<string>> dicCustOrder, List<ShippingOrderDetailImportDTO> ImporData, List<v_shipping_detail_list> sdoLlist, string shippingOp,List<object> errorList)
        {
            var user = UserContext.GetLoginUser();
            // These resolved objects are reused for every group and order, so each one's data
            // setter is called again before each Exceute or ExceutePick.
            AllocationProcessor vlocation = _unity.Resolve<AllocationProcessor>();
            ShippingContainerService ss = _unity.Resolve<ShippingContainerService>();
            PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();
            OutboundCommonMethod la = _unity.Resolve<OutboundCommonMethod>();
            ShippingOrderRelatedData ShipData = _unity.Resolve<ShippingOrderRelatedData>();

            var dataList = new List<ShippingOrderDetailImportDTO>();
            // One transaction spans every group in dicCustOrder, so a failure in any group undoes
            // the work of all groups.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var cust in dicCustOrder)
                    {
                        var orderids = cust.Value;
                        dataList = ImporData.Where(s => orderids.Contains(s.SHIPPING_ORDER_ID)).ToList(); 
                        // Grouping by order id gives the allocation step only the detail rows of
                        // one order per call.
                        var ShippingDetailList = sdoLlist.Where(s => orderids.Contains(s.SHIPPING_ORDER_ID)).ToList().GroupBy(n => new { n.SHIPPING_ORDER_ID });
 
                        // Allocation runs for either of the two operations, while picking and
                        // container work below run only for the Outbound_000410 operation.
                        if (shippingOp == C.R("Outbound_000410") || shippingOp == C.R("Outbound_000411"))
                        {
                            foreach (var k in ShippingDetailList)
                            { 
                                // The property must be set before Exceute, since the order id is
                                // the only argument passed.
                                vlocation.vshippingdetailList = k.ToList();
                                vlocation.Exceute(k.Key.SHIPPING_ORDER_ID);
                            }
                        }
                        // Pick details are read after the allocation step above and within the
                        // same transaction.
                        var pickdata = _crud.GetQueryableByQuery<shipping_pick_detail>((s => orderids.Contains(s.SHIPPING_ORDER_ID)), false);
                        var pickdataList = pickdata.ToList();
                        var pickIds = pickdataList.Select(q => q.PICK_ID).Distinct().ToList();
                        var ShippingPickList = pickdataList.GroupBy(n => new {  n.SHIPPING_ORDER_ID });

                        if (shippingOp == C.R("Outbound_000410"))//转移并捡货
                        { 
                            foreach (var k in ShippingPickList)
                            { 
                                // The order is registered in ShipData before the processor
                                // receives it, then the related data and pick rows are set, and
                                // only then is Exceute called.
                                ShipData.Register(k.Key.SHIPPING_ORDER_ID, null);
                                pickProcessor.SetRelatedData(ShipData);
                                pickProcessor.SetProcessData(k.ToList());
                                pickProcessor.Exceute(k.Key.SHIPPING_ORDER_ID);
                            }

                            // A row asks for a container when its flag is "Y" in any letter case
                            // or, once trimmed, equals the Outbound_000412 text; "y" matches, but
                            // " Y" with spaces fails the first test because it is not trimmed.
                            var conlist = ImporData.Where(s => orderids.Contains(s.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(s.IS_CREATED_CONTAINER) && (s.IS_CREATED_CONTAINER.ToUpper()=="Y" || s.IS_CREATED_CONTAINER.Trim()==C.R("Outbound_000412"))).ToList();  
                            // Orders with at least one row naming a container id go to that
                            // existing container.
                            var CtOrderIds = conlist.Where(s => !string.IsNullOrEmpty(s.SHIPPING_CONTAINER_ID)).Select(q => q.SHIPPING_ORDER_ID).Distinct().ToList();
                            // Orders with no named container on any row are gathered for a new
                            // container; for example, order A with rows "C1" and blank goes only
                            // to CtOrderIds, while order B with all blank ids goes to NewcontIds.
                            var NewcontIds = conlist.Where(s => string.IsNullOrEmpty(s.SHIPPING_CONTAINER_ID) && !CtOrderIds.Contains(s.SHIPPING_ORDER_ID)).Select(q => q.SHIPPING_ORDER_ID).Distinct().ToList();
                            if (CtOrderIds != null && CtOrderIds.Count > 0)
                            {
                                foreach (string shid in CtOrderIds)
                                {
                                    // Only the first non-empty container id of the order is used,
                                    // even if its rows name different containers.
                                    var shContId = conlist.Where(s => s.SHIPPING_ORDER_ID == shid && !string.IsNullOrEmpty(s.SHIPPING_CONTAINER_ID)).Select(q => q.SHIPPING_CONTAINER_ID).FirstOrDefault();
                                    // pickIds is narrowed to this order's picks, replacing the
                                    // list of all picks in the group.
                                    pickIds = pickdataList.Where(s => s.SHIPPING_ORDER_ID == shid).Select(q => q.PICK_ID).Distinct().ToList();
                                    ss.SetData(shContId, cust.Key, null, "X");
                                    ss.Attached(pickIds);
                                    ss.ExceutePick();
                                }
                            }
                            if (NewcontIds != null && NewcontIds.Count > 0)
                            {
                                // The picks of all such orders are attached together in one call,
                                // with a null container id in place of an existing one.
                                pickIds = pickdataList.Where(s => NewcontIds.Contains(s.SHIPPING_ORDER_ID)).Select(q => q.PICK_ID).Distinct().ToList();
                                ss.SetData(null, cust.Key, null, "X");
                                ss.Attached(pickIds);
                                ss.ExceutePick();
                            }
                        }
                    }
                    // Commit happens only after every group has finished without an exception.
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    // The exception is not rethrown, so the caller sees the failure only through
                    // the entries added to errorList.
                    transaction.Rollback();
                     
                        // Each import row of every group gets the same exception message, since all of them are rolled back.
                        foreach (var item in ImporData.Where(s => dicCustOrder.Values.Any(v => v.Contains(s.SHIPPING_ORDER_ID))))
                        {
                            errorList.Add(new List<object>() { item, e.Message.ToString() });
                        }
                }
            }
        }

        /// <summary>
        /// 变更出货清单
        /// </summary>
        /// <param name="ImporData"></param>
        /// <param name="orderids"></param>
        /// <returns></returns>
        private List<v_shipping_detail_list> SetShippingDetailListList(List<ShippingOrderDetailImportDTO> ImporData, List<string> orderids)
        {

            // For each import row, detail rows match on order, owner and SKU, and on LOC when the
            // detail has one; a detail with an empty LOC matches any imported LOC.
            var newList = new List<v_shipping_detail_list>();
            //更改数量
            var ShippingDetailLists =
                _crud.GetQueryableByQuery<v_shipping_detail_list>((
                    s => orderids.Contains(s.SHIPPING_ORDER_ID)), false).ToList();
            foreach (var item in ImporData)
            {
                var ShippingDetails = ShippingDetailLists.Where(q => q.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && q.OWNER_ID == item.OWNER_ID && q.SKU_ID == item.SKU_ID && (q.LOC == item.LOC || string.IsNullOrEmpty(q.LOC))).ToList();
                if (ShippingDetails != null)
                {
                    if (ShippingDetails.Count == 1)
                    {
                        // The mapper copies the row into a new object, so the adjustments below
                        // leave the queried list unchanged.
                        var shippingdetail = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, v_shipping_detail_list>(ShippingDetails.First(), new v_shipping_detail_list());
                        var SHIPPED_QTY = shippingdetail.SHIPPED_QTY;
                        var RESIDUAL = (shippingdetail.ORDER_QTY - shippingdetail.ALLOCATED_QTY);//未分配量
                         
                        // Example: ORDER_QTY 10, ALLOCATED_QTY 2, PICKED_QTY 1 and SHIPPED_QTY 3
                        // give 8, then 7, then an open quantity of 4.
                        var RESIDUAL_QTY = RESIDUAL - shippingdetail.PICKED_QTY;//未捡货量
                        var RESIDUALLTY = RESIDUAL_QTY - shippingdetail.SHIPPED_QTY;//未发货量
                        if (RESIDUALLTY > item.SHIPPED_QTY)
                        {
                            // With an open quantity of 4 and an imported SHIPPED_QTY of 3,
                            // ORDER_QTY becomes 10 - 4 + 3 = 9; when the import is equal or
                            // larger, ORDER_QTY stays as it is.
                            shippingdetail.ORDER_QTY = shippingdetail.ORDER_QTY - RESIDUALLTY + item.SHIPPED_QTY;
                        } 
                         shippingdetail = CommonMethod.MapData<ShippingOrderDetailImportDTO, v_shipping_detail_list>(item, shippingdetail, null, "", false, false, false, false);
                        // Whatever the mapping wrote into SHIPPED_QTY is replaced by the stored
                        // value saved before the mapping.
                        shippingdetail.SHIPPED_QTY = SHIPPED_QTY;
                        newList.Add(shippingdetail);
                    }
                    else
                    {
                        // With several matches, a given lot attribute narrows them to rows with
                        // the same lot or no lot; if none remain, the import row is skipped
                        // without an error entry.
                        if (!string.IsNullOrEmpty(item.LOT_ATTR01))
                        {
                            ShippingDetails =
                                ShippingDetails.Where(q => q.LOT_ATTR01 == item.LOT_ATTR01 || string.IsNullOrEmpty(q.LOT_ATTR01)).ToList();
                            if (ShippingDetails == null || ShippingDetails.Count < 1)
                            {
                                continue;
                            }
                        }
                        // The imported quantity is spread across the matching rows in list order
                        // until it is used up.
                        var shQty = item.SHIPPED_QTY;//发货量
                        for (var i = 0; i < ShippingDetails.Count; i++)
                        {
                            if (shQty <= 0)
                            {
                                break;
                            }
                            var shipingdetail = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, v_shipping_detail_list>(ShippingDetails[i], new v_shipping_detail_list());
                            var SHIPPED_QTY = ShippingDetails[i].SHIPPED_QTY;
                            var RESIDUAL = (shipingdetail.ORDER_QTY - shipingdetail.ALLOCATED_QTY);//未分配量
                            var RESIDUAL_QTY = RESIDUAL - shipingdetail.PICKED_QTY;//未捡货量
                            var RESIDUALLTY = RESIDUAL_QTY - shipingdetail.SHIPPED_QTY;//未发货量
                            // Example: shQty 5 over open quantities 3 and 4 leaves the first row's
                            // ORDER_QTY alone and shQty at 2, then lowers the second row's
                            // ORDER_QTY by 2 and brings shQty to 0, so the loop stops before any
                            // third row.
                            if (RESIDUALLTY > shQty)
                            {
                                shipingdetail.ORDER_QTY = shipingdetail.ORDER_QTY - RESIDUALLTY + shQty;
                            }
                            // A row with an open quantity of zero leaves shQty unchanged, so the
                            // next row receives the same remaining amount.
                            shQty -= CommonMethod.GetDecValue(RESIDUALLTY);
                            shipingdetail = CommonMethod.MapData<ShippingOrderDetailImportDTO, v_shipping_detail_list>(item, shipingdetail, null, "", false, false, false, false);
                            shipingdetail.SHIPPED_QTY = SHIPPED_QTY;
                            newList.Add(shipingdetail);
                        }
                    }
                }
            }
            // Only adjusted copies are returned; nothing is written to the data store here.
            return newList;
        }
        #endregion
        #region  发货库存检查
        /// <summary>
        /// 发货库存检查
        /// </summary>
        ///  <param name="ImporData">要处理的导入数据</param>
        /// <param name="shippingList">要处理的订单数据</param>
        /// <param name="errorList">错误列表</param>
        private void CheckOrderStatus(List<ShippingOrderDetailImportDTO> ImporData, List<v_shipping_list> shippingList,
            List<object> errorList)
        {
            // A null list throws, but an empty list passes with no errors.
            if (shippingList == null)
            {
                throw new Exception(C.R("Outbound_000413"));
            }
            // Orders in status 150 or 160 are collected once each, no matter how many of their
            // rows were imported.
            var orderStatus = shippingList.Where(s => s.ORDER_STATUS_SC == 150 || s.ORDER_STATUS_SC == 160).Select(s=>s.SHIPPING_ORDER_ID).Distinct().ToList();
            if (orderStatus!=null&&orderStatus.Count>0)
            {
                var impData = ImporData.Where(s => orderStatus.Contains(s.SHIPPING_ORDER_ID)).ToList();
                foreach (var item in impData)
                {
                    // FirstOrDefault finds a row here because each id in orderStatus was taken
                    // from shippingList.
                    var sta = shippingList.Where(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).FirstOrDefault()
                        .ORDER_STATUS_SC;
                    errorList.Add(new List<object>(){item,
                        string.Format(C.R("Outbound_000414"), item.SHIPPING_ORDER_ID, sta)
                    });
                }
                // The throw comes only after every affected import row has its own error entry,
                // and its message lists the rejected order ids joined by commas.
                throw new Exception(string.Format(C.R("Outbound_000870"), string.Join(",", orderStatus.ToArray())));
            }
        }
        #endregion

    }
}
