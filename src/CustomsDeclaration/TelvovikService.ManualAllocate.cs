/*
 * Finds stock candidates for manually allocating one outbound order line. It offers two search
 * variants and a helper that returns a line's SKU class. The two variants differ only in the SKU
 * class they redirect to (瓶坯 or 瓶盖) and in the where-builder they call. Each search loads the
 * order header, the line's UDF row and every line of the order, then resolves the owner's SKUs on
 * that order. It returns an empty list at once for 聚葡萄糖 lines. Unless all inventory is requested,
 * it first probes stock with no extra filter and keeps that list when available stock exceeds this
 * line's outstanding quantity plus the outstanding MATERIALISSUE demand of other lines sharing the
 * external lot; otherwise it queries again with the built filter, and either result is shaped by
 * SetshippingWhDetails.
 */
using Dapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.ErrorLogs;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Enums;
using SCM.Contract.ExceptionHandler;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.CommandHandler.Common;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService.Inbound;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.QueryHandler;
using SCM.WMS7.Service.Strategy;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Common.POService;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        /// <summary>
        /// 手工分配 聚产品    库存查询，分配条件
        /// </summary>
        /// <returns></returns>
        public List<ShippPickManualQueryDTO> SearchManualAllocatepp(string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, string strSqlWhere, bool isAllinv)
        {
            // Dependencies are resolved from the Unity container on every call. Both are passed to
            // SearchInvData, and outBoundCommonMethod also converts its DataTable results into DTO
            // lists.
            IWmsWorkContext unitycontext = UnityTool.GetUnityContainer();
            OutboundCommonMethod outBoundCommonMethod = unitycontext.Resolve<OutboundCommonMethod>();
            UnitOfWork<scmwmsContext> WmsUoW = unitycontext.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            List<ShippPickManualQueryDTO> skulist = new List<ShippPickManualQueryDTO>();
            DataTable resuDt;
            // The header is used only at the end, when SetshippingWhDetails shapes the result
            // rows.
            shipping_transport shippingInfo = _repo.GetByID<shipping_transport>(shippingorderid);
            // lined must be a numeric string, since decimal.Parse throws FormatException
            // otherwise; for example "10" becomes 10M, which is compared with LINE_ID.
            decimal lineidDec = decimal.Parse(lined);
            //查出订单的批
            _repo.GetByID<shipping_detail_lot>(shippingorderid, lineidDec);
            // SOD_UDF4 of this line's UDF row becomes proLineId, which later excludes picks
            // carrying the same PICK_UDF4.
            shipping_detail_udf shippingUDF = _repo.GetByID<shipping_detail_udf>(shippingorderid, lineidDec);
            // Every line of the order is loaded, because the SKU lookup and the 瓶坯 redirect below
            // choose among sibling lines.
            var v_shippItems = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingorderid);
            //商品转换成物料，数量转换
            var v_shippItem = v_shippItems.Where(s => s.LINE_ID == lineidDec).FirstOrDefault();
            // Owner and SKU start from the requested line and scope every later SKU, pick and
            // detail query.
            string owenrid = v_shippItem.OWNER_ID;
            string skuId = v_shippItem.SKU_ID;
            bool isallnum = false;
            string sqlWhere = string.Empty;
            // The caller's filter is used only by the second, filtered stock search; the first
            // probe passes an empty filter.
            if (!string.IsNullOrEmpty(strSqlWhere))
            {
                sqlWhere = strSqlWhere;
            }
            List<ShippPickManualQueryDTO> lstresult = new List<ShippPickManualQueryDTO>();
            string proLineId = shippingUDF.SOD_UDF4;

            var skuIds = v_shippItems.Select(s => s.SKU_ID).Distinct().ToList();
            // SKU master rows are limited to this owner and to SKUs present on the order, so
            // skuList is all the class redirect can choose from.
            var skuList = _repo.GetByQuery<sku>(s => s.OWNER_ID == owenrid && skuIds.Contains(s.SKU_ID));
            var skuclass = skuList.Where(q => q.SKU_ID == skuId)?.FirstOrDefault()?.SKU_CLASS_ID2;
            // A 聚葡萄糖 line gets no candidates, and the empty list is returned before any stock
            // query.
            if (skuclass == "聚葡萄糖")
            {
                return skulist;
            }
            else if (skuclass == "瓶坯")
            {
                string skupp = string.Empty;
                // When several 瓶坯 SKUs are on the order, the first one returned wins.
                var skulist1 = skuList.Where(q => q.SKU_CLASS_ID2 == "瓶坯").ToList();
                if(!(skulist1.IsEmpty()))
                {
                    skupp = skulist1.FirstOrDefault().SKU_ID;
                }
                if (string.IsNullOrEmpty(skupp))
                {
                    throw new BusinessException("订单无瓶坯商品不允许分配");
                }
                // The working line becomes the first order line carrying that SKU. ShippingPickDTO
                // is rebuilt from it by AutoMapper, so the caller's DTO values are replaced from
                // here on, and later changes touch only the new object.
                v_shippItem = v_shippItems.Where(s => s.SKU_ID == skupp).FirstOrDefault();
                skuId = v_shippItem.SKU_ID;
                proLineId = shippingUDF.SOD_UDF4;
                ShippingPickDTO = WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingPickDetailEditDTO>(v_shippItem);
            }
            // When isAllinv is true, the probe and shortfall check are skipped, and stock is
            // queried once with strSqlWhere as given.
            if (!isAllinv)
            {
                // sqlWhere is passed by ref, so the helper may rewrite it; its result is used only
                // by the second search.
                SearchPpWhere(PskuClassId, owenrid, skuId, proLineId, skuList, ShippingPickDTO, ref sqlWhere);
                //查当前的物料库存
                resuDt = SearchInvData(ShippingPickDTO, v_shippItem, outBoundCommonMethod, owenrid, skuId, "", unitycontext, WmsUoW);
                lstresult = outBoundCommonMethod.DataTableToList<ShippPickManualQueryDTO>(resuDt);
                if (!lstresult.IsEmpty())
                {
                    //查出这个订单已经分配的原料
                    decimal allorderdqty = 0M;
                    // Orders in these statuses no longer claim stock, so they are left out of the
                    // competing demand.
                    List<int> ostatus = new List<int>
                    {
                        (int)CommonStatus.Cancelled,
                        (int)CommonStatus.Closed,
                    };
                    // Competing demand is counted only when the line has an external lot;
                    // otherwise allorderdqty stays 0.
                    if (!string.IsNullOrEmpty(ShippingPickDTO.EXTERNAL_LOT))
                    {
                        // Finds picks of other MATERIALISSUE orders with the same owner, SKU and
                        // external lot whose PICK_UDF4 differs from proLineId. ToUpper makes the
                        // order-type match case-insensitive.
                        var v_shippPick = _repo.GetQueryableByQuery<v_shipping_pick_list>(s => s.OWNER_ID == owenrid && s.SKU_ID == skuId && s.PICK_UDF4 != proLineId
                        && s.EXTERNAL_LOT == ShippingPickDTO.EXTERNAL_LOT && s.ORDER_TYPE_SC.ToUpper() == "MATERIALISSUE" && !ostatus.Contains(s.ORDER_STATUS_SC)).ToList();
                        if (!v_shippPick.IsEmpty())
                        {
                            var sorderIds = v_shippPick.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            var sodLineid = v_shippPick.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                            // Loads the detail lines of those picked orders, under the same owner,
                            // SKU, type and status limits, so their outstanding amounts can be
                            // summed.
                            var v_shipd = _repo.GetQueryableByQuery<v_shipping_detail_list>(s => s.OWNER_ID == owenrid && s.SKU_ID == skuId && sorderIds.Contains(s.SHIPPING_ORDER_ID) && sodLineid.Contains(s.LINE_ID) && s.ORDER_TYPE_SC.ToUpper() == "MATERIALISSUE" && !ostatus.Contains(s.ORDER_STATUS_SC)).ToList();
                            if (!v_shipd.IsEmpty())
                            {
                                // Totals are reduced in the same way as ordqty below, giving the
                                // combined outstanding quantity of the competing lines.
                                allorderdqty = CommonMethod.GetDecReduce(v_shipd.Sum(s => s.ORDER_QTY), v_shipd.Sum(s => s.ALLOCATED_QTY), v_shipd.Sum(s => s.PICKED_QTY), v_shipd.Sum(s => s.SHIPPED_QTY));
                            }
                        }
                    }
                    //查分配数量 分配数量==（订单数量-分配数量-拣货数量-出库数量）
                    decimal ordqty = CommonMethod.GetDecReduce(v_shippItem.ORDER_QTY, v_shippItem.ALLOCATED_QTY, v_shippItem.PICKED_QTY, v_shippItem.SHIPPED_QTY);
                    // Example: available 100, competing 30 and own outstanding 50 leave 20, which
                    // is above 0, so the unfiltered probe list is kept. With available 80 the
                    // result is 0, which is not above 0, so the filtered search runs.
                    if (lstresult.Sum(s => s.AVAILABLE_QTY) - allorderdqty - ordqty > 0)
                    {
                        isallnum = true;
                        // These three fields are cleared once stock is found sufficient; when the
                        // DTO was not remapped above, the caller's object sees this change.
                        ShippingPickDTO.LOT_ATTR11 = "";
                        ShippingPickDTO.LOT_ATTR12 = "";
                        ShippingPickDTO.VENDOR_ID = "";
                    }
                }
            }
            // This search runs when isAllinv is true, when the probe found no rows, or when stock
            // fell short; it uses sqlWhere and the DTO as they now stand.
            if (!isallnum)
            {
                //查当前的物料库存
                resuDt = SearchInvData(ShippingPickDTO, v_shippItem, outBoundCommonMethod, owenrid, skuId, sqlWhere, unitycontext, WmsUoW);
                lstresult = outBoundCommonMethod.DataTableToList<ShippPickManualQueryDTO>(resuDt);
            }
            // Both paths end here, with the chosen rows shaped using the search parameters, the
            // header and the working line.
            skulist = SetshippingWhDetails(seachParameters, shippingInfo, v_shippItem, lstresult);
            return skulist;
        }
        /// <summary>
        /// 手工分配 聚产品    库存查询，分配条件
        /// </summary>
        /// <returns></returns>
        public List<ShippPickManualQueryDTO> SearchManualAllocatepg(string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters, string PskuClassId, string strSqlWhere, bool isAllinv)
        {
            // Follows the same steps and shortfall rule as SearchManualAllocatepp, except that it
            // redirects to the 瓶盖 class and builds the filter with SearchPgWhere.
            IWmsWorkContext unitycontext = UnityTool.GetUnityContainer();
            OutboundCommonMethod outBoundCommonMethod = unitycontext.Resolve<OutboundCommonMethod>();
            UnitOfWork<scmwmsContext> WmsUoW = unitycontext.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            List<ShippPickManualQueryDTO> skulist = new List<ShippPickManualQueryDTO>();
            DataTable resuDt;
            // As above, the header feeds only the final SetshippingWhDetails call, and lined must
            // parse as a decimal.
            shipping_transport shippingInfo = _repo.GetByID<shipping_transport>(shippingorderid);
            decimal lineidDec = decimal.Parse(lined);
            //查出订单的批
            _repo.GetByID<shipping_detail_lot>(shippingorderid, lineidDec);
            shipping_detail_udf shippingUDF = _repo.GetByID<shipping_detail_udf>(shippingorderid, lineidDec);
            var v_shippItems = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingorderid);
            //商品转换成物料，数量转换
            var v_shippItem = v_shippItems.Where(s => s.LINE_ID == lineidDec).FirstOrDefault();
            string owenrid = v_shippItem.OWNER_ID;
            string skuId = v_shippItem.SKU_ID;
            bool isallnum = false;
            string proLineId = shippingUDF.SOD_UDF4;
            var skuIds = v_shippItems.Select(s => s.SKU_ID).Distinct().ToList();
            var skuList = _repo.GetByQuery<sku>(s => s.OWNER_ID == owenrid && skuIds.Contains(s.SKU_ID));
            var skuclass = skuList.Where(q => q.SKU_ID == skuId)?.FirstOrDefault()?.SKU_CLASS_ID2;
            // Same early exit: a 聚葡萄糖 line yields an empty list without querying stock.
            if (skuclass == "聚葡萄糖")
            {
                return skulist;
            }
            else if (skuclass == "瓶盖")
            {
                string skupg = string.Empty;
                // The first 瓶盖 SKU among the order's SKUs is chosen when several exist.
                var skulist1 = skuList.Where(q => q.SKU_CLASS_ID2 == "瓶盖").ToList();
                if (!(skulist1.IsEmpty()))
                {
                    skupg     = skulist1.FirstOrDefault().SKU_ID;
                }
                
                if (string.IsNullOrEmpty(skupg))
                {
                    throw new BusinessException("订单无瓶盖商品不允许分配");
                }
                // The working line and the DTO are replaced by the first line carrying that SKU,
                // so edits to ShippingPickDTO no longer reach the caller's object.
                v_shippItem = v_shippItems.Where(s => s.SKU_ID == skupg).FirstOrDefault();
                skuId = v_shippItem.SKU_ID;
                proLineId = shippingUDF.SOD_UDF4;
                ShippingPickDTO = WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingPickDetailEditDTO>(v_shippItem);
            }
            List<ShippPickManualQueryDTO> lstresult = new List<ShippPickManualQueryDTO>();
            string sqlWhere = string.Empty;
            // The caller's filter is held for the second search only.
            if (!string.IsNullOrEmpty(strSqlWhere))
            {
                sqlWhere = strSqlWhere;
            }
            
            if (!isAllinv)
            {
                // SearchPgWhere receives sqlWhere by ref and may rewrite it before the filtered
                // search.
                SearchPgWhere( PskuClassId,  owenrid,  skuId,  proLineId, skuList, ShippingPickDTO , ref  sqlWhere);

                //查当前的物料库存
                resuDt = SearchInvData(ShippingPickDTO, v_shippItem, outBoundCommonMethod, owenrid, skuId, "", unitycontext, WmsUoW);
                lstresult = outBoundCommonMethod.DataTableToList<ShippPickManualQueryDTO>(resuDt);
                if (!lstresult.IsEmpty())
                {
                    //查出这个订单已经分配的原料
                    decimal allorderdqty = 0M;
                    List<int> ostatus = new List<int>
                    {
                        (int)CommonStatus.Cancelled,
                        (int)CommonStatus.Closed,
                    };
                    if (!string.IsNullOrEmpty(ShippingPickDTO.EXTERNAL_LOT))
                    {
                        // Counts picks from other MATERIALISSUE orders on the same external lot
                        // whose PICK_UDF4 differs from proLineId, excluding cancelled and closed
                        // orders.
                        var v_shippPick = _repo.GetQueryableByQuery<v_shipping_pick_list>(s => s.OWNER_ID == owenrid && s.SKU_ID == skuId && s.PICK_UDF4 != proLineId
                        && s.EXTERNAL_LOT == ShippingPickDTO.EXTERNAL_LOT && s.ORDER_TYPE_SC.ToUpper() == "MATERIALISSUE" && !ostatus.Contains(s.ORDER_STATUS_SC)).ToList();
                        if (!v_shippPick.IsEmpty())
                        {
                            var sorderIds = v_shippPick.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            var sodLineid = v_shippPick.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                            var v_shipd = _repo.GetQueryableByQuery<v_shipping_detail_list>(s => s.OWNER_ID == owenrid && s.SKU_ID == skuId && sorderIds.Contains(s.SHIPPING_ORDER_ID) && sodLineid.Contains(s.LINE_ID) && s.ORDER_TYPE_SC.ToUpper() == "MATERIALISSUE" && !ostatus.Contains(s.ORDER_STATUS_SC)).ToList();
                            if (!v_shipd.IsEmpty())
                            {
                                allorderdqty = CommonMethod.GetDecReduce(v_shipd.Sum(s => s.ORDER_QTY), v_shipd.Sum(s => s.ALLOCATED_QTY), v_shipd.Sum(s => s.PICKED_QTY), v_shipd.Sum(s => s.SHIPPED_QTY));
                            }
                        }
                    }
                    //查分配数量 分配数量==（订单数量-分配数量-拣货数量-出库数量）
                    decimal ordqty = CommonMethod.GetDecReduce(v_shippItem.ORDER_QTY, v_shippItem.ALLOCATED_QTY, v_shippItem.PICKED_QTY, v_shippItem.SHIPPED_QTY);
                    // The same rule applies: for example 100 available minus 30 competing minus 50
                    // outstanding leaves 20, so the unfiltered list is kept.
                    if (lstresult.Sum(s => s.AVAILABLE_QTY) - allorderdqty - ordqty > 0)
                    {
                        isallnum = true;
                        ShippingPickDTO.LOT_ATTR11 = "";
                        ShippingPickDTO.LOT_ATTR12 = "";
                        ShippingPickDTO.VENDOR_ID = "";
                    }
                }
            }
            // This runs with the possibly rewritten sqlWhere whenever the probe did not prove
            // enough stock, or when isAllinv is true.
            if (!isallnum)
            {
                //查当前的物料库存
                resuDt = SearchInvData(ShippingPickDTO, v_shippItem, outBoundCommonMethod, owenrid, skuId, sqlWhere, unitycontext, WmsUoW);
                lstresult = outBoundCommonMethod.DataTableToList<ShippPickManualQueryDTO>(resuDt);
            }
            skulist = SetshippingWhDetails(seachParameters, shippingInfo, v_shippItem, lstresult);
            return skulist;
        }
        /// <summary>
        /// Resolves the requested line's SKU among the owner's SKUs on the order and returns its
        /// SKU_CLASS_ID2, or null when no SKU master row matches.
        /// </summary>
        public string getSkuClass(string shippingorderid, string lined)
        {
            decimal lineidDec = decimal.Parse(lined);
            var v_shippItems = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingorderid);
            //商品转换成物料，数量转换
            var v_shippItem = v_shippItems.Where(s => s.LINE_ID == lineidDec).FirstOrDefault();
            string owenrid = v_shippItem.OWNER_ID;
            string skuId = v_shippItem.SKU_ID;
            var skuIds = v_shippItems.Select(s => s.SKU_ID).Distinct().ToList();
            var skuList = _repo.GetByQuery<sku>(s => s.OWNER_ID == owenrid && skuIds.Contains(s.SKU_ID));
            // FirstOrDefault plus the null-conditional operator turns a missing SKU row into a
            // null result instead of an exception.
            var skuclass = skuList.Where(q => q.SKU_ID == skuId);
            if (skuclass == null) return null;
            return skuclass.FirstOrDefault()?.SKU_CLASS_ID2;
        }
    }
}
