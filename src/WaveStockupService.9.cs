/*
 * Lays out location-based stock-up work onto pallets. Each stock-up detail row is cut into chunks
 * no larger than the SKU rule's pallet quantity. Each chunk goes onto a pallet in the caller's
 * in-memory StockupPalletArrange list, and any remainder becomes a new detail row inserted through
 * the repository. Pallets are matched by customer, SKU and stock-up location; when none fits,
 * setStockupPalletArrange clones an existing pallet's limits, wave, customer and logical location
 * into a new one with a freshly generated container number. After all rows are handled, pallets
 * with zero volume or weight are dropped if more than one exists.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Autofac;
using SCM.WMS7.Model.Query;
using SCM.WMS7.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.PSO.Query;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.JsonEx;
using Microsoft.AspNetCore.Http;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 按托盘自动装车或者按库位领料
        /// </summary>
        /// <param name="wavetemp"></param>
        /// <param name="stockupPalletList"></param>
        /// <param name="custId"></param>
        /// <param name="orderstock"></param>
        private void RecStorageLocStockup(wave_template wavetemp,
            List<StockupPalletArrange> stockupPalletList,
            string custId,
            List<shipping_stockup_detail> orderstock)
        {
            // Divisor applied to case volumes built from LENGTH×WIDTH×HEIGHT; e.g. a 40×30×20 case
            // gives 24000, and 5 cases give 120000 / 1000000 = 0.12.
            int iOneNum = 1000000;
            //库位领料
            for (int i = 0; i < orderstock.Count; i++)
            {
                var qtyStockup = orderstock[i];
                // Starting LINE_ID for remainder rows split off this detail; it is
                // post-incremented at each split, so successive clones get consecutive numbers
                // from this value.
                decimal tempdetaline = getstockupDetailLineid(qtyStockup.SHIPPING_ORDER_ID, qtyStockup.ORDER_LINE_ID.GetDecValue());
                // Each pass places one chunk of the current row, then either ends or moves on to a
                // freshly inserted row holding what is left. With STOCKUP_QTY 250, pallet quantity
                // 100 and small-case PACK_QTY 10, the passes handle 100, 100 and 50, producing two
                // extra rows.
                while (true)
                {
                    sku oldsku = CacheMethod.GetSku(qtyStockup.SKU_OWNER_ID, qtyStockup.SKU_ID, _unity);

                    //取得最大箱规
                    pack_detail caseMax = CacheMethod.GetPackDetail(oldsku.PACK_ID, CommonConst.STOCK_NUM_6, _unity);
                    //奇零最小箱规
                    pack_detail caseMin = CacheMethod.GetPackDetail(oldsku.PACK_ID, CommonConst.STOCK_NUM_3, _unity);

                    //加上重量和体积
                    sku_rule oldskurule = CacheMethod.GetSkuRule(qtyStockup.SKU_OWNER_ID, qtyStockup.SKU_ID, _unity);

                    //根据库位备货数量计算出占用的小箱数量
                    decimal? caseQty = qtyStockup.STOCKUP_QTY / caseMin.PACK_QTY;
                    // Weight is the small-case count times the STOCK_NUM_6 pack's PACK_QTY, while
                    // volume uses the STOCK_NUM_3 pack's dimensions.
                    decimal? skuWgt = caseQty * caseMax.PACK_QTY;
                    decimal? skuVol = caseQty * (caseMin.LENGTH * caseMin.WIDTH * caseMin.HEIGHT);

                    //Pallet体积单位转化为立方厘米是1000000)
                    decimal? pallvol = skuVol / iOneNum;
                    pallvol = decimal.Round(pallvol.GetDecValue(), 6);

                    //选取PLT(为了让给定的数据一致，特意)
                    StockupPalletArrange rpleft = stockupPalletList.Where(s => s.CUSTOMER_ID == custId && s.SL_SKU_ID == qtyStockup.SKU_ID && s.SL_STOCKUP_LOC == qtyStockup.LOC && s.FULL != CommonConst.STRING_Y).FirstOrDefault();
                    //如果不存在PLT新生成pallet,加到pallet列表
                    if (rpleft == null)
                    {
                        // With no matching open pallet, the first pallet in the list serves as the
                        // template whose wave, customer, logical location and limits are copied.
                        // The new pallet is tagged with this SKU and location so later rows can
                        // find it.
                        if (rpleft == null && stockupPalletList.Count > 0)
                        {
                            rpleft = stockupPalletList[0];
                        }
                        StockupPalletArrange rpleftnew = setStockupPalletArrange(rpleft, qtyStockup.SKU_ID, qtyStockup.LOC);
                        stockupPalletList.Add(rpleftnew);
                        rpleft = rpleftnew;
                    }

                    //判断取得的出库PLT是否能满足发货要求剩余数量
                    if ((rpleft.PALLET_WEIGHT_LIMIT > decimal.Zero && rpleft.LPN_WEIGHT == rpleft.PALLET_WEIGHT_LIMIT)
                        || (rpleft.PALLET_VOLUME_LIMIT > decimal.Zero && rpleft.LPN_VOLUME == rpleft.PALLET_VOLUME_LIMIT))
                    {
                        //设置pallet的是否装满标志，把这个pallet加到列表，新生成一个pallet
                        rpleft.FULL = CommonConst.STRING_Y;
                        // A pallet whose weight or volume already equals a positive limit is
                        // closed and replaced by a fresh one; a limit of zero disables that check.
                        StockupPalletArrange rpleftdone = setStockupPalletArrange(rpleft, qtyStockup.SKU_ID, qtyStockup.LOC);
                        stockupPalletList.Add(rpleftdone);
                        rpleft = rpleftdone;
                    }
                    //托盘装载数
                    decimal? Qty = oldskurule.PALLET_QTY;
                    //判断库位备货数量（拆箱后的数量）是否小于托盘装载数
                    if (qtyStockup.STOCKUP_QTY >= Qty && Qty != null && Qty > decimal.Zero)
                    {
                        //和托盘装载数比较大的话：托盘装满
                        caseQty = Qty / caseMin.PACK_QTY;
                        // Caps the chunk at one pallet's quantity: with Qty 100 and PACK_QTY 10, a
                        // row of 250 gets caseQty 10 instead of 25, and weight and volume are
                        // recomputed for that chunk.
                        skuWgt = caseQty * caseMax.PACK_QTY;
                        skuVol = caseQty * (caseMin.LENGTH * caseMin.WIDTH * caseMin.HEIGHT);
                        pallvol = skuVol / iOneNum;
                        pallvol = decimal.Round(pallvol.GetDecValue(), 6);
                    }
                    // Taken before the branches below, which may switch rpleft to a new pallet and
                    // then refresh pltid.
                    string pltid = rpleft.TO_LPN_ID;
                    //当前PLT检查满载（重量，体积，Qty）
                    //从新设计上的一查询条件去PLT,采用新的处理方式
                    if (rpleft.LPN_VOLUME <= decimal.Zero && rpleft.LPN_WEIGHT <= decimal.Zero && rpleft.PALLET_QTY <= decimal.Zero && rpleft.FULL != CommonConst.STRING_Y)
                    {
                        // An untouched pallet takes the chunk's figures outright and is flagged
                        // full once its quantity reaches the SKU rule's pallet quantity.
                        rpleft.LPN_VOLUME = pallvol.GetDecValue();
                        rpleft.LPN_WEIGHT = skuWgt.GetDecValue();
                        rpleft.PALLET_QTY = CommonMethod.GetDecPlus(rpleft.PALLET_QTY, caseMin.PACK_QTY * caseQty);
                        if (rpleft.PALLET_QTY >= Qty && Qty != null)
                        {
                            rpleft.FULL = CommonConst.STRING_Y;
                        }
                    }
                    else if (Qty == rpleft.PALLET_QTY + (caseMin.PACK_QTY * caseQty))
                    {
                        //查询出来的托盘数量是否已经超量
                        rpleft.LPN_VOLUME = CommonMethod.GetDecPlus(rpleft.LPN_VOLUME, pallvol.GetDecValue());
                        // Reached when the pallet already holds goods and this chunk brings its
                        // quantity to exactly Qty; the chunk is added and the pallet closed.
                        rpleft.LPN_WEIGHT = CommonMethod.GetDecPlus(rpleft.LPN_WEIGHT, skuWgt.GetDecValue());
                        rpleft.PALLET_QTY = CommonMethod.GetDecPlus(rpleft.PALLET_QTY, caseMin.PACK_QTY * caseQty);
                        rpleft.FULL = CommonConst.STRING_Y;
                    }
                    else
                    {
                        //查询出来的托盘数量超量了需要分开用另外一个托盘来装
                        StockupPalletArrange rpleftdone = setStockupPalletArrange(rpleft, qtyStockup.SKU_ID, qtyStockup.LOC);
                        // Any other case, such as a partly loaded pallet that the chunk would not
                        // fill exactly, puts the chunk on a new pallet cloned from the current
                        // one. The row's TO_LPN_ID then points to that new pallet.
                        stockupPalletList.Add(rpleftdone);
                        rpleft = rpleftdone;
                        pltid = rpleft.TO_LPN_ID;
                        rpleft.LPN_VOLUME = pallvol.GetDecValue();
                        rpleft.LPN_WEIGHT = skuWgt.GetDecValue();
                        rpleft.PALLET_QTY = CommonMethod.GetDecPlus(rpleft.PALLET_QTY, caseMin.PACK_QTY * caseQty);
                        if (rpleft.PALLET_QTY >= Qty && Qty != null)
                        {
                            rpleft.FULL = CommonConst.STRING_Y;
                        }
                    }
                    //设置worktask 数量
                    decimal? left = qtyStockup.STOCKUP_QTY;
                    // Quantity placed in this pass, in the smallest unit; left keeps the row's
                    // full quantity so the remainder can be computed.
                    decimal? stockupQty = caseQty * caseMin.PACK_QTY;//领料 单位记录使用最小单位，但是页面显示标准单位

                    qtyStockup.STOCKUP_QTY = qtyStockup.STOCKUP_QTY >= stockupQty ? stockupQty : qtyStockup.STOCKUP_QTY;
                    qtyStockup.TO_LPN_ID = pltid;

                    //如果小于此数量记录
                    if (left > stockupQty)
                    {
                        //添加新的库位作业
                        shipping_stockup_detail newstockup = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(qtyStockup, false));
                        // The remainder row is a JSON round-trip copy of the current row, so it
                        // carries every other field, including the TO_LPN_ID just set, until the
                        // next pass overwrites it.
                        newstockup.STOCKUP_QTY = left - stockupQty;
                        // Post-increment: this clone gets the current value and the next clone
                        // gets one more.
                        newstockup.LINE_ID = tempdetaline++;
                        _repo.Insert(newstockup);
                        // The loop continues with the inserted copy as the current row, so the
                        // remainder is split the same way.
                        qtyStockup = newstockup;
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                // Only the row taken from orderstock is passed to Update here, and the unit of
                // work is committed once per input row.
                _repo.Update(orderstock[i]);
                _unitofWork.Commit(true);
            }
            //没有满载的托盘则删除掉
            if (stockupPalletList.Count > 1)
            {
                // Walks backwards so removing an entry does not shift indexes still to be visited;
                // with a single pallet nothing is removed, even if it is empty.
                for (int p = stockupPalletList.Count - 1; p >= 0; p--)
                {
                    // A pallet is dropped when either its volume or its weight is zero, e.g. one
                    // that never received a chunk.
                    if (stockupPalletList[p].LPN_VOLUME == decimal.Zero || stockupPalletList[p].LPN_WEIGHT == decimal.Zero)
                    {
                        stockupPalletList.Remove(stockupPalletList[p]);
                    }
                }
            }
        }

    /// <summary>
    /// 把当前托盘设置为满载处理,把重量和体积设置为满载的状态置为true防止出库单余量没有处理
    /// </summary>
    /// <param name="stockupPalletList">托盘列表内存</param>
    /// <param name="pallArr">托盘子任务内存</param>
    private void PalletFullMethod(List<StockupPalletArrange> stockupPalletList, StockupPalletArrange pallArr)
        {
            //把当前托盘设置为满载处理
            pallArr.LPN_VOLUME = CommonMethod.GetDecPlus(pallArr.LPN_VOLUME, decimal.Zero);
            pallArr.LPN_WEIGHT = CommonMethod.GetDecPlus(pallArr.LPN_WEIGHT, decimal.Zero);
            //把他设置成满载项,防止出库单数量余量没有被处理掉
            pallArr.FULL = CommonConst.STRING_Y;
            // The successor is cloned without a SKU or location, so its SL_SKU_ID and
            // SL_STOCKUP_LOC are empty strings.
            StockupPalletArrange newpallArr = setStockupPalletArrange(pallArr);
            stockupPalletList.Add(newpallArr);
        }

        /// <summary>
        /// 数量超过上限时逐个减少箱数，返回不超过上限的箱数
        /// </summary>
        /// <param name="caseqty">箱数</param>
        /// <param name="lpnqty">当前数量</param>
        /// <param name="limitqty">上限</param>
        /// <param name="oneVol">每箱的数量</param>
        /// <returns></returns>
        private decimal forupdteQty(decimal caseqty, decimal lpnqty, decimal limitqty, decimal oneVol)
        {
            // Removes one case at a time while the running quantity exceeds the limit. Example:
            // caseqty 5, lpnqty 130, limitqty 100 and oneVol 12 step through 118 and 4, 106 and 3,
            // then 94 and 2, so 2 is returned. If lpnqty already fits, caseqty comes back
            // unchanged.
            decimal iBoxQty = caseqty;
            if (lpnqty > limitqty)
            {
                lpnqty -= oneVol;
                iBoxQty = caseqty - decimal.One;
                iBoxQty = forupdteQty(iBoxQty, lpnqty, limitqty, oneVol);
            }

            return iBoxQty;
        }

        /// <summary>
        /// 设置生成的StockupPalletArrange信息，PalletFullMethod()
        /// </summary>
        /// <param name="oldpallArr"></param>
        /// <returns></returns>
        private StockupPalletArrange setStockupPalletArrange(StockupPalletArrange oldpallArr,
            string slskuid = "", string slstloc = "")
        {
            // Builds an empty, not-full pallet sharing the old pallet's wave, customer, logical
            // location and limits, with a new TO_LPN_ID from the SHIPPING_CONTAINER number
            // sequence; the SKU and location tags default to empty strings.
            StockupPalletArrange newpallArr = new StockupPalletArrange()
            {
                WAVE_ID = oldpallArr.WAVE_ID,
                CUSTOMER_ID = oldpallArr.CUSTOMER_ID,
                PALLET_WEIGHT_LIMIT = CommonMethod.GetDecValue(oldpallArr.PALLET_WEIGHT_LIMIT),
                PALLET_VOLUME_LIMIT = CommonMethod.GetDecValue(oldpallArr.PALLET_VOLUME_LIMIT),
                //单位化区逻辑库位的PK
                TO_LPN_ID = _genService.GenNextNumStr("SHIPPING_CONTAINER"),
                LOGICAL_LOC_PK = oldpallArr.LOGICAL_LOC_PK,
                LPN_VOLUME = decimal.Zero,//v1.1
                LPN_WEIGHT = decimal.Zero,//v1.1
                FULL = CommonConst.STRING_N,
                SL_SKU_ID = slskuid,
                SL_STOCKUP_LOC = slstloc
            };

            return newpallArr;
        }

        /// <summary>
        /// Applies the same cloning to an LPN arrangement: wave, logical location and weight and
        /// volume limits are copied, contents are zeroed, FULL is set to N, and TO_LPN_ID comes
        /// from the LPN_ID number sequence.
        /// </summary>
        private StockupLPNArrange setStockupLPNArrange(StockupLPNArrange oldpallArr)
        {
            StockupLPNArrange newpallArr = new StockupLPNArrange()
            {
                WAVE_ID = oldpallArr.WAVE_ID,
                LOGICAL_LOC_PK = oldpallArr.LOGICAL_LOC_PK,
                //单位化区逻辑库位的PK
                TO_LPN_ID = _genService.GenNextNumStr("LPN_ID"),
                LPN_WG_LIMIT = CommonMethod.GetDecValue(oldpallArr.LPN_WG_LIMIT),
                LPN_VOL_LIMIT = CommonMethod.GetDecValue(oldpallArr.LPN_VOL_LIMIT),
                LPN_VOL = decimal.Zero,
                LPN_WGT = decimal.Zero,//v1.1
                FULL = CommonConst.STRING_N
            };

            return newpallArr;
        }

    }
}
