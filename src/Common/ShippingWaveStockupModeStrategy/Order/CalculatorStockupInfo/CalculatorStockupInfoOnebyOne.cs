/*
 * Walks inventory groups in order and consumes one group per call. Each call skips empty groups,
 * sizes the take with CalculatorStockupQty, then spreads that quantity over the current group's
 * rows and adds it to the shared stockupUsedInvQtys. A group's available quantity is computed
 * once, on its first visit, as its total minus the usage already recorded for the same lot,
 * location, LPN and case, and is then cached in trackInvs.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DAO;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo
{
    /// <summary>
    /// 简单膨胀
    /// 1.当前索引，一次取当前索引的货，只有这个是完整库存，取的时候还需要看需求而定，没取多少，
    ///   这点Jalvavia 策略中添加了
    /// </summary>
    public class CalculatorStockupInfoOnebyOne : CalculatorStockupInfoAbstract
    {
        private int invIdex;
        private int currentTrackIndex;
        protected int InvIdex => invIdex;

        /// <summary>
        /// 获取可用库存键
        /// </summary>
        /// <param name="surplus">剩余订单需求量</param>
        /// <returns>可用库存</returns>
        public override StockupInvQtyInfo Calculator(decimal surplus)
        {
            if (invIdex >= this.trackInvGroups.Count) return null;

            var availQty = GetTrackInvQty(invIdex);
            // A group with zero or negative net quantity is skipped by recursing on the next
            // index.
            if (availQty <= decimal.Zero)
            {
                invIdex++;
                return Calculator(surplus);
            }

            var stockUpNum = CalculatorStockupQty(availQty, surplus);

            var invs = GetCurrentTrackInvs();
            decimal tempNum = stockUpNum;
            // Example: with rows A 4 and B 6 and 7 to take, A gives 4 and leaves 3, B gives 3, and
            // the loop stops; usage grows by 4 and 3.
            foreach (var item in invs)
            {
                decimal usedNum;
                if (item.Value >= tempNum)
                {
                    usedNum = tempNum; //部分用或全部用完该库存
                }
                else
                {
                    usedNum = item.Value; //整体用完该库存
                }
                tempNum = tempNum - usedNum;

                // GetTrackInvQty gave every row of the group a map entry. A null value means no
                // usage key existed yet for that row's location, so one is created and registered
                // once.
                var skuInvInof = this.trackInvAndUsedInvMap[item.Key];
                if (skuInvInof == null)
                {
                    skuInvInof = new InvKey()
                    {
                        LOT = item.Key.LOT,
                        LOC = item.Key.LOC,
                        LPN_ID = item.Key.LPN_ID,
                        CASE_ID = item.Key.CASE_ID
                    };
                    this.stockupUsedInvQtys.Add(skuInvInof, decimal.Zero);//这个使用了的库存只需要初始化一次对象即可
                    trackInvAndUsedInvMap[item.Key] = skuInvInof;//避免在一个批次中库存量不够，后续产生新订单用到同一个库存时
                                                                 //计算的库存量里面拿不到已经使用的库存量，因此要把库存量和已经被使用的一起保存起来
                }
                this.stockupUsedInvQtys[skuInvInof] += usedNum;

                if (tempNum == decimal.Zero)
                {
                    break;
                }
            }

            // Only one group is consumed per call, even when it falls short; any shortfall is left
            // for the next call.
            invIdex++;

            return new StockupInvQtyInfo()
            {
                Vinventory = invs.First().Key,
                StockupQty = stockUpNum
            };
        }

        /// <summary>
        /// 计算订单占用库存量
        /// </summary>
        /// <param name="availQty">可用库存量</param>
        /// <param name="surplus">订单剩余需求量</param>
        /// <returns></returns>
        protected virtual decimal CalculatorStockupQty(decimal availQty, decimal surplus)
        {
            // Example: 10 available and 6 needed gives 6, or 10 when IsWholeInvStockup is set; 4
            // available and 6 needed gives 4.
            if (availQty >= surplus)
            {
                if(options != null && options.IsWholeInvStockup)
                {
                    return availQty;
                }
                return surplus;
            }
            else
            { 
                return availQty;
            }
        }

        public override void Init(Dictionary<string, Dictionary<vinventory, decimal>> trackInvGroups)
        {
            base.Init(trackInvGroups);
            // Only invIdex is reset; currentTrackIndex keeps its old value until GetTrackInvQty
            // next sets it.
            invIdex = 0;
        }

        protected Dictionary<vinventory, decimal> GetCurrentTrackInvs()
        {
            // Throws until the current index has a computed entry, so GetTrackInvQty must run for
            // that index first.
            if (this.trackInvs.Count <= this.currentTrackIndex)
            {
                throw new ArgumentException("CurrentTrackIndex");
            }
            return this.trackInvs[currentTrackIndex].Item1;
        }

        protected List<decimal> GetAllTrackInvQty()
        {
            // Fills the cache for every group after the current one without moving the current
            // track index, so the returned list matches trackInvGroups position for position.
            if (InvIdex < this.trackInvGroups.Count - 1)
            {
                for (var i = InvIdex + 1; i < this.trackInvGroups.Count; i++)
                {
                    GetTrackInvQty(i, false);
                }
            }

            return trackInvs.Select(n => n.Item2).ToList();
        }

        /// <summary>
        /// 计算批次库存量
        /// </summary>
        /// <param name="index">库存批次索引</param>
        /// <param name="setCurrentIndex">设置为当前索引，因为每次是要顺序取库存，只有这次取的不是下一次需要取的，才设置，否则会找不到</param>
        /// <returns></returns>
        protected decimal GetTrackInvQty(int index, bool setCurrentIndex = true)
        {
            if (setCurrentIndex)
            {
                this.currentTrackIndex = index;
            }

            if (this.trackInvs.Count > index)
            {
                return this.trackInvs[index].Item2;
            }
            else
            {
                var skuInvs = this.trackInvGroups[index];
                decimal availQty = default;
                foreach (var item in skuInvs)
                { 
                    availQty += item.Value;
                    var inv = item.Key;
                    // Example: rows X 10 and Y 5, where X's lot, location, LPN and case already
                    // have 3 used, give 12. The lookup scans every usage key for each row.
                    var usedInv = this.stockupUsedInvQtys.Keys.FirstOrDefault(n => n.LOT == inv.LOT &&
                                            n.LOC == inv.LOC && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID);
                                            
                    if (usedInv != null)
                    {
                        availQty -= this.stockupUsedInvQtys[usedInv];
                    }
                    trackInvAndUsedInvMap.Add(item.Key, usedInv);
                }
                this.trackInvs.Add(new Tuple<Dictionary<vinventory, decimal>, decimal>(skuInvs, availQty));
                return availQty;
            }
        }
    }
}
