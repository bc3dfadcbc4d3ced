/*
 * Nested helper classes for this service that hold captured state and expose matching predicates
 * and small routines over it. The callers assign the public fields first, because every member
 * reads them. StockupAllocationContext turns available inventory into pick lines for stockup
 * details, then runs the allocation processor followed by the pick processor.
 * ReceiptSummaryContext and ReceiptGroupContext carry preloaded receipt, SKU, pack and LPN lists
 * into ReceiptSkuContext, which builds per-SKU summary rows for a receipt group. The remaining
 * classes compare a captured detail, DTO or code against candidate records by their key columns.
 */
using Autofac;
using AutoMapper;
using MySqlConnector;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFCore.QueryBuilder;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http.Headers;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// Shares inventory, order lines and processors across repeated AllocateStockupDetail calls
        /// and one ExecuteAllocationAndPick call; both read only these fields.
        /// </summary>
        private sealed class StockupAllocationContext
        {
            /// <summary>
            /// Inventory rows whose AVAILABLE_QTY is reduced in place during allocation, so a later
            /// stockup detail for the same SKU sees only what is left.
            /// </summary>
            public List<vinventory> invDatas;
            /// <summary>
            /// Output list that collects every pick line created by AllocateStockupDetail.
            /// </summary>
            public List<ShippingPickDetailQueryDTO> shippingAllPicks;
            public AllocationProcessor allocationProc;
            public string shippingOrderId;
            public PickProcessor pickProc;
            public StockupProcessor stockupProcessor;
            public List<shipping_order_detail> orderDetailList;
            /// <summary>
            /// Data handed to the allocation processor in ExecuteAllocationAndPick.
            /// </summary>
            public List<ShippingPickDetailQueryDTO> pickDetails;

            /// <summary>
            /// Fills a stockup detail's open quantity greedily from the matching inventory rows in
            /// list order. Example: STOCKUP_QTY 10 and PICKED_QTY 3 give a need of 7. With rows of
            /// 5, 0 and 4 available, the first row yields a pick of 5 (row goes to 0, need to 2)
            /// and the second is skipped. The third yields a pick of 2 (row goes to 2, need to 0),
            /// and the loop then stops.
            /// </summary>
            internal void AllocateStockupDetail(SCM.WMS7.Model.Models.shipping_stockup_detail su)
            {
                // The order line whose LINE_ID equals the stockup's ORDER_LINE_ID supplies the
                // base fields of every pick created below.
                var od = orderDetailList.FirstOrDefault(d => d.LINE_ID == su.ORDER_LINE_ID);
                // Open quantity is planned stockup minus what is already picked.
                decimal? needStockupQty = su.STOCKUP_QTY.Value - su.PICKED_QTY;
                var suip = invDatas.FindAll(d => d.SKU_ID == su.SKU_ID);
                var suipdto = AutoMapperTool.Map<SCM.WMS7.Model.Models.shipping_stockup_detail, SCM.WMS7.DTO.Api.ShippingWaveStockupDTO>(su);

                if (suip.Any())
                {
                    foreach (var p in suip)
                    {
                        // Rows with nothing available produce no pick line.
                        if (p.AVAILABLE_QTY == 0) continue;
                        if (needStockupQty <= 0) break;
                        // Each pick starts from the order line and is overlaid with the inventory
                        // row by Extend. It is then reset to New with all counters zeroed, so only
                        // ALLOCATED_QTY set below carries the quantity.
                        var newPick = AutoMapperTool.Map<shipping_order_detail, ShippingPickDetailQueryDTO>(od);
                        newPick.Extend(p);
                        newPick.ORDER_STATUS_SC = OrderStatus.New.ToString();
                        newPick.ALLOCATED_QTY = 0;
                        newPick.PICKED_QTY = 0;
                        newPick.SHIPPED_QTY = 0;
                        newPick.REVIEWED_QTY = 0;
                        newPick.STOCKUP_QTY = 0;

                        //!! 注意：因为这里是库存量转换为拣货数量的转换，故是拣货数量=库存数量,二者总是相。
                        if (needStockupQty >= p.AVAILABLE_QTY)
                        {
                            // The row cannot more than cover the need, so it is used up entirely
                            // and the need shrinks by its amount.
                            newPick.ALLOCATED_QTY = p.AVAILABLE_QTY.Value;
                            needStockupQty -= p.AVAILABLE_QTY;
                            p.AVAILABLE_QTY = 0;
                        }
                        else
                        {
                            // The row covers the rest of the need, so only that much is taken and
                            // the remainder stays in invDatas for later details.
                            newPick.ALLOCATED_QTY = needStockupQty.Value;
                            p.AVAILABLE_QTY -= newPick.ALLOCATED_QTY;
                            needStockupQty = 0;
                        }

                        suipdto.PICKED_QTY = newPick.ALLOCATED_QTY;

                        // Location, case and LPN come from the inventory row, so the pick points
                        // at where the stock was taken; the sync flag starts as "N".
                        newPick.EDI_SYNC_FLG = "N";
                        newPick.ORDER_LINE_ID = su.ORDER_LINE_ID.Value;
                        newPick.TO_CASE_ID = p.CASE_ID;
                        newPick.TO_LPN_ID = p.LPN_ID;
                        newPick.LOC = p.LOC;

                        shippingAllPicks.Add(newPick);
                    }
                }
            }

            /// <summary>
            /// Order matters: allocation must run first, because the pick processor consumes
            /// allocationProc.PickDetails, which that run produces. The stockups are given to the
            /// pick processor before its data and its run.
            /// </summary>
            internal void ExecuteAllocationAndPick()
            {
                allocationProc.SetProcessData(pickDetails);
                allocationProc.Exceute(shippingOrderId);

                pickProc.SetStockups(stockupProcessor.ToShippingWaveStockup(stockupProcessor.GetStockups()));
                pickProc.SetProcessData(allocationProc.PickDetails);
                pickProc.Exceute(shippingOrderId);
            }
        }

        /// <summary>
        /// Predicates that compare candidate records with the captured receipt detail line.
        /// </summary>
        private sealed class ReceiptDetailContext
        {
            public SCM.WMS7.Model.Models.v_receipt_detail_list itemDetail;

            /// <summary>
            /// Matches UDF rows of the same receipt and line whose RD_UDF12 is anything other than
            /// "Y", null included.
            /// </summary>
            internal bool IsUnsyncedDetailUdf(SCM.WMS7.Model.Models.receipt_detail_udf a)
            {
                return a.LINE_ID == itemDetail.LINE_ID && a.RECEIPT_ID == itemDetail.RECEIPT_ID && a.RD_UDF12 != "Y";
            }

            internal bool IsSameReceipt(SCM.WMS7.Model.Models.v_receipt_list a)
            {
                return a.RECEIPT_ID == itemDetail.RECEIPT_ID;
            }

            internal bool IsSameSkuMaterial(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameOrderType(YN_ORDER_TYPE a)
            {
                // Matches on the receipt's type code.
                return a.ORDER_TYPE == itemDetail.RECEIPT_TYPE_SC;
            }
        }

        private sealed class MaterialCostCreateContext
        {
            public List<string> types;
            public SCM.WMS7.DTO.Edit.SkuMaterialCostCreateDTO data;
            public string skuStart;
            public List<string> shippingOrderIds;
            public List<string> skuids;
            public List<string> modeids;

            /// <summary>
            /// True only for shippings in shippingOrderIds that have a non-empty transport mode.
            /// </summary>
            internal bool IsShippingWithTransportMode(SCM.WMS7.Model.Models.v_shipping_list a)
            {
                return shippingOrderIds.Contains(a.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(a.TRANSPORT_MODE_ID);
            }
        }

        /// <summary>
        /// Predicates that compare candidate records with the captured shipping detail line; the
        /// nine transport-mode predicates have identical bodies.
        /// </summary>
        private sealed class ShippingDetailContext
        {
            public SCM.WMS7.Model.Models.v_shipping_detail_list itemDetail;

            internal bool IsSameSkuMaterial(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameShipping(SCM.WMS7.Model.Models.v_shipping_list a)
            {
                return a.SHIPPING_ORDER_ID == itemDetail.SHIPPING_ORDER_ID;
            }

            internal bool IsSameOrderLine(SCM.WMS7.Model.Models.shipping_order_detail a)
            {
                // Requires both the shipping order id and the line id to match.
                return a.SHIPPING_ORDER_ID == itemDetail.SHIPPING_ORDER_ID && a.LINE_ID == itemDetail.LINE_ID;
            }

            internal bool IsSameTransportMode1(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode2(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode3(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode4(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode5(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode6(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode7(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode8(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameTransportMode9(SCM.WMS7.Model.Models.sku_transport_mode a)
            {
                return a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID;
            }

            internal bool IsSameOrderType(YN_ORDER_TYPE a)
            {
                return a.ORDER_TYPE == itemDetail.ORDER_TYPE_SC;
            }
        }

        /// <summary>
        /// Predicates against the captured adjustment line. The SKU checks need both SKU_ID and
        /// OWNER_ID, while the SKU material checks compare SKU_ID only. The adjustment checks
        /// compare ADJ_ID.
        /// </summary>
        private sealed class AdjustmentDetailContext
        {
            public SCM.WMS7.Model.Models.inv_adj_detail itemDetail;

            internal bool IsSameSku1(WMS7.Model.Models.sku a)
            {
                return a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID;
            }

            internal bool IsSameSku2(WMS7.Model.Models.sku a)
            {
                return a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID;
            }

            internal bool IsSameSku3(WMS7.Model.Models.sku a)
            {
                return a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID;
            }

            internal bool IsSameSku4(WMS7.Model.Models.sku a)
            {
                return a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID;
            }

            internal bool IsSameSku5(WMS7.Model.Models.sku a)
            {
                return a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID;
            }

            internal bool IsSameSku6(WMS7.Model.Models.sku a)
            {
                return a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID;
            }

            internal bool IsSameSkuMaterial1(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSku7(WMS7.Model.Models.sku a)
            {
                return a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID;
            }

            internal bool IsSameSkuMaterial2(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameAdjustment1(SCM.WMS7.Model.Models.inv_adj a)
            {
                return a.ADJ_ID == itemDetail.ADJ_ID;
            }

            internal bool IsSameSkuMaterial3(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial4(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial5(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial6(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial7(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial8(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial9(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial10(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameSkuMaterial11(SCM.WMS7.Model.Models.sku_material a)
            {
                return a.SKU_ID == itemDetail.SKU_ID;
            }

            internal bool IsSameAdjustment2(SCM.WMS7.Model.Models.inv_adj a)
            {
                return a.ADJ_ID == itemDetail.ADJ_ID;
            }

            internal bool IsSameAdjustment3(SCM.WMS7.Model.Models.inv_adj a)
            {
                return a.ADJ_ID == itemDetail.ADJ_ID;
            }
        }

        /// <summary>
        /// One WMS order id and line id pair is compared against receipt, shipping or adjustment
        /// keys, depending on which predicate the caller uses.
        /// </summary>
        private sealed class MaterialCostEditContext
        {
            public SCM.WMS7.DTO.Edit.SkuMaterialCostEditDTO skuMaterialCost;

            internal bool IsSameReceiptUdf(WMS7.Model.Models.receipt_detail_udf a)
            {
                return a.RECEIPT_ID == skuMaterialCost.WMS_ORDER_ID && a.LINE_ID == skuMaterialCost.WMS_LINE_ID;
            }

            internal bool IsSameShippingUdf(WMS7.Model.Models.shipping_detail_udf a)
            {
                return a.SHIPPING_ORDER_ID == skuMaterialCost.WMS_ORDER_ID && a.LINE_ID == skuMaterialCost.WMS_LINE_ID;
            }

            internal bool IsSameAdjustmentDetail(WMS7.Model.Models.inv_adj_detail a)
            {
                return a.ADJ_ID == skuMaterialCost.WMS_ORDER_ID && a.LINE_ID == skuMaterialCost.WMS_LINE_ID;
            }
        }

        private sealed class SkuCodeContext
        {
            public string cpCode;
            public string cxCode;
            public IEnumerable<string> skuIDs;

            internal bool ContainsCxCode(string d)
            {
                // Ordinal, case-sensitive substring test. cxCode must be set first, since
                // string.Contains throws on a null argument.
                return d.Contains(cxCode);
            }
        }



        /// <summary>
        /// Preloaded lists shared through ReceiptGroupContext with ReceiptSkuContext. owner gives
        /// access to the service's repository, and operationdetail selects the "WMSH" branch in
        /// CollectReceiptSkus.
        /// </summary>
        private sealed class ReceiptSummaryContext
        {
            public List<string> receiptids;
            public List<string> skuIds;
            public List<string> packIds;
            public List<WMS7.Model.Models.receipt_detail> receiptdetails;
            public DALBEDEXService owner;
            public List<WMS7.Model.Models.receipt_detail_lpn> mtdetails;
            public List<WMS7.Model.Models.sku> skuList;
            public List<WMS7.Model.Models.pack_detail> packDetails;
            public string operationdetail;
        }

        private sealed class ReceiptFilterContext
        {
            public DateTime lastTime;
            public List<int> receiptStatus;
            public List<int> ptStatus;

            internal bool IsIncluded(WMS7.Model.Models.v_receipt_list a)
            {
                // Receipts of any type other than ProductReceipt, a null type included, always
                // pass. A ProductReceipt passes only if it was created after lastTime and either
                // its receipt status or its PT status is in the lists. Example: a ProductReceipt
                // created before lastTime is excluded whatever its status.
                return a.RECEIPT_TYPE_SC != "ProductReceipt" || (a.RECEIPT_TYPE_SC == "ProductReceipt" && a.CREATED_DATE > lastTime && (receiptStatus.Contains(a.RECEIPT_STATUS_SC) || ptStatus.Contains(a.PT_STATUS_SC)));
            }
        }

        /// <summary>
        /// item's key is dynamic, so RECEIPT_TYPE_SC, RECEIPT_ID and WAREHOUSE_REF are bound at run
        /// time; a key without them throws a RuntimeBinderException when read.
        /// </summary>
        private sealed class ReceiptGroupContext
        {
            public ReceiptSummaryContext summary;
            public IGrouping<dynamic, WMS7.Model.Models.v_receipt_list> item;

            internal bool IsSameReceiptType(SCM.WMS7.Model.Models.sys_code_detail d)
            {
                return d.SYS_CODE == item.Key.RECEIPT_TYPE_SC;
            }

            internal bool IsSameReceipt1(WMS7.Model.Models.v_receipt_list d)
            {
                return d.RECEIPT_ID == item.Key.RECEIPT_ID;
            }

            internal bool IsSameReceipt2(WMS7.Model.Models.v_receipt_list d)
            {
                return d.RECEIPT_ID == item.Key.RECEIPT_ID;
            }
        }

        /// <summary>
        /// detailCount and skus accumulate over successive CollectReceiptSkus calls for the
        /// receipts of one group.
        /// </summary>
        private sealed class ReceiptSkuContext
        {
            public ReceiptGroupContext group;
            public int detailCount;
            public List<object> skus;
            public string udf1;

            internal void CollectReceiptSkus(WMS7.Model.Models.v_receipt_list d)
            {
                var details = group.summary.receiptdetails.FindAll(p => p.RECEIPT_ID == d.RECEIPT_ID);
                // Adds this receipt's detail count to the running total for the group.
                detailCount += details == null ? 0 : details.Count;

                // Receipt id, type and warehouse reference come from the group key, not from d.
                string receiptTypeSc = group.item.Key.RECEIPT_TYPE_SC;
                string receiptId = group.item.Key.RECEIPT_ID;
                string warehouseRef = group.item.Key.WAREHOUSE_REF;

                // A ProductReceipt under "WMSH" yields one row for the SKU named by WAREHOUSE_REF,
                // with LINE_ID 0 and BOX_QTY 0. Its quantities are summed across every line of
                // that SKU in the receipt. If the reference is empty or no such SKU exists,
                // nothing is added, because the else branch is not reached.
                if (receiptTypeSc == "ProductReceipt" && group.summary.operationdetail == "WMSH")
                {
                    if (!string.IsNullOrEmpty(warehouseRef))
                    {
                        // Queries the repository on each call, unlike the other branch, which uses
                        // the preloaded skuList.
                        var skuinfo = group.summary.owner._repo.Get<WMS7.Model.Models.sku>(p => p.SKU_ID == warehouseRef);
                        if (skuinfo != null)
                        {
                            skus.Add(new
                            {
                                skuinfo.SKU_ID,
                                skuinfo.SKU_NAME,
                                LINE_ID = 0,
                                RECEIPT_ID = receiptId,
                                EXPECTED_QTY = details?.FindAll(p => p.SKU_ID == skuinfo.SKU_ID)?.Sum(p => p.EXPECTED_QTY),
                                BOX_QTY = 0,
                                PALLETIZED_QTY = group.summary.mtdetails?.FindAll(p => p.SKU_ID == skuinfo.SKU_ID && p.RECEIPT_ID == d.RECEIPT_ID)?.Sum(p => p.PALLETIZED_QTY)
                            });
                            return;
                        }
                    }
                }
                else if (details != null && details.Count > 0)
                {
                    // One row per distinct SKU, line and owner of this receipt's details.
                    foreach (var skuItem in details.GroupBy(a => new { a.SKU_ID, a.RECEIPT_ID, a.LINE_ID, a.OWNER_ID }).OrderByDescending(c => c.Key.RECEIPT_ID))
                    {
                        var skuinfo = group.summary.skuList.Where(p => p.SKU_ID == skuItem.Key.SKU_ID).FirstOrDefault();
                        // Pack quantity of the SKU's pack, or null when no pack detail matches.
                        decimal? caseQty = group.summary.packDetails.Where(p => p.PACK_ID == skuinfo.PACK_ID).FirstOrDefault()?.PACK_QTY;
                        // Remaining need for this line is expected minus palletized. If mtdetails
                        // is null, the whole difference is null.
                        decimal? needQty = details?.FindAll(p => p.SKU_ID == skuinfo.SKU_ID && p.LINE_ID == skuItem.Key.LINE_ID && p.RECEIPT_ID == skuItem.Key.RECEIPT_ID)?.Sum(p => p.EXPECTED_QTY) -
                                group.summary.mtdetails?.FindAll(p => p.SKU_ID == skuinfo.SKU_ID && p.RECEIPT_LINE_ID == skuItem.Key.LINE_ID && p.RECEIPT_ID == skuItem.Key.RECEIPT_ID)?.Sum(p => p.PALLETIZED_QTY);

                        // A null or negative remainder becomes 0.
                        if (!(needQty > 0)) needQty = 0;

                        int boxCount = 0;
                        // Box count is the smaller of need and pack quantity, truncated to int.
                        // Example: need 25 and pack 12 give 12, and need 7.5 gives 7. A null pack
                        // quantity makes the comparison false, so the need is used.
                        if (needQty >= caseQty) boxCount = (int)caseQty.Value;
                        else boxCount = (int)needQty.Value;

                        skus.Add(new
                        {
                            skuinfo.SKU_ID,
                            skuinfo.SKU_NAME,
                            skuItem.Key.LINE_ID,
                            RECEIPT_ID = receiptId,
                            EXPECTED_QTY = details?.FindAll(p => p.SKU_ID == skuinfo.SKU_ID && p.LINE_ID == skuItem.Key.LINE_ID && p.RECEIPT_ID == skuItem.Key.RECEIPT_ID)?.Sum(p => p.EXPECTED_QTY),
                            BOX_QTY = boxCount,
                            PALLETIZED_QTY = group.summary.mtdetails.FindAll(p => p.SKU_ID == skuItem.Key.SKU_ID && p.RECEIPT_ID == skuItem.Key.RECEIPT_ID).Sum(p => p.PALLETIZED_QTY)
                        });
                    }
                }
            }

            internal bool IsMatchingWarehouse(SCM.RoleManage.DTO.WHConfigListQueryDTO d)
            {
                // A warehouse config matches if either its logic code or its logic organisation
                // code equals udf1.
                return d.LOGIC_CODE == udf1 || d.LOGIC_ORZ_CODE == udf1;
            }
        }

        private sealed class ReceiptContext
        {
            public WMS7.Model.Models.v_receipt_list d;

            internal bool IsSameReceipt(WMS7.Model.Models.receipt_detail p)
            {
                return p.RECEIPT_ID == d.RECEIPT_ID;
            }
        }

        private sealed class ReceiptSkuMatchContext
        {
            public WMS7.Model.Models.sku skuinfo;
            public ReceiptContext receipt;

            /// <summary>
            /// Matches on SKU only. IsSameSkuLpn below also restricts to the receipt through the
            /// nested ReceiptContext, so receipt must be set before it is used.
            /// </summary>
            internal bool IsSameSku(WMS7.Model.Models.receipt_detail p)
            {
                return p.SKU_ID == skuinfo.SKU_ID;
            }

            internal bool IsSameSkuLpn(WMS7.Model.Models.receipt_detail_lpn p)
            {
                return p.SKU_ID == skuinfo.SKU_ID && p.RECEIPT_ID == receipt.d.RECEIPT_ID;
            }
        }

        private sealed class ReceiptSkuGroupContext
        {
            public IGrouping<dynamic, WMS7.Model.Models.receipt_detail> skuItem;
        }
    }
}
