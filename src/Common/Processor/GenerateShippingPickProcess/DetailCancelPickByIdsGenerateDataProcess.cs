/*
 * Computes how much picked quantity to cancel on each of a set of pick lines chosen by ID for one
 * shipping order. Init stores the order ID, the pick IDs and an optional quantity. CalcPickedQty
 * takes the lines from GetPicks and, when no quantity was given, uses their whole picked total. It
 * then fills the lines greedily in the order they are returned, capping each at its PICKED_QTY.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// 按ID取消拣货
    /// </summary>
    public partial class DetailCancelPickByIdsGenerateDataProcess : IGenerateShippingPickDetailProcess
    {

        private string shippingOrderId;
        private decimal? pickedQty;
        private List<string> pickIds;
        private CrudRepositoryBase repo;

        public DetailCancelPickByIdsGenerateDataProcess(CrudRepositoryBase repo )
        {
            this.repo = repo;
        }
        public void Init(string shippingOrderId, List<string> pickIds, decimal? pickedQty = null)
        {
            this.pickIds = pickIds;
            this.pickedQty = pickedQty;
            this.shippingOrderId = shippingOrderId;
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            return CalcPickedQty();
        }

        private Dictionary<shipping_pick_detail, decimal> CalcPickedQty()
        {
            Dictionary<shipping_pick_detail, decimal> pickedDic = new Dictionary<shipping_pick_detail, decimal> { };
            var picks = GetPicks();
            // With no quantity given, everything picked on the lines is cancelled; a null
            // PICKED_QTY on any line throws here through .Value.
            decimal surplusQty = pickedQty.HasValue ? pickedQty.Value : picks.Sum(s => s.PICKED_QTY.Value);
            // Zero is rejected before the loop, whether it was passed in or is the sum of the
            // lines.
            CheckSurplusQtyEnough(surplusQty);
            // Example: pickedQty 7 over two lines with 5 picked each gives 5 and then 2.
            foreach (shipping_pick_detail detail in picks)
            {
                decimal temp = System.Math.Min(detail.PICKED_QTY.GetValueOrDefault(), surplusQty);
                if (temp <= 0) continue;
                pickedDic.Add(detail, temp);
                surplusQty -= temp;
                if (surplusQty == 0) break;
            }

            CheckCancelQtyEnough(picks, surplusQty);
            return pickedDic;
        }

        private void CheckSurplusQtyEnough(decimal surplusQty)
        {
            if (surplusQty == 0)
            {
                throw new BusinessException(C.R("取消拣货量必须大于0"));
            }
        }
        private void CheckCancelQtyEnough(List<shipping_pick_detail> picks, decimal surplusQty)
        {
            if (surplusQty > 0)
            {
                // The message shows the requested pickedQty. A call with no quantity cannot reach
                // this line, because the remainder then starts at the picked total.
                throw new BusinessException(string.Format("取消拣货量[{0}]超过可取消拣货量[{1}]", pickedQty, picks.Sum(n => n.PICKED_QTY)));
            }
        }
    }
}
