/*
 * Builds the per-detail quantities to cancel from picks chosen by id on one shipping order, taking
 * picked quantity off them one detail at a time. Init stores the order id, the pick ids and an
 * optional quantity. GetProcessData then reads from the repository given at construction and fails
 * with a BusinessException when the quantity is zero or larger than what is picked.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// 取消出库拣货明细数据生成加工
    /// </summary>
    public class DetailCancelPickByIdsGenerateDataProcess : IGenerateShippingPickDetailProcess
    {
        private string shippingOrderId;
        private decimal? pickedQty;
        private List<string> pickIds;
        private CrudRepositoryBase repo;

        public DetailCancelPickByIdsGenerateDataProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(string shippingOrderId, List<string> pickIds, decimal? pickedQty = default)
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
            Dictionary<shipping_pick_detail, decimal> vaildPickLine = new Dictionary<shipping_pick_detail, decimal>();
            var picks = GetPicks();
            // With no quantity given, the whole picked quantity of the selected details is
            // cancelled; picks of 2 and 5 give 7, while a quantity of 6 gives 2 and 4.
            var surplusQty = pickedQty.HasValue ? pickedQty.Value : picks.Sum(s => s.PICKED_QTY.Value);
            // A zero total, which also occurs when no detail matches and no quantity was given, is
            // rejected here.
            CheckSurplusQtyEnough(surplusQty);
            foreach (var pick in picks)
            {

                var vaildPickQty = Math.Min(pick.PICKED_QTY.GetValueOrDefault(), surplusQty);
                //这里绝对不会小于等于0，故添加先判断
                if (vaildPickQty <= 0)
                {
                    continue;
                }

                vaildPickLine.Add(pick, vaildPickQty);
                surplusQty -= vaildPickQty;
                if (surplusQty == 0)
                {
                    break;
                }
            }
            // Any quantity still left means the request exceeded the picked quantity of the
            // selected details.
            CheckCancelQtyEnough(picks, surplusQty);
            return vaildPickLine;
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
                throw new BusinessException($"取消拣货量[{pickedQty}]超过可取消拣货量[{picks.Sum(n => n.PICKED_QTY)}]");
            }
        }

        private List<shipping_pick_detail> GetPicks()
        {
            // Only details of this order with a positive picked quantity and a PICK_ID in the list
            // are read.
            return repo.GetQueryableByQuery<shipping_pick_detail>(w => w.SHIPPING_ORDER_ID == shippingOrderId && w.PICKED_QTY > 0 && pickIds.Contains(w.PICK_ID)).ToList();
        }
    }
}
