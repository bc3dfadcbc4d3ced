/*
 * Posts warehouse events for customs declaration (receipts, shipments, LPN and location transfers,
 * car-pool loads, SKU and customer master data) through Post. It writes the per-line verdicts in
 * each reply back into user-defined fields of the matching rows. Most methods read rows through
 * the shared uow, shape them into DTOs or anonymous objects, post them to a /Customs route, and
 * turn an invalid reply into Fail with the reply's code and message. Shipment events first resolve
 * an external order id and then hand it to ShippingMultiEvent, which chains up to three posts per
 * order. The stock-move pair works in order: InvMoveEditDetailMultiEvent builds and posts, and
 * InvMoveEditDetailEvent parses that reply to update the move rows.
 */
using Autofac.Core;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using Quantum.Applications.Services.Mapping;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Constraints;
using Quantum.FrameWorkCore.Infrastructure.DependencyInjection.Attributes;
using Quantum.FrameWorkCore.Logging;
using Quantum.Framework.Core.StandardLib.Log;
using Quantum.Framework.WebApp.Logging;
using Quantum.Framework.WebApp.MiddlewareRegister.ExceptionMiddlewares;
using SCM.Configration.IService;
using SCM.Configration.Model.Models;
using SCM.Log.IService;
using SCM.Log.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base.Output;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using View.Api.Contract.Log.IService;
using static Dapper.SqlMapper;
using System.Data.Common;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 关务service
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        #region 出口报关

        /// <summary>
        /// 收货
        /// </summary>
        /// <param name="receipt_id"></param>
        /// <param name="lpn_id"></param>
        /// <returns></returns>
        public async Task<Output> ReceiptProcessedEvent(string receipt_id, List<string> lpn_id)
        {
            // Wraps the single receipt id in a one-item list so the batch path does the post and
            // the write-back; its output is returned unchanged.
            var resopnse = await ReceiptClosedMultiEvent(new List<string> { receipt_id });
            return resopnse;

        }
        /// <summary>
        /// 批量收货
        /// </summary>
        /// <param name="receipt_id"></param>
        /// <returns></returns>
        public async Task<Output> ReceiptClosedMultiEvent(List<string> receipt_id)
        {
            // The ids travel under the key receipt_id, taken from the anonymous property name. A
            // reply that is not IsValid skips all write-back and yields Fail with the gateway's
            // code and message.
            var resopnse = await Post("/Customs/FormalGoodsIn", new { receipt_id });
            if (resopnse.IsValid)
            {
                // Data is read as a JSON array of SyncResult, one per order line, matched below by
                // ORDER_ID against the receipt id and ITEM_NO against the SKU.
                var result = DALVEREX.JsonHelper.JsonConvert.JsonTo<List<SyncResult>>(resopnse.Data);
                // Contains over the id list filters by membership, so every detail line of every
                // posted receipt is loaded, including lines the reply does not mention.
                var lstReceiptDetail = await uow.Find<receipt_detail>(m => receipt_id.Contains(m.RECEIPT_ID)).ToListAsync();
                if (lstReceiptDetail != null)
                {
                    lstReceiptDetail.ForEach(m =>
                    {
                        // For each line the last result with the same receipt and SKU wins. With
                        // results (R1, A, N) then (R1, A, Y), line R1/A gets UDF11 = Y. A line
                        // with no matching result gets null in both fields.
                        var detail = m.TransformUserDefined("UDF11", typeof(string));
                        detail.UDF11 = result.LastOrDefault(t => t.ORDER_ID == m.RECEIPT_ID && t.ITEM_NO == m.SKU_ID)?.IS_OK;

                        // UDF13 uses the same predicate as UDF11, so the error text comes from the
                        // same last matching result.
                        var detail1 = m.TransformUserDefined("UDF13", typeof(string));
                        detail1.UDF13 = result.LastOrDefault(t => t.ORDER_ID == m.RECEIPT_ID && t.ITEM_NO == m.SKU_ID)?.C_ERRMSG;
                    });
                }
                // Success carries the gateway's own code and message, so callers see the reply
                // text on both outcomes.
                return Success(resopnse.Code, resopnse.Message);
            }
            else
            {
                return Fail(resopnse.Code, resopnse.Message);
            }

        }

        /// <summary>
        /// 出货
        /// </summary>
        /// <param name="shipping_container_id"></param>
        /// <returns></returns>
        [Transaction]
        public async Task<Output> ShippingProcessedEvent(string shipping_container_id)
        {
            // Pairs each detail of the container with pick lines on the same PICK_ID and SKU_ID.
            // Only pick lines at Finished or later (but not Backorder) that moved from a non-empty
            // pick location to a different drop location are kept. A container with no such lines
            // yields an empty list.
            var lpnTransfers = await uow.Find<shipping_container_detail>(m => m.SHIPPING_CONTAINER_ID == shipping_container_id)
                .Join(uow.Find<pick_detail>(t => t.STATUS != PickDetailStatus.Backorder && t.STATUS >= PickDetailStatus.Finished && !string.IsNullOrEmpty(t.PICK_LOC) && t.PICK_LOC != t.DROP_LOC),
                        x => new { x.PICK_ID, x.SKU_ID },
                        y => new { y.PICK_ID, y.SKU_ID },
                        (m, n) => new { m, n })
                .Select(a => new { a.m, a.n })
                .ToListAsync();

            // Only the pick-detail half of each pair is handed on. This runs before the external
            // order id is resolved, so it happens even when the method later returns Fail.
            await ShippingPickDetailProcessedEvent(lpnTransfers.Select(a => a.n).ToList());

            string external_order_id = null;
            // The external order id is resolved in three steps. A container id starting with PB is
            // used as is. Otherwise a shipping order whose id equals the container id supplies
            // EXTERNAL_ORDER_ID. Failing that, the first shipping order reached through the
            // container's detail lines supplies it.
            if (shipping_container_id.StartsWith("PB"))
            {
                external_order_id = shipping_container_id;
            }
            else
            {
                var external = await uow.Find<shipping_order>(x => x.SHIPPING_ORDER_ID == shipping_container_id).FirstOrDefaultAsync();
                if (external != null)
                {
                    external_order_id = external.EXTERNAL_ORDER_ID;
                }
                else
                {
                    var externals = await uow.Find<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == shipping_container_id)
                        .Join(uow.Find<shipping_order>(),
                            x => x.SHIPPING_ORDER_ID,
                            y => y.SHIPPING_ORDER_ID,
                            (m, n) => new { m, n })
                        .Select(a => a.n).ToListAsync();
                    if (externals.Count > 0)
                    {
                        // When the details point at several shipping orders, only the first one's
                        // external id is taken; if that value is null, the check below returns
                        // Fail.
                        external_order_id = externals.Select(a => a.EXTERNAL_ORDER_ID).FirstOrDefault();
                        
                    }
                }
            }
            if(external_order_id == null)
            {
                // With no external id after all three steps, the flow stops here before any
                // customs post.
                return Fail("出单号不能为空");
            }
            var api = "/Customs/FormalGoodsOut";
            // Sends one DTO carrying only the resolved external order id, with the export route
            // passed explicitly.
            await ShippingMultiEvent(new List<ShippingIdDTO> { new ShippingIdDTO { ExTERNAL_ORDER_ID = external_order_id } }, api);
            return Success();
        }

        /// <summary>
        /// 转移
        /// </summary>
        /// <param name="lpn_ids"></param>
        /// <returns></returns>
        public async Task<Output> LpnTransferCompletedMultiEvent(List<string> lpn_ids)
        {
            // Only inventory transactions with FILE_TYPE API whose LPN is in the list count. Each
            // such row adds its own entry, so an LPN with two matching transactions is reported
            // twice.
            var transfers = await uow.Find<inv_trans>(m => m.FILE_TYPE == FileType.API && lpn_ids.Contains(m.LPN_ID)).ToListAsync();
            if (transfers.Any())
            {
                List<InvMoveLpnSkuInfoDTO> invMoves = new List<InvMoveLpnSkuInfoDTO>();
                foreach (var de in transfers)
                {
                    // Current stock for the LPN comes from vinventory; an LPN with no stock rows
                    // adds no entry.
                    var lpnInfo = await uow.Find<vinventory>(m => m.LPN_ID == de.LPN_ID).ToListAsync();
                    ///转移
                    if (lpnInfo.Any())
                    {
                        // Rows are grouped by SKU. For an LPN holding SKU A rows with available
                        // quantities 3 and 2 and on-hand quantities 5 and 4, the entry gets
                        // MOVE_QTY 5 and LPN_SKU_QTY 9. The owner is taken from the group's first
                        // row.
                        var invGroups = lpnInfo.GroupBy(m => m.SKU_ID).ToList();
                        List<InvMoveSkuInfoDTO> infos = new List<InvMoveSkuInfoDTO>();
                        foreach (var inv in invGroups)
                        {
                            var oInfo = inv.FirstOrDefault();
                            infos.Add(new InvMoveSkuInfoDTO { OWNER_ID = oInfo.OWNER_ID, SKU_ID = inv.Key, MOVE_QTY = inv.Sum(m => m.AVAILABLE_QTY),LPN_SKU_QTY = inv.Sum(m=>m.INV_QTY) });
                        }
                        invMoves.Add(new InvMoveLpnSkuInfoDTO
                        {
                            LPN_ID = de.LPN_ID,
                            SKU_INFO = infos
                        });
                    }
                }
                // When no LPN has stock rows, nothing is posted and Success is returned.
                if(invMoves.Count > 0)
                {
                    var resopnse = await Post("/Customs/GoodsStockTransfer", new
                    {
                        invMoves
                    });
                    if (!resopnse.IsValid)
                    {
                        // A rejected transfer is logged as a warning before Fail is returned with
                        // the gateway's code and message.
                        Warn(resopnse.Message);
                        return Fail(resopnse.Code, resopnse.Message);
                    }
                    return Success();
                }
                

            }
            return Success();
        }
        #endregion
        #region 进口报关
        /// <summary>
        /// 收货
        /// </summary>
        /// <param name="receipt_id"></param>
        /// <param name="lpn_id"></param>
        /// <returns></returns>
        public async Task<Output> ReceiptProcessedImportEvent(string receipt_id, List<string> lpn_id)
        {
            // Uses the same single-id wrapping as the export receipt event, routed through
            // ReceiptClosedMulti.
            var resopnse = await ReceiptClosedMulti(new List<string> { receipt_id });
            return resopnse;

        }
        /// <summary>
        ///收货多个关闭事件
        /// </summary>
        /// <param name="receipt_id"></param>
        /// <returns></returns>
        public async Task<Output> ReceiptClosedMulti(List<string> receipt_id)
        {
            // The body matches ReceiptClosedMultiEvent line for line: same route, same SyncResult
            // list, same last-match write of IS_OK into UDF11 and C_ERRMSG into UDF13.
            var resopnse = await Post("/Customs/FormalGoodsIn", new { receipt_id});
            if (resopnse.IsValid)
            {
                var result = DALVEREX.JsonHelper.JsonConvert.JsonTo<List<SyncResult>>(resopnse.Data);
                var lstReceiptDetail = await uow.Find<receipt_detail>(m=> receipt_id.Contains(m.RECEIPT_ID)).ToListAsync();
                if (lstReceiptDetail != null)
                {
                    lstReceiptDetail.ForEach(m =>
                    {
                        var detail = m.TransformUserDefined("UDF11", typeof(string));
                        detail.UDF11 = result.LastOrDefault(t => t.ORDER_ID == m.RECEIPT_ID && t.ITEM_NO == m.SKU_ID)?.IS_OK;

                        var detail1 = m.TransformUserDefined("UDF13", typeof(string));
                        detail1.UDF13 = result.LastOrDefault(t => t.ORDER_ID == m.RECEIPT_ID && t.ITEM_NO == m.SKU_ID)?.C_ERRMSG;
                    });
                }
                return Success(resopnse.Code, resopnse.Message);
            }
            else
            {
                return Fail(resopnse.Code, resopnse.Message);
            }
            
        }

        /// <summary>
        /// 出货
        /// </summary>
        /// <param name="shipping_container_id"></param>
        /// <returns></returns>
        [Transaction]
        public async Task<Output> ShippingProcessedImportEvent(string shipping_container_id)
        {
            
            // Applies the same pick-detail filter and join as the export shipment: only finished,
            // non-backordered pick lines that moved between two different non-empty locations are
            // passed on.
            var lpnTransfers =await uow.Find<shipping_container_detail>(m => m.SHIPPING_CONTAINER_ID == shipping_container_id)
                .Join(uow.Find<pick_detail>(t => t.STATUS != PickDetailStatus.Backorder && t.STATUS >= PickDetailStatus.Finished && !string.IsNullOrEmpty(t.PICK_LOC) && t.PICK_LOC != t.DROP_LOC),
                        x => new { x.PICK_ID, x.SKU_ID },
                        y => new { y.PICK_ID, y.SKU_ID },
                        (m, n) => new { m, n })
                .Select(a=>new { a.m,a.n})
                .ToListAsync();

            await ShippingPickDetailProcessedEvent(lpnTransfers.Select(a=>a.n).ToList());

            string apiUrl = null;
            string external_order_id = null;
            // External id resolution mirrors the export flow: a PB-prefixed container id, then a
            // shipping order with the same id, then the first order reached through the container
            // details.
            if (shipping_container_id.StartsWith("PB"))
            {
                external_order_id = shipping_container_id;
            }
            else
            {
                var external = await uow.Find<shipping_order>(x => x.SHIPPING_ORDER_ID == shipping_container_id).FirstOrDefaultAsync();
                if (external != null)
                {
                    external_order_id = external.EXTERNAL_ORDER_ID;
                }
                else
                {
                    var externals = await uow.Find<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == shipping_container_id)
                        .Join(uow.Find<shipping_order>(),
                            x => x.SHIPPING_ORDER_ID,
                            y => y.SHIPPING_ORDER_ID,
                            (m, n) => new { m, n })
                        .Select(a => a.n).ToListAsync();
                    if (externals.Count > 0)
                    {
                        external_order_id = externals.Select(a => a.EXTERNAL_ORDER_ID).FirstOrDefault();
                        
                    }
                }
            }

            // Unlike the export flow, a missing external id is also logged as an error before Fail
            // is returned.
            if (external_order_id is null)
            {
                Error("出单号为空不能报关");
                return Fail("出单号为空不能报关");
            }

            // The route depends on the external id. One starting with C, such as C1001, posts to
            // FormalGoodsOutZL; any other, such as S1001, posts to FormalGoodsOut.
            if(external_order_id.StartsWith("C"))
            {
                apiUrl = "/Customs/FormalGoodsOutZL";
            }
            else
            {
                apiUrl = "/Customs/FormalGoodsOut";
            }

            var api = apiUrl;
            await ShippingMultiEvent(new List<ShippingIdDTO> { new ShippingIdDTO { ExTERNAL_ORDER_ID=external_order_id } }, api);
            return Success();
        }


        /// <summary>
        /// 拣货单提交后调用
        /// </summary>
        /// <param name="shipping_order_ids"></param>
        /// <returns></returns>
        public async Task<Output> ShippingWaveStockupEvent(List<string> shipping_order_ids)
        {
            // Delegates to ShippingWaveStockup and returns its output unchanged.
            var res = await ShippingWaveStockup(shipping_order_ids);
             return res;
        }

        /// <summary>
        /// 批量出货
        /// </summary>
        /// <param name="list"></param>
        /// <param name="api"></param>
        /// <returns></returns>
        public async Task<Output> ShippingMultiEvent(List<ShippingIdDTO> list ,string api = null)
        {
            //通过出单号获取出库单号后完成单生报
            Output output = Success();
            // The DTOs are handled in turn, and output is reassigned for each one, so the returned
            // value reflects the last DTO. Each Fail carries the previous output's Data forward.
            foreach (var dto in list)
            {
                // A null route falls back to /Customs/FormalGoodsOut. Once set, that route is used
                // for every later DTO in the list.
                if (api is null)
                {
                    api = "/Customs/FormalGoodsOut";
                }
                var resopnse = await Post(api, new { externalOrderId = dto.ExTERNAL_ORDER_ID });
                string ZLPH2 = null;
                if (resopnse.IsValid)
                {
                    // Unlike the receipt flows, Data here is parsed as a single SyncResult for the
                    // whole external order.
                    var result = DALVEREX.JsonHelper.JsonConvert.JsonTo<SyncResult>(resopnse.Data);
                    var lstShippingOrder = await uow.Find<shipping_order>(m=>m.EXTERNAL_ORDER_ID== dto.ExTERNAL_ORDER_ID).ToListAsync();

                    // Every shipping order with this external id gets the same verdict. An IS_OK
                    // of N is stored as F, and any other value, null included, as Y. C_ERRMSG is
                    // stored as returned.
                    if (lstShippingOrder != null && lstShippingOrder.Count > 0)
                    {
                        lstShippingOrder.ForEach(m =>
                        {
                            var stock = m.TransformUserDefined("UDF11", typeof(string));
                            stock.UDF11 = result.IS_OK == "N" ? "F" : "Y";

                            var stock1 = m.TransformUserDefined("UDF13", typeof(string));
                            stock1.UDF13 = result.C_ERRMSG;
                        });
                        // ZLPH2 is kept only when at least one shipping order matched. Without a
                        // match it stays null and the load steps below are skipped.
                        ZLPH2 = result.ZLPH2;
                    }

                    output = Success(resopnse.Code, resopnse.Message);
                    // The load steps need both a load id on the DTO and a ZLPH2 from the reply. If
                    // either is missing, the DTO ends as Fail with the first reply's code and
                    // message, even though its shipping orders were already updated.
                    if (dto.LOAD_ID != null && ZLPH2 != null)
                    {
                        resopnse = await Post("/Customs/GetLogisticsInfo", new
                        {
                            loadId = dto.LOAD_ID,
                            zlph2 = ZLPH2
                        });
                        if (resopnse.IsValid)
                        {
                            // Every shipping container on the load gets UDF5 set to the ZLPH2
                            // value from the first reply.
                            var loadOrder = await uow.Find<shipping_container>(a => a.LOAD_ID == dto.LOAD_ID).ToListAsync();
                            if (loadOrder != null)
                            {
                                loadOrder.ForEach(m =>
                                {
                                    var lad = m.TransformUserDefined("UDF5", typeof(string));
                                    lad.UDF5 = ZLPH2;
                                });
                            }
                            output = Success(resopnse.Code, resopnse.Message);
                        }
                        else
                        {
                            output = Fail(resopnse.Code, resopnse.Message, output.Data);
                        }
                        //表头更新物流名称完成后再跟新状态
                        resopnse = await Post("/Customs/FormalGoodsOutComplete", new
                        {
                            loadId = dto.LOAD_ID
                        });
                        // The completion post runs whether or not the logistics post succeeded, so
                        // its outcome replaces the logistics result in output.
                        if (resopnse.IsValid)
                        {
                            // Data is parsed as a list. For each container on the load, UDF11
                            // takes IS_OK from the first result with ORDER_TYPE out and ORDER_ID
                            // equal to the container id. An empty list leaves UDF11 untouched.
                            List<SyncResult> ress = DALVEREX.JsonHelper.JsonConvert.JsonTo<List<SyncResult>>(resopnse.Data);
                            var loadOrders = await uow.Find<shipping_container>(a => a.LOAD_ID == dto.LOAD_ID).ToListAsync();
                            if (ress != null)
                            {
                                foreach (var m in loadOrders)
                                {
                                    var loads = m.TransformUserDefined("UDF11", typeof(string));
                                    if (ress.Count > 0)
                                    {
                                        loads.UDF11 = ress.FirstOrDefault(a => a.ORDER_TYPE == "out" && a.ORDER_ID == m.SHIPPING_CONTAINER_ID)?.IS_OK;
                                    }
                                }
                            }
                            output = Success(resopnse.Code, resopnse.Message);
                        }
                        else
                        {
                            output = Fail(resopnse.Code, resopnse.Message, output.Data);
                        }
                    }
                    else
                    {
                        output = Fail(resopnse.Code, resopnse.Message, output.Data);
                    }

                }
                else
                {
                    output = Fail(resopnse.Code, resopnse.Message, output.Data);
                }
            }

            return output;
        }

        /// <summary>
        /// 转移
        /// </summary>
        /// <param name="lpn_ids"></param>
        /// <returns></returns>
        public async Task<Output> LpnTransferCompletedImportEvent(List<string> lpn_ids)
        {
            // Uses the same transaction filter as the export transfer but sends less per SKU: no
            // owner and no LPN_SKU_QTY.
            var transfers = await uow.Find<inv_trans>(m => m.FILE_TYPE == FileType.API && lpn_ids.Contains(m.LPN_ID)).ToListAsync();
            if (transfers!=null && transfers.Count>0)
            {
                List<InvMoveLpnSkuInfoDTO> invMoves = new List<InvMoveLpnSkuInfoDTO>();
                foreach (var de in transfers)
                {
                    var lpnInfo = await uow.Find<vinventory>(m => m.LPN_ID == de.LPN_ID).ToListAsync();
                    ///转移
                    if (lpnInfo != null && lpnInfo.Count() > 0)
                    {
                        var invGroups = lpnInfo.GroupBy(m => m.SKU_ID).ToList();
                        List<InvMoveSkuInfoDTO> infos = new List<InvMoveSkuInfoDTO>();
                        foreach (var inv in invGroups)
                        {
                            // MOVE_QTY here is the summed on-hand INV_QTY, not available quantity:
                            // rows of 5 and 4 for SKU A give 9.
                            infos.Add(new InvMoveSkuInfoDTO { SKU_ID = inv.Key, MOVE_QTY = inv.Sum(m => m.INV_QTY) });
                        }
                        invMoves.Add(new InvMoveLpnSkuInfoDTO
                        {
                            LPN_ID = de.LPN_ID,
                            SKU_INFO = infos
                        });
                    }
                }

                if (invMoves.Count > 0)
                {
                    // A rejected post is reported as Fail with the gateway's code and message.
                    var resopnse = await Post("/Customs/GoodsStockTransfer", new
                    {
                        invMoves
                    });
                    if (!resopnse.IsValid)
                    {
                        Warn(resopnse.Message);
                        return Fail(resopnse.Code, resopnse.Message);
                    }

                    return Success();
                }



            }
            return Success();
        }

        #endregion



        /// <summary>
        /// Looks up a code_setting by CODE_NAME and wraps the first match in an Output.
        /// </summary>
        public  async Task<Output> GetCodeByName(string name)
        {
            var codeSetting = await uow.Find<code_setting>(x => x.CODE_NAME == name).FirstAsync();
            if (codeSetting == null)
                throw new WarnException();
            return Output.Create(codeSetting);
        }
    
        /// <summary>
        /// 库存移动
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        [Transaction]
        public async Task<Output> InvMoveEditDetailEvent(List<string> keys)
        {
            // The build-and-post step runs first. Its Data, a JSON list of SyncResult, drives the
            // write-back below. A rejected post returns Fail before any row is touched.
            var response = await InvMoveEditDetailMultiEvent(keys);
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            var result = DALVEREX.JsonHelper.JsonConvert.JsonTo<List<SyncResult>>(response.Data);
            foreach (var obj in keys)
            {
                // The header is loaded through a join with its detail rows, so it is found only if
                // the move has at least one detail. Its verdict comes from the last result whose
                // LPN_ID equals the move id.
                var moves = await uow.Find<inv_move>(m=>m.MOVE_ID == obj).Join(uow.Find<inv_move_detail>(), x => x.MOVE_ID, y => y.MOVE_ID, (m, n) => new { m,n })
                .Select(a=>a.m)
                .FirstOrDefaultAsync();
                ///表头
                {
                    var lpn = moves.TransformUserDefined("MOVE_UDF11", typeof(string));
                    lpn.MOVE_UDF11 = result.LastOrDefault(t => t.LPN_ID == moves.MOVE_ID)?.IS_OK;

                    var lpn1 = moves.TransformUserDefined("MOVE_UDF13", typeof(string));
                    lpn1.MOVE_UDF13 = result.LastOrDefault(t => t.LPN_ID == moves.MOVE_ID)?.C_ERRMSG;
                }
                // Only detail lines whose SKU, source location, source LPN and owner still match a
                // vinventory row are updated. A line matching several stock rows appears once per
                // matching row.
                var allDetails = await uow.Find<inv_move_detail>(m => m.MOVE_ID == obj).Join(uow.Find<vinventory>(),
                    x => new { x.SKU_ID, LOC = x.FROM_LOC, LPN_ID = x.FROM_LPN_ID, x.OWNER_ID }, y => new { y.SKU_ID, y.LOC, y.LPN_ID, y.OWNER_ID },
                    (m, n) => new { m, n })
                    .Select(a => a.m)
                    .ToListAsync();
                if (allDetails.Any())
                {
                    foreach (var item in allDetails)
                    {
                        var codDetail = item;
                        var lpn = codDetail.TransformUserDefined("MOVE_DETAIL_UDF11", typeof(string));
                        // IS_OK also requires FROM_LOC to match after trimming, so a detail
                        // location of ' A01 ' matches a result location of 'A01'. C_ERRMSG below
                        // matches on the move id alone, so it can come from a different result
                        // line than IS_OK.
                        lpn.MOVE_DETAIL_UDF11 = result.LastOrDefault(t => t.LPN_ID == codDetail.MOVE_ID && codDetail.FROM_LOC.Trim() == t.FROM_LOC.Trim())?.IS_OK;

                        var lpn1 = codDetail.TransformUserDefined("MOVE_DETAIL_UDF13", typeof(string));
                        lpn1.MOVE_DETAIL_UDF13 = result.LastOrDefault(t => t.LPN_ID == codDetail.MOVE_ID)?.C_ERRMSG;
                    }
                }
            }


            return Success();
        }

        /// <summary>
        /// 库存移动多个
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public async Task<Output> InvMoveEditDetailMultiEvent(List<string> keys)
        {
            // Builds one InvMoveDTO per key, in key order, then sends them all in a single post.
            List<InvMoveDTO> invMoves = new List<InvMoveDTO>();
            foreach (var obj in keys)
            {
                // Because of the join, a move with no detail rows counts as missing. The first
                // missing key returns Fail, and nothing is posted, even for keys already
                // collected.
                var moves = await uow.Find<inv_move>(m => m.MOVE_ID == obj).Join(uow.Find<inv_move_detail>(), x => x.MOVE_ID, y => y.MOVE_ID, (m, n) => new { m, n })
                                .Select(a => a.m)
                                .FirstOrDefaultAsync();
                if (moves != null)
                {
                    var allDetails = await uow.Find<inv_move_detail>(m => m.MOVE_ID == obj).ToListAsync();
                    if (allDetails.Any())
                    {
                        List<InvMoveDetailDTO> invMove = new List<InvMoveDetailDTO>();

                        foreach (var item in allDetails)
                        {
                            // Each detail becomes one line. Source and target lots map to the
                            // batches, LOT_ATTR07 to FACTORY_ORIGIN, LOT_ATTR03 and LOT_ATTR04 to
                            // the two seals, and the target LPN to CTNR_NBR.
                            invMove.Add(new InvMoveDetailDTO
                            {
                                ORDER_DETAIL_ID = item.MOVE_DETAIL_ID,
                                SKU_ID = item.SKU_ID,
                                NEW_QTY = item.MOVE_QTY,
                                FROM_BATCH = item.FROM_LOT,
                                TO_BATCH = item.TO_LOT,
                                NEW_WGT = item.NET_WGT,
                                QTY_UOM = item.UOM_ID,
                                FACTORY_ORIGIN = item.LOT_ATTR07,
                                CTNR_NBR = item.TO_LPN_ID,
                                LOC_ORIGIN = item.FROM_LOC,
                                LOC_NEW = item.TO_LOC,
                                SEAL1 = item.LOT_ATTR03,
                                SEAL2 = item.LOT_ATTR04

                            });
                        }
                        // The owner fills both ATTR1 and CUSTOMER. ORDER_TYPE is the move id
                        // behind a fixed prefix, so move M001 gives 移拣_M001.
                        invMoves.Add(new InvMoveDTO
                        {
                            ORDER_ID = moves.MOVE_ID,
                            ATTR1 = moves.OWNER_ID,
                            DELIVERY_TERM = moves.MOVE_UDF2,
                            CUSTOMER = moves.OWNER_ID,
                            START_DATE = moves.CREATED_DATE,
                            ORDER_TYPE = $"移拣_{moves.MOVE_ID}",
                            ATTR2 = moves.MOVE_UDF1,
                            MOD_ID = moves.MOVE_UDF9,
                            LAST_MOD_DATE = moves.MODIFIED_DATE,
                            DETAILS = invMove
                        });
                    }
                }
                else
                {
                    Warn($"移拣单号{obj}不存在");
                    return Fail($"移拣单号{obj}不存在");
                }
            }

            if (invMoves.Count > 0)
            {
                var resopnse = await Post("/Customs/StockTransfer", new
                {
                   invMoves
                });
                if (!resopnse.IsValid)
                {
                    return Fail(resopnse.Code, resopnse.Message);
                }
                else
                {
                    // The gateway's Data is passed through so InvMoveEditDetailEvent can parse the
                    // per-line results.
                    return Success(resopnse.Data);
                }
            }
            // An empty key list posts nothing and returns Success with no Data.
            return Success();
        }
        #region 拼车单回传
        /// <summary>
        /// 出货装车
        /// </summary>
        /// <param name="load_id"></param>
        /// <param name="ZLPH"></param>
        /// <returns></returns>
        public async Task<Output> ShippingContainerLoadCompleteEvent(string load_id,string ZLPH)
        {
            // Sends the load id with the ZLPH value under the key zlphId. On success the reply's
            // Data is dropped and a plain Success is returned.
            var response = await Post("/Customs/FormalCarPool", new
            {
                loadId = load_id,
                zlphId = ZLPH
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }
        #region 单证
        /// <summary>
        /// 正式清单生成结束后操作
        /// </summary>
        /// <param name="load_ids"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolClosedCompletedEvent(List<string> load_ids)
        {
            // Like the other car-pool callbacks that follow, this posts the load id list as
            // loadIds and reports only whether the gateway accepted it.
            var response = await Post("/Customs/CarPool01CloseCallback", new
            {
                loadIds = load_ids,
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }

        /// <summary>
        /// 更改海关状态回传泛微
        /// </summary>
        /// <param name="load_ids"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolUpdateStatus(List<string> load_ids)
        {
            // A rejection keeps the gateway's code and message; an accepted reply's Data is not
            // returned.
            var response = await Post("/Customs/CarPoolUpdateStatus", new
            {
                loadIds = load_ids
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }
        /// <summary>
        /// 回传报关金额
        /// </summary>
        /// <param name="load_ids"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolUpdateReportAmount(List<string> load_ids)
        {
            // Uses the same loadIds shape and the same accept-or-Fail handling as the status
            // callback above.
            var response = await Post("/Customs/CarPoolUpdateReportAmount", new
            {
                loadIds = load_ids
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }
        /// <summary>
        /// 回传状态
        /// </summary>
        /// <param name="load_ids"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolUpdateMaiDanZhuangTai(List<string> load_ids)
        {
            var response = await Post("/Customs/CarPoolUpdateMaiDanZhuangTai", new
            {
                loadIds = load_ids
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }
        /// <summary>
        /// 实际换汇金额
        /// </summary>
        /// <param name="load_ids"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolUpdatejSJHHJE(List<string> load_ids)
        {
            var response = await Post("/Customs/CarPoolUpdatejSJHHJE", new
            {
                loadIds = load_ids
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }

        #endregion
        #endregion

        #region 
        /// <summary>
        /// 装箱回传
        /// </summary>
        /// <param name="load_id"></param>
        /// <returns></returns>
        public async Task<Output> ShippingContainerPackCompleteEvent(string load_id)
        {
            // Sends a single load id under loadId; a rejection is returned as Fail with the
            // gateway's code and message.
            var response = await Post("/Customs/ShippingContainerPackCompleteEvent", new
            {
                loadId = load_id
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }
        /// <summary>
        /// 拼车单平衡回传泛微
        /// </summary>
        /// <param name="load_ids"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolBalanceCompletedEvent(List<string> load_ids)
        {
            // This route is CarPoolBalanceCompleted, while the next method posts to
            // CarPoolBalanceComplete; the two names differ only by the trailing d.
            var response = await Post("/Customs/CarPoolBalanceCompleted", new
            {
                loadIds = load_ids
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }
        /// <summary>
        /// 预平衡回传
        /// </summary>
        /// <param name="load_ids"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolBalanceCompleteEvent(List<string> load_ids)
        {
            // Posts the same loadIds shape as the balance-completed callback, but to the
            // CarPoolBalanceComplete route.
            var response = await Post("/Customs/CarPoolBalanceComplete", new
            {
                loadIds = load_ids
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }

            return Success();
        }
        #endregion

        #region 基础资料同步事件

        /// <summary>
        /// SKU资料多个同步事件
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public async Task<Output> SKUEditMultiEvent(List<string> keys)
        {
            // All SKUs are collected before one post. The first unknown SKU id returns Fail and
            // nothing is sent; an empty key list posts an empty array.
            List<ItemParameter> skus = new List<ItemParameter>();
            foreach (var m in keys)
            {
                var sku = await uow.Find<sku>(c => c.SKU_ID == m).FirstOrDefaultAsync();
                if (sku == null)
                {
                    return Fail("SKU不存在");
                }
                else
                {
                    // Customs attributes come from user-defined slots read through AttService:
                    // UDF4 code, UDF1 description, UDF2 for both UNIT and UNIT_OR, UDF7 price,
                    // UDF5 brand and UDF11 HS code. Weights and dimensions go through ToString,
                    // which follows the current culture. The CIQ fields and ITEM_UP are sent as
                    // empty strings.
                    skus.Add(new ItemParameter
                    {
                        ITEM_NO = sku.SKU_ID,
                        CLIENT_CD = sku.OWNER_ID,
                        ITEM_CODE = sku.AttService.Get("UDF4"),
                        ITEM_NAME = sku.DESCR_C,
                        ITEM_NAME_EN = sku.DESCR_E,
                        ITEM_DESC = sku.AttService.Get("UDF1"),
                        UNIT = sku.AttService.Get("UDF2"),
                        NW = sku.STD_NET_WGT.ToString(),
                        GW = sku.STD_GROSS_WGT.ToString(),
                        LENGTH = sku.LENGTH.ToString(),
                        WIDTH = sku.WIDTH.ToString(),
                        HEIGHT = sku.HEIGHT.ToString(),
                        PRICE = sku.AttService.Get("UDF7"),
                        BRAND = sku.AttService.Get("UDF5"),
                        HS_CODE = sku.AttService.Get("UDF11"),
                        ITEM_UP = "",
                        UNIT_OR = sku.AttService.Get("UDF2"),
                        CIQ_CODE = "",
                        UNIT_CIQ = "",
                        PRICE_CIQ = ""
                    });
                }
            }
            var response = await Post("/Customs/SkuSync", new
            {
                skus
            });
            if (!response.IsValid)
            {
                Warn(response.Message);
                return Fail(response.Code, response.Message);
            }
            return Success();
        }
        /// <summary>
        /// 客户资料多个同步事件
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public async Task<Output> CustomerMultiEvent(List<string> keys)
        {
            List<CustomerParameter> customers = new List<CustomerParameter>();
            // Every customer is sent with the data of one fixed owner, I01. If that owner row is
            // absent, the method fails before reading any customer.
            var owner = await uow.Find<owner>(a => a.OWNER_ID == "I01").FirstOrDefaultAsync();
            if (owner == null)
            {
                return Fail("业主不存在");
            }
            foreach (var m in keys)
            {
                // The first unknown customer id aborts the batch with Fail, and nothing is posted.
                var customer = await uow.Find<customer>(c => c.CUSTOMER_ID == m).FirstOrDefaultAsync();
                if (customer == null)
                {
                    return Fail("客户不存在");
                }
                else
                {
                    customers.Add(new CustomerParameter
                    {
                        CLIENT_CD = owner.OWNER_ID,
                        CLIENT_CODING = owner.AttService.Get("UDF5"),
                        CLIENT_NAME = owner.DESCR_C,
                        CLIENT_ENAME = owner.DESCR_E,
                        CLIENT_IE_TYPE = owner.AttService.Get("UDF4"),
                        CUS_CD = customer.CUSTOMER_ID,
                        CUS_CODING = customer.AttService.Get("UDF11"),
                        CUS_NAME = customer.DESCR_C,
                        CUS_ENAME = customer.DESCR_E
                    });
                };

            }
            var response = await Post("/Customs/CustomerSync", new
            {
                customers
            });
            if (!response.IsValid)
            {
                Warn(response.Message);
                return Fail(response.Code, response.Message);
            }
            return Success();
        }
        #endregion

        #region 查询报关正负面清单信息
        /// <summary>
        /// 查询mqc报关进口清单
        /// </summary>
        /// <param name="external_order_ids"></param>
        /// <returns></returns>
        public async Task<Output> GoodsMenu(string external_order_ids)
        {
            // A null or empty id returns the Warn result without posting.
            if (string.IsNullOrEmpty(external_order_ids))
            {
                return Warn("参数为空");
            };

            // The package number and check type are always sent empty, so the query goes by
            // external order id alone.
            var response = await Post("/Customs/GoodsMenu", new
            {
                externalOrderId = external_order_ids,
                packageNo = "",
                partialCheckType = ""
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            // Only acceptance is reported; the reply's Data is not returned to the caller.
            return Success();
        }


        /// <summary>
        /// 查询mqc报关出口清单
        /// </summary>
        /// <param name="external_order_ids"></param>
        /// <returns></returns>
        public async Task<Output> GoodsTakeMenu(string external_order_ids)
        {
            if (string.IsNullOrEmpty(external_order_ids))
            {
                return Warn("参数为空");
            };

            // Property names become the posted keys, so this route receives ExternalOrderIds and
            // PartialCheckType with capital first letters, unlike the externalOrderId key sent by
            // GoodsMenu.
            var response = await Post("/Customs/GoodsTakeMenu", new
            {
                ExternalOrderIds = external_order_ids,
                packageNo = "",
                taxNumber = "",
                PartialCheckType = ""
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            return Success();
        }
        #endregion

        #region 小票回传泛微

        /// <summary>
        /// 小票信息同步泛微
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public async Task<Output> SyncToCustomInfo(List<string> keys)
        {
            // Declaration rows are chosen by REF_LINE_ID. Ids with no row are skipped, and when
            // nothing matches an empty infos list is still posted.
            var customerInfos = await uow.Find<customer_declaration_info>(x => keys.Contains(x.REF_LINE_ID)).ToListAsync();

            // Only these four fields are projected, and their names become the JSON keys of each
            // entry.
            var infos = customerInfos.Select(j => new { EXTERNAL_ID = j.EXTERNAL_ID, PUT_ORDER = j.PUT_ORDER, SHIPPING_ID = j.SHIPPING_ID, SHIPPING_REQUEST_TIME = j.SHIPPING_REQUEST_TIME }).ToList();
            //发送指令给下板流程
            var response = await Post("/Customs/putOrderResult", new
            {
                infos
            });

            if (!response.IsValid)
            {
                Warn(response.Message);
                return Fail(response.Code, response.Message);
            }
            return Success();
        }
        #endregion

        #region 报文查询
        /// <summary>
        /// 查询装箱单表头
        /// </summary>
        /// <param name="load_id"></param>
        /// <returns></returns>
        public async Task<Output> GetPackHeadInformation(LoadOrderQueryDTO load_id)
        {
            // The projection initializer names the posted property LOAD_ID after the DTO member.
            // Unlike the sync methods, these query methods return the gateway's Data with its code
            // and message.
            var response = await Post("/Customs/LedgerVisitor", new
            {
                load_id.LOAD_ID
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            return Success(response.Code, response.Message, response.Data);
        }
        /// <summary>
        /// 查询成品下单入库装箱单表体
        /// </summary>
        /// <param name="produceQueryDTO"></param>
        /// <returns></returns>
        public async Task<Output> GetPackBodyInformation(ProduceQueryDTO produceQueryDTO)
        {
            // The four filters are forwarded as given, with no check for empty values.
            var response = await Post("/Customs/GetOutStockList", new
            {
                SkuId = produceQueryDTO.SkuId,
                ItemName = produceQueryDTO.ItemName,
                LPN_ID = produceQueryDTO.LPN_ID,
                LOAD_ID = produceQueryDTO.LOAD_ID
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            return Success(response.Code, response.Message, response.Data);
        }

        /// <summary>
        /// 查询组装入库清单表头
        /// </summary>
        /// <param name="LOAD_ID"></param>
        /// <returns></returns>
        public async Task<Output> GetInList(string LOAD_ID)
        {
            // The argument name LOAD_ID becomes the posted key, and the reply's Data is passed
            // back on success.
            var response = await Post("/Customs/InLedgerVisitor", new
            {
                LOAD_ID
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            return Success(response.Code, response.Message, response.Data);
        }

        /// <summary>
        /// 查询入库清单表体
        /// </summary>
        /// <param name="SkuId"></param>
        /// <param name="LPN_ID"></param>
        /// <returns></returns>
        public async Task<Output> GetInStockList(string SkuId,string LPN_ID)
        {
            // Both filters are posted under their parameter names; the reply's Data is returned
            // unchanged on success.
            var response = await Post("/Customs/GetInStockList", new
            {
                SkuId,
                LPN_ID
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            return Success(response.Code, response.Message, response.Data);
        }
        #endregion

        #region 储运公司型通关作业

        /// <summary>
        /// 上传拼车单到泉州（回执回调）
        /// </summary>
        /// <param name="load_id"></param>
        /// <returns></returns>
        public async Task<Output> CarPoolUpload(string load_id)
        {
            // The id is posted under the key load_id, not loadId as in the car-pool callbacks
            // above.
            var response = await Post("/Customs/CarPoolUpload", new
            {
                load_id
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            return Success();
        }
        /// <summary>
        /// 拼车单平衡发送报文(废弃了)，改为：装车完成的时候自动发送
        /// </summary>
        /// <param name="load_id"></param>
        /// <param name="isBalance"></param>
        /// <returns></returns>
        [Obsolete]
        public async Task<Output> CarPoolBalance(string load_id, string isBalance = "Y")
        {
            // This method posts to the /PELDEREN route rather than /Customs, and isBalance
            // defaults to Y.
            var response = await Post("/PELDEREN/CarPoolBalance", new
            {
                loadId = load_id,
                isBalance = isBalance
            });
            if (!response.IsValid)
            {
                return Fail(response.Code, response.Message);
            }
            // On success the reply's Data is parsed into BalanceResponseDTO and returned as the
            // output's payload.
            var result = DALVEREX.JsonHelper.JsonConvert.JsonTo<BalanceResponseDTO>(response.Data);

            return Success(result);
        }
        #endregion
    }
}
