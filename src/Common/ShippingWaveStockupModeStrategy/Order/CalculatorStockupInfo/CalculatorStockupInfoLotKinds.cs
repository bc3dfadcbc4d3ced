/*
 * Changes the one-by-one quantity rule once an order has drawn from SHIPPING_LOT_KINDS_QTY - 1
 * groups. From then on, a short current group makes it look ahead for a group that alone covers
 * the remaining need.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Common;
using SCM.WMS7.Common.ShippingStockup;
using SCM.WMS7.DAO;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo
{
    /// <summary>
    /// 货主存储的可配件种类数会影响库存剩余量计算
    /// 1.当货主可配件种类数存在，该货主当前可配件种类计数小于种类数，当前库存够
    /// 2.用需求量 与 将来所有库存进行匹配，寻找可以满足需求，取多少？  --- 取 QTY或者需求量，看需求够不够
    /// </summary>
    public class CalculatorStockupInfoLotKinds : CalculatorStockupInfoOnebyOne
    {
        private int usedInvIndex;

        protected override decimal CalculatorStockupQty(decimal availQty, decimal surplus)
        {
            bool matched = false;

            // Example: with a limit of 2 and one group already taken (usedInvIndex 1), a current
            // group of 3 and a need of 5 fail both tests (2 < 2 and 3 >= 5), so a covering group
            // is searched for.
            if ((usedInvIndex + 1 < Customer.SHIPPING_LOT_KINDS_QTY) || availQty >= surplus)
            {
                matched = true;
            }

            int matchedIndex = -1;
            if (!matched)
            {
                //当前库存够，剩余的不匹配，找个匹配的
                matchedIndex = GetAllTrackInvQty().FindIndex(InvIdex, n => n >= surplus);
            }

            // GetTrackInvQty moves the current track index to the match, so Calculator draws from
            // that group; usedInvIndex is not increased on this path.
            if (matchedIndex > -1)
            {
                return base.CalculatorStockupQty(GetTrackInvQty(matchedIndex), surplus);//按父类的取出所有剩余所有, 换一个数据匹配
            }

            usedInvIndex++;
            return base.CalculatorStockupQty(availQty, surplus);//对父类的方法来说，判断了 availQty >= surplus 肯定是够的，直接返回需求量了
        }
    }
}
