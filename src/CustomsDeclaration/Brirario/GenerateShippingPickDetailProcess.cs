/*
 * Turns the picked quantities of a shipping order into separate picked records when differences
 * are submitted, leaving the original pick lines as unpicked allocations. Init registers the order
 * and an optional list of pick IDs. GetProcessData validates the order, the selected pick lines
 * and their detail UDFs, writes each line's total allocated quantity into SOD_UDF1, inserts a copy
 * of every pick line that has picked quantity, and returns the pick lines with their allocated
 * quantities. All reads go through the cached related data, and inserts go to the shared unit of
 * work without being committed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.Brirario
{
    /// <summary>
    /// 拣货时生成出库明细 GenerateShippingPickDetailProcess
    /// </summary>
    public class GenerateShippingPickDetailProcess : IGenerateShippingPickDetailProcess
    {
        private CacheShippingOrderRelatedData _relatedData;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private NextNumGenService _nextNumGenService;
        private BaseService _fillService;
        private v_shipping_list Order { get { return this._relatedData.GetVOrder(); } }
        /// <summary>
        /// Recomputed from the cache on every access; a null _pickIds selects all of the order's
        /// pick lines.
        /// </summary>
        private List<shipping_pick_detail> PickDetails { get { return this._relatedData.GetPicks().Where(p => _pickIds == null || _pickIds.Contains(p.PICK_ID)).ToList(); } }
        private List<string> _pickIds;

        /// <summary>
        /// Filled by GetProcessData with the UDF rows of the lines that the selected picks belong
        /// to.
        /// </summary>
        public List<shipping_detail_udf> DetailUdfs;
        public GenerateShippingPickDetailProcess(CacheShippingOrderRelatedData relatedData,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            NextNumGenService nextNumGenService,
            BaseService fillService)
        {
            this._relatedData = relatedData;
            this._unitOfWorkWrap = unitOfWorkWrap;
            this._nextNumGenService = nextNumGenService;
            this._fillService = fillService;
        }
        /// <summary>
        /// The order and the pick lines (of that order) whose differences are handled.
        /// </summary>
        public void Init(string shippingOrderId, List<string> pickIds)
        {
            this._relatedData.Register(shippingOrderId);
            this._pickIds = pickIds;
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            CheckOrder();
            CheckPickDetail();
            var lineIds = PickDetails.Select(x => x.ORDER_LINE_ID).Distinct().ToList();
            // Must be set before CheckDetailUdf, which tests this list.
            DetailUdfs = _relatedData.GetDetailUdfs().Where(x => lineIds.Contains(x.LINE_ID)).ToList();
            CheckDetailUdf();

            //根据拣货ID更新出库单明细字段
            foreach (var group in PickDetails.GroupBy(x => x.ORDER_LINE_ID))
            {
                //记录汇总拣货记录,数据源应该是拣货记录，或者出库，除非拣货剔除部分数量，才需要从出库明细
                var detailUdf = DetailUdfs.FirstOrDefault(x => x.LINE_ID == group.Key);
                if (detailUdf == null)
                {
                    throw new BusinessException($"行号{group.Key}对应的出库明细不存在或已删除");
                }
                var sumQty = group.Sum(x => x.ALLOCATED_QTY);
                detailUdf.SOD_UDF1 = sumQty.ToString();
                //保存拣货记录，保存拣货数量数据用作差异
                foreach (var item in group.ToList())
                {
                    if (item.PICKED_QTY > 0)
                    {
                        //添加差异的数据
                        var eitem = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(item);
                        eitem.ALLOCATED_QTY = 0;
                        eitem.ORDER_STATUS_SC = OrderStatus.Picked;
                        //gen pickid
                        eitem.PICK_ID = this._nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                        //记录实际明细 & pickid
                        eitem.ResetRecordInfo();
                        //fill info
                        this._fillService.AutoFillModelData(eitem);
                        this._unitOfWorkWrap.Insert<shipping_pick_detail>(eitem);
                        //剔除估算的剩余量，更新为剩余量=0
                        item.ORDER_STATUS_SC = OrderStatus.New;
                        item.PICKED_QTY = 0;
                    }
                }
            }
            // Values are ALLOCATED_QTY, which the loop above leaves unchanged.
            return PickDetails.ToDictionary(n => n, n => (decimal)n.ALLOCATED_QTY);
        }

        private void CheckOrder()
        {
            if (Order == null)
            {
                throw new BusinessException("未找到符合条件订单信息");
            }
            else if (Order.SO_UDF10 == "Y")
            {
                // SO_UDF10 is set to "Y" by CancelAllocationAdditionProcess, so a second
                // submission for the same order is refused.
                throw new BusinessException("订单" + _relatedData.OrderId + "已提交过差异");
            }
        }

        private void CheckDetailUdf()
        {
            if (DetailUdfs.IsEmpty())
            {
                throw new BusinessException("未找到符合条件明细信息");
            }
        }

        private void CheckPickDetail()
        {
            if (PickDetails.IsEmpty())
            {
                throw new BusinessException("差异信息不存在");
            }
        }
    }
}
