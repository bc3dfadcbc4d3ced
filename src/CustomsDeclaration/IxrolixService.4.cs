/*
 * Works out which storage locations a picker should handle now and next, using an ordered list of
 * stock-up detail rows, and scales a picked quantity by the SKU's pack quantity. FormatDatasByLoc
 * takes the list order as the route. It treats a row as unfinished while STOCKUP_QTY exceeds
 * PICKED_QTY, and goes back to the start of the list when nothing unfinished follows.
 * ConvertPackQty reads the owner and SKU from the shared _searchDto field, so that field must be
 * set before it is called.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Param;
using Quantum.FrameWorkCore.Util.Collections;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.IXROLIX;
using SCM.WMS7.DTO.ReceiveRequestOrder;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;
using System.Transactions;
using System.Collections.Generic;
using Quantum.FrameWorkCore.MapperEx;
using System.Linq.Expressions;
using FluentFTP;
using Quantum.FrameWorkCore.Util.Helper;
using Quantum.FrameWorkCore.Util.Models;
using Microsoft.AspNetCore.Http;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 跨关申报单Service
    /// </summary>
    public partial class IxrolixService
    {
        /// <summary>
        /// Returns the unfinished rows at the current location as Item1 and at the next location as
        /// Item2. Either list stays null when its location resolves to an empty or null string.
        /// </summary>
        private Tuple<List<ShippingStockupDetailQueryDTO>, List<ShippingStockupDetailQueryDTO>> FormatDatasByLoc(List<ShippingStockupDetailQueryDTO> datas, string loc)
        {
            var nextLoc = string.Empty;
            var nowLoc = string.Empty;
            List<ShippingStockupDetailQueryDTO> nowLocDatas = null;
            List<ShippingStockupDetailQueryDTO> nextLocDatas = null;
            // The scanned location must appear in datas, otherwise a business exception stops the
            // call.
            var checkDts = datas.Where(n => n.LOC == loc).ToList();
            if (!checkDts.Any())
            {
                throw new BusinessException("货位对应的备货信息不存在");
            }
            //扫描货位对应商品已完成
            if (!checkDts.Any(a => a.STOCKUP_QTY - a.PICKED_QTY > 0))
            {
                // Every row at the scanned location is picked, so the current location moves to
                // the first unfinished row after the scanned location's last row. For example,
                // with route A(done), B, C and A scanned, the current location becomes B.
                var lastDts = checkDts.Last();
                var endIndex = datas.IndexOf(lastDts);
                if (endIndex < datas.Count - 1)
                {
                    var unfinishs = datas.Skip(endIndex + 1).Where(w => w.STOCKUP_QTY - w.PICKED_QTY > 0).ToList();
                    if (unfinishs.Any())
                    {
                        nowLoc = unfinishs.First().LOC;
                    }
                    else
                    {
                        // No unfinished row follows, so the search restarts from the start of the
                        // list. The result is null when no row is unfinished anywhere.
                        nowLoc = datas.FirstOrDefault(f => f.STOCKUP_QTY - f.PICKED_QTY > 0)?.LOC;
                    }
                }
                else
                {
                    nowLoc = datas.First(f => f.STOCKUP_QTY - f.PICKED_QTY > 0).LOC;
                }
                // checkNow stays true unless an unfinished row is found after the current
                // location's last row. In that case the next location is the first unfinished row
                // in the whole list, which can be the current location itself.
                var checkNow = true;
                if (!string.IsNullOrWhiteSpace(nowLoc))
                {
                    var nmDts = datas.Where(w => w.LOC == nowLoc);
                    if (nmDts.Any())
                    {
                        var nowLast = nmDts.Last();
                        var nextIndex = datas.IndexOf(nowLast);
                        if (nextIndex < datas.Count - 1)
                        {
                            var unfinishs = datas.Skip(nextIndex + 1).Where(w => w.STOCKUP_QTY - w.PICKED_QTY > 0).ToList();
                            if (unfinishs.Any())
                            {
                                nextLoc = unfinishs.First().LOC;
                                checkNow = false;
                            }
                        }
                    }
                }
                if (checkNow)
                {
                    nextLoc = datas.First(f => f.STOCKUP_QTY - f.PICKED_QTY > 0).LOC;
                }
            }
            else
            {
                //扫描货位对应商品未完成
                var checkNext = true;
                // The scanned location still has work, so it stays current. With A(done), B, C and
                // C scanned, nothing follows C, so the next location goes back to B.
                nowLoc = checkDts.First().LOC;
                if (!string.IsNullOrWhiteSpace(nowLoc))
                {
                    var nmDts = datas.Where(w => w.LOC == nowLoc);
                    if (nmDts.Any())
                    {
                        var nowLast = nmDts.Last();
                        var nextIndex = datas.IndexOf(nowLast);
                        if (nextIndex < datas.Count - 1)
                        {
                            var unfinishs = datas.Skip(nextIndex + 1).Where(w => w.STOCKUP_QTY - w.PICKED_QTY > 0).ToList();
                            if (unfinishs.Any())
                            {
                                nextLoc = unfinishs.First().LOC;
                                checkNext = false;
                            }
                        }
                    }
                }
                if (checkNext)
                {
                    nextLoc = datas.First(f => f.STOCKUP_QTY - f.PICKED_QTY > 0).LOC;
                }
            }
            // Only rows still needing picking are returned for each location.
            if (!string.IsNullOrWhiteSpace(nowLoc))
            {
                nowLocDatas = datas.Where(w => w.LOC == nowLoc && (w.STOCKUP_QTY - w.PICKED_QTY) > 0).ToList();
            }
            if (!string.IsNullOrWhiteSpace(nextLoc))
            {
                nextLocDatas = datas.Where(w => w.LOC == nextLoc && (w.STOCKUP_QTY - w.PICKED_QTY) > 0).ToList();
            }
            return new Tuple<List<ShippingStockupDetailQueryDTO>, List<ShippingStockupDetailQueryDTO>>(nowLocDatas, nextLocDatas);
        }

        /// <summary>
        /// Multiplies pickQty by PACK_QTY from the SKU's level "3" pack detail. It uses a factor of
        /// 1 when the SKU has no PACK_ID or that quantity is null or zero. For example, PACK_QTY 12
        /// and pickQty 2 give 24.
        /// </summary>
        private decimal ConvertPackQty(decimal pickQty)
        {
            // The SKU is found by the composite key of owner id and SKU id, both taken from
            // _searchDto rather than from parameters.
            var skuData = _repo.GetByID<sku>(new object[] { _searchDto.OWNER_ID, _searchDto.SKU_ID });
            var qty = 1m;
            if (!string.IsNullOrEmpty(skuData.PACK_ID))
            {
                qty = _repo.Get<pack_detail>(q => q.PACK_ID == skuData.PACK_ID && q.PACK_LEVEL == "3", false).PACK_QTY.GetValueOrDefault();
                if (qty == 0)
                {
                    qty = 1;
                }
            }
            return qty * pickQty;
        }
    }
}
