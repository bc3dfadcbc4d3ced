/*
 * Filters a caller's SKU list down to the SKUs that actually appear on the detail rows of given
 * warehouse documents, with a document-type code picking the detail table. The single static
 * method resolves a CrudRepositoryBase from the work context and runs one or two queries,
 * depending on the type and the optional LPN arguments. It returns distinct SKU ids. An
 * unrecognized type returns an empty list without querying, while a recognized type with no
 * matching rows is logged and raised as a BusinessException, so known types give either a
 * non-empty list or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.EntityDwh;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp.RestApi;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        //获取有效明细
        public static List<string> GetSkuDataByOrderList(string ordertype, List<string> skuIds, List<string> orderIds, string lpnId,string toLpnId, IWmsWorkContext unity)
        {
            // The repository is resolved from the supplied context on every call.
            var crudService = unity.Resolve<CrudRepositoryBase>();
            // Every recognized case assigns this; only the default case returns before the
            // empty-result check below.
            List<string> skuDataIds = null;
            switch (ordertype)
            {
                case "IN":
                    // Each order id may be either the internal or the external receipt id, so
                    // callers can pass either kind.
                    skuDataIds = crudService.GetByQuery<receipt_detail>(q => (orderIds.Contains(q.RECEIPT_ID)|| orderIds.Contains(q.EXTERNAL_RECEIPT_ID))  && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "QA":
                    skuDataIds = crudService.GetByQuery<qc_detail>(q => (orderIds.Contains(q.QC_ID)|| orderIds.Contains(q.RECEIPT_ID)) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "OT"://出库交接单
                    // Outbound filters are tried in order: lpnId first, then toLpnId, then the
                    // order lines; when both LPN ids are set, toLpnId is ignored.
                    if (!string.IsNullOrEmpty(lpnId))
                    {
                        var queryStr = new LambdaExpContainer<shipping_pick_detail>(n => skuIds.Contains(n.SKU_ID)
                        && n.LPN_ID == lpnId);
                        // With an empty orderIds list this step is skipped, so the query is
                        // limited only by SKU and LPN, unlike the order-line branch, where an
                        // empty list matches nothing.
                        if (orderIds.Count > 0)
                        {
                            queryStr.Contains("SHIPPING_ORDER_ID", orderIds);
                        }
                        skuDataIds = crudService.GetQueryableByQuery<shipping_pick_detail>(queryStr.GetExpression(), false).Select(s => s.SKU_ID).Distinct().ToList();
                    }
                    else if (!string.IsNullOrEmpty(toLpnId))
                    {
                        var queryStr = new LambdaExpContainer<shipping_pick_detail>(n => skuIds.Contains(n.SKU_ID)
                        && n.TO_LPN_ID == toLpnId);
                        if (orderIds.Count > 0)
                        {
                            queryStr.Contains("SHIPPING_ORDER_ID", orderIds);
                        }
                        skuDataIds = crudService.GetQueryableByQuery<shipping_pick_detail>(queryStr.GetExpression(), false).Select(s => s.SKU_ID).Distinct().ToList();
                    }
                    else
                    {
                        // Without any LPN argument the SKUs come from the order lines, matched by
                        // internal or external order id.
                        skuDataIds = crudService.GetByQuery<shipping_order_detail>(q => (orderIds.Contains(q.SHIPPING_ORDER_ID) || orderIds.Contains(q.EXTERNAL_ORDER_ID) ) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();

                    }
                    break;
                case "SD":
                    // Stock-up details only have a target-LPN variant; lpnId is not consulted for
                    // this type.
                    if (!string.IsNullOrEmpty(toLpnId))
                    {
                        var queryStr = new LambdaExpContainer<shipping_stockup_detail>(n=>skuIds.Contains(n.SKU_ID) 
                        && n.TO_LPN_ID == toLpnId);
                        // As in the outbound branch, an empty orderIds list leaves the target-LPN
                        // query unrestricted by order.
                        if (orderIds.Count > 0)
                        {
                            queryStr.Contains("SHIPPING_ORDER_ID", orderIds);
                        }
                        skuDataIds = crudService.GetQueryableByQuery<shipping_stockup_detail>(queryStr.GetExpression(), false).Select(s => s.SKU_ID).Distinct().ToList();
                    }
                    else
                    {
                        skuDataIds = crudService.GetByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    }
                    break;
                case "WAVE":
                    // Waves are resolved in two steps: the wave ids give wave_detail rows, whose
                    // shipping order ids then filter the order lines; for example, wave W1
                    // covering orders S1 and S2 yields the requested SKUs found on S1 or S2.
                    List<wave_detail> wavequeryAbout = crudService.GetByQuery<wave_detail>(q => orderIds.Contains(q.WAVE_ID), true, false);
                    var shippingorderids = wavequeryAbout.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    skuDataIds = crudService.GetByQuery<shipping_order_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "MOVE":
                    skuDataIds = crudService.GetByQuery<inv_move_detail>(q => orderIds.Contains(q.MOVE_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "TR":
                    skuDataIds = crudService.GetByQuery<inv_transfer_detail>(q => orderIds.Contains(q.TRANSFER_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "OTR":
                    skuDataIds = crudService.GetByQuery<inv_otransfer_detail>(q => orderIds.Contains(q.OTRANSFER_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "COUNT":
                    skuDataIds = crudService.GetByQuery<inv_count_detail>(q => orderIds.Contains(q.INVCOUNT_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "CONTAINER":
                    skuDataIds = crudService.GetByQuery<shipping_container_detail>(q => orderIds.Contains(q.SHIPPING_CONTAINER_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;

                case "LOAD"://发运通知明细
                    skuDataIds = crudService.GetByQuery<load_order_detail>(q => orderIds.Contains(q.LOAD_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "BOM":
                    // For this type, orderIds carries the owner id in its first element; an empty
                    // list makes First() throw before any query runs.
                    var ownerId = orderIds.First();
                    skuDataIds = crudService.GetByQuery<bom>(q => ownerId == q.OWNER_ID && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                case "SAMPLING":
                    // Sampling tasks are resolved to their containers first, and the SKUs are then
                    // read from those containers' details.
                    var samplingContainerIds = crudService.GetQueryableByQuery<sampling_container_task>(q => orderIds.Contains(q.SAMPLING_TASK_ID), false).Select(s => s.SAMPLING_CONTAINER_ID).Distinct().ToList();
                    skuDataIds = crudService.GetByQuery<sampling_container_detail>(q => samplingContainerIds.Contains(q.SAMPLING_CONTAINER_ID) && skuIds.Contains(q.SKU_ID), true, false).Select(s => s.SKU_ID).Distinct().ToList();
                    break;
                default:
                    // Unknown type codes fall through to an empty list, with no query, log entry
                    // or exception.
                    return new List<string>();
            }
            // Zero matches is treated as a business error, not as an empty result, so callers
            // never receive an empty list for a known type.
            if (skuDataIds == null || skuDataIds.Count <= 0)
            {
                // The log records the type, orders and SKUs that failed to match, because the
                // exception message below carries only a resource text.
                LogEx.LogInfo($"类型：{ordertype}，订单：{string.Join(",", orderIds)}，货品{string.Join(",", skuIds)}，未匹配到明细信息");
                throw new BusinessException(C.R("Common_000031"));
            }
            return skuDataIds;
        }
    }

}
