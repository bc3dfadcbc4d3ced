/*
 * Re-picks the stocked-up lines of a shipping order, and lists stockup detail rows with optional
 * grouping. StockupDetailConfirmPick runs under a lock named for the order. It checks the order's
 * stockup status and loads the requested stockup detail rows. It then turns each row with
 * something left to pick into a wave-stockup DTO and hands them all to
 * BaseInfoService.ShippingWaveStockupPick. AppendProductBackDay adds a produce-date cutoff to a
 * SQL where fragment, in Oracle or plain-literal form. Search pages the stockup detail view, maps
 * each row to a DTO and optionally regroups the result with DynamicMultiGroup.
 */
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.Exceptions;
using SCM.WMS7.Service.Common;
using WmsAutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.Contract.WebApi;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.OpLogging;
using SCM.WMS7.Service.Tools;
using System.Data;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Api;
using DynamicMultiGroup = SCM.WMS7.Service.Common.DynamicMultiGroup<SCM.WMS7.DTO.Query.ShippingStockupDetailQueryDTO, SCM.WMS7.DTO.Query.ShippingStockupDetailQueryDTO>;
using SCM.WMS7.DTO.Export;
using static SCM.WMS7.DTO.AutoMapper;
using DynamicMultiGroupOrderDetail = SCM.WMS7.Service.Common.DynamicMultiGroup<SCM.WMS7.DTO.Query.ShippingOrderDetailQueryDTO, SCM.WMS7.DTO.Query.ShippingOrderDetailQueryDTO>;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {
        /// <summary>
        /// 出库波次备货汇总重新拣货
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> StockupDetailConfirmPick(string shippingorderid, string lineids, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, bool isCancelByOrderLineids = false)
        {
            var list = new List<SyncResult>();

            // The container is resolved for the warehouse passed by ref, and every repository
            // below comes from that container.
            var uow = Tools.UnityTool.GetUnityContainer(ref wh);

            var UnitOfWork = uow.Resolve<UnitOfWork<scmwmsContext>>();
            var rep = uow.Resolve<CrudRepositoryBase>();
            var repshippingstockupdetail = uow.Resolve<CrudRepository<shipping_stockup_detail>>();
            var repshippingtransport = uow.Resolve<CrudRepository<shipping_transport>>();

            string lockname = "ShippingStockupConfirmPick";
            string symbol = shippingorderid;
            // The lock is keyed by this name plus the order id, and the using block releases it on
            // every return path, including the early error returns.
            using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(lockname, symbol))
            {
                // The warehouse id is set on the lock before Lock() is called.
                quantumLock.SetWhId(CommonMethod.GetWhGid(uow));

                quantumLock.Lock();
                var shippingOrder = rep.Get<shipping_order>(o => o.SHIPPING_ORDER_ID == shippingorderid, false);
                if (shippingOrder == null)
                {
                    list.Add(new SyncResult { IS_OK = "N", DATA = null, ERROR_MSG = C.R("OutboundInfoService_000371") });
                    return list;
                }

                // Only orders whose stockup status is PartStockup or Stockup go on; any other
                // status returns a single N result.
                if (shippingOrder.STOCKUP_STATUS_SC != DTO.Enum.OrderStockupStatus.PartStockup
                    && shippingOrder.STOCKUP_STATUS_SC != DTO.Enum.OrderStockupStatus.Stockup)
                {
                    list.Add(new SyncResult { IS_OK = "N", DATA = null, ERROR_MSG = C.R("OutboundInfoService_000372") });
                    return list;
                }

                // lineids is a comma list with empty entries dropped, so "3,,5" gives [3, 5]; a
                // non-numeric entry makes decimal.Parse throw inside the lock.
                List<decimal?> listKey = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select<string, decimal?>(s => { return decimal.Parse(s); }).ToList();

                List<shipping_stockup_detail> listsd = null;
                // The flag decides whether the ids are matched against ORDER_LINE_ID or against
                // LINE_ID of the stockup detail rows.
                if (isCancelByOrderLineids)
                {
                    listsd = repshippingstockupdetail
                        .GetQueryableByQuery(o => o.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID && listKey.Contains(o.ORDER_LINE_ID))
                        .ToList();
                }
                else
                {
                    listsd = repshippingstockupdetail
                        .GetQueryableByQuery(o => o.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID && listKey.Contains(o.LINE_ID))
                        .ToList();
                }


                List<ShippingWaveStockupDTO> listWaveStockup = new List<ShippingWaveStockupDTO>();
                if (listsd.Count > 0)
                {
                    foreach (var item in listsd)
                    {
                        ShippingWaveStockupDTO m = new ShippingWaveStockupDTO();
                        m.Extend(item);
                        m.LINE_ID = Convert.ToDecimal(item.LINE_ID);
                        m.OWNER_ID = item.OWNER_ID;
                        m.LOC = item.LOC;
                        m.ORDER_LINE_ID = Convert.ToDecimal(item.ORDER_LINE_ID);
                        // The DTO's PICKED_QTY carries the quantity still to pick, not the
                        // quantity already picked: STOCKUP_QTY 10 with PICKED_QTY 4 gives 6.
                        m.PICKED_QTY = Convert.ToDecimal(item.STOCKUP_QTY - item.PICKED_QTY);
                        m.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        m.SKU_ID = item.SKU_ID;
                        m.LPN_ID = item.LPN_ID;

                        //没有备货，不进行拣货
                        if (m.PICKED_QTY == 0)
                        {
                            continue;
                        }
                        listWaveStockup.Add(m);
                    }
                    // Customer and wave are read from the first matched row only. Even when every
                    // row was skipped, the pick call still runs with an empty list and a Y result
                    // follows.
                    var CUSTOMER_ID = listsd.FirstOrDefault().CUSTOMER_ID;
                    var WAVE_ID = listsd.FirstOrDefault().WAVE_ID;
                    //按货品进行拣货
                    uow.Resolve<BaseInfoService>().ShippingWaveStockupPick(WAVE_ID, CUSTOMER_ID, null, listWaveStockup, null, null, shippingorderid,
                             new WavePickOptions
                             {
                                 IsSetToInv = true
                             });

                    list.Add(new SyncResult { IS_OK = "Y", DATA = shippingOrder, ERROR_MSG = C.R("OutboundInfoService_000373") });
                }
                else
                {
                    // An N result is returned when no stockup detail row matched the given ids.
                    list.Add(new SyncResult { IS_OK = "N", DATA = null, ERROR_MSG = C.R("OutboundInfoService_000374") });
                }

                return list;
            }

        }

        /// <summary>
        /// Builds the cutoff as midnight of the day PRODUCT_DATE_BACK_DAY days before now; 30 back
        /// days gives midnight 30 days ago. Oracle needs to_date, while other databases get a plain
        /// quoted literal. The returned string is the input with the clause appended.
        /// </summary>
        private static string AppendProductBackDay(ShippingStockupDetailQueryEditDTO queryInfo, CrudRepositoryBase _repo, string Sqlwhere)
        {
            string dateStr;
            var date = DateTime.Now;
            date = date.AddDays(-queryInfo.PRODUCT_DATE_BACK_DAY);
            dateStr = date.ToString("yyyy/MM/dd") + " 00:00:00";

            if (_repo.IsOracle())
            {
                Sqlwhere += string.Format(" and LOT_ATTRIBUTE.PRODUCE_DATE < to_date('{0}','yyyy/MM/dd HH24:mi:ss') ", dateStr);
            }
            else
            {
                Sqlwhere += string.Format(" and LOT_ATTRIBUTE.PRODUCE_DATE < '{0}'", dateStr);
            }

            return Sqlwhere;
        }

        #region 出库备货汇总查询
        public List<ShippingStockupDetailQueryDTO> Search(SearchParameters search, List<string> groupFields = null, List<string> sumFields = null)
        {
            // The view rows are fetched one page at a time, as described by the search parameters.
            List<v_shipping_stockup_detail> listModel = _repo.GetByPage<v_shipping_stockup_detail>(search, "").ToList();
            List<ShippingStockupDetailQueryDTO> resultList = new List<ShippingStockupDetailQueryDTO>();

            if (listModel.Any())
            {
                foreach (var item in listModel)
                {
                    resultList.Add(item.Map(new ShippingStockupDetailQueryDTO()));
                }

                // Grouping happens only when at least one group field is given; otherwise the
                // mapped rows are returned as they are.
                if (groupFields != null && groupFields.Count > 0)
                {
                    //整合订单相关信息（设计配置时是不能选中的，只是显示用）
                    var otherFields = new List<string> { "OWNER_ID", "SKU_OWNER_ID", "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "UOM_NAME", "PACK_ID", "PACK_QTY",
                        "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "EA_UOM_ID", "WAVE_ID" };
                    // The display-only fields not chosen for grouping become merged fields.
                    // Grouping by ["SKU_ID"] leaves the other 14 of the 15 listed fields.
                    var mergedGroupFields = otherFields.Except(groupFields).ToList();

                    if (sumFields == null)
                    {
                        // When the caller gives no sum fields, the stockup and picked quantities
                        // are summed.
                        sumFields = new List<string> { "STOCKUP_QTY", "PICKED_QTY" };
                    }
                    DynamicMultiGroup dynamic2 = new DynamicMultiGroup(groupFields, mergedGroupFields, sumFields, new List<string> { "LINE_ID" });
                    resultList = dynamic2.GroupTo(resultList);
                }
            }

            return resultList;
        }
        #endregion
    }
}
