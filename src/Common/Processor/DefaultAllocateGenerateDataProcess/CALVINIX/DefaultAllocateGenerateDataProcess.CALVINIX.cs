/*
 * Allocates a shipping order line's pick quantity against specific serial numbers, and falls back
 * to the inherited allocation when none are given. Init stores the serial numbers alongside the
 * base inputs. CalcAllocateQty then loads the matching serial records and groups them and the
 * candidate inventory by the same lot-attribute key. It spreads each group's pack quantity over
 * the open order lines in order and asks AllocationProcessor to build pick details per group. A
 * final pass rejects the whole run if any serial-enabled line is still short of its order
 * quantity.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess.CALVINIX
{
    /// <summary>
    /// CALVINIX   SKU序列号发货
    /// </summary>
    public class CalvinixAllocateGenerateDataProcess : DefaultAllocateGenerateDataProcess
    {
        public CalvinixAllocateGenerateDataProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData) : base(unity, relatedData)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        List<string> serialNos;
        CrudRepositoryBase repo;
        /// <summary>
        /// Must be called before CalcAllocateQty; a null or empty serialNos list makes the
        /// allocation fall back to the base calculation.
        /// </summary>
        public void Init(string shippingOrderId, string skuId, decimal allocateQty, List<vinventory> invList, List<string> serialNos, QueryModel filter = null)
        {
            base.Init(shippingOrderId, skuId, allocateQty, invList, filter);
            this.serialNos = serialNos;
        }


        protected override List<ShippingPickDetailQueryDTO> CalcAllocateQty()
        {
            if (serialNos == null || !serialNos.Any()) return base.CalcAllocateQty();
            var result = new List<ShippingPickDetailQueryDTO>();
            CheckHasDetails();
            List<shipping_order_detail> details = relatedData.GetDetails();
            // Unknown numbers simply yield fewer rows, so the check below compares the records
            // found, not the numbers given, with allocateQty; three records against allocateQty 3
            // pass, two throw.
            var serialList = repo.GetByQuery<inv_serial>(p => serialNos.Contains(p.SERIAL_NO));
            serialList.CheckListExists(Tips.NotExists, Quantum.FrameWorkCore.WebUI.C.R($"序列号{string.Join(",", serialNos)}不存在，请检查!"));
            CheckQty(serialList.Count != allocateQty, $"序列号个数{serialList.Count}和拣货数量{allocateQty}不相等,请检查!");
            // Only lines with a positive remaining quantity take part, as computed by GetDecReduce
            // from order, allocated, picked and shipped quantity; if none are left, an empty list
            // is returned.
            var waitingAllocateDetails = details.Where(n => CommonMethod.GetDecReduce(new decimal?[] { n.ORDER_QTY, n.ALLOCATED_QTY, n.PICKED_QTY, n.SHIPPED_QTY }) > 0).ToList();
            if (waitingAllocateDetails == null || !waitingAllocateDetails.Any())
            {
                return new List<ShippingPickDetailQueryDTO>();
            }
            List<ShippingOrderDetailEditDTO> editDTOs = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(waitingAllocateDetails);
            // The owner and SKU of the first detail row choose the lot template for every group
            // key, and the key uses only active, RF-visible SKU_PROPERTY fields.
            var ownerId = details.First().OWNER_ID;
            var skuId = details.First().SKU_ID;
            var lotAttrFields = CommonMethod.GetLotTemplateFields(unity, ownerId, skuId, new QueryModel
            {
                Items = new List<ConditionItem>
                {
                     new ConditionItem{Field="IS_ACTIVE",Method=QueryMethod.EqualTo, Value="Y"},
                     new ConditionItem{Field="LOT_ATTR_RF_VISIBLE",Method=QueryMethod.EqualTo,Value="Y"},
                     new ConditionItem{Field="LOT_ATTR_FIELD",Method=QueryMethod.IsIn,Value=new[] { nameof(sku.SKU_PROPERTY) } },
                }
            });
            var serialGroup = serialList.GroupBy(g => g.GenerateUniqueKey(lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());
            var invLotGroup = invs.GroupBy(g => g.GenerateUniqueKey(lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());
            var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>();
            //唯一查询
            foreach (var group in serialGroup)
            {
                var isContainsKey = invLotGroup.ContainsKey(group.Key);
                if (!isContainsKey) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"序列号未匹配到库存{group.Key},请检查!"));
                // Null PACK_QTY values count as zero, and the available quantity of the matched
                // stock must cover the group total.
                var totalAllocteQty = group.Value.Sum(p => p.PACK_QTY ?? 0);
                CheckQty(invLotGroup[group.Key].Sum(s => s.AVAILABLE_QTY) < totalAllocteQty, $"库存:{group.Key}的可用量小于序列号数量,请检查!");
                //该库存的可分配量
                decimal currentAllocateQty = totalAllocteQty;

                //装箱唯一,1套下架分配多个拣货明细
                var lineIds = new List<decimal>();
                foreach (ShippingOrderDetailEditDTO detailEditDTO in editDTOs)
                {
                    // If any component is null the whole expression is null and becomes 0, so the
                    // line is skipped.
                    decimal maxQty = (detailEditDTO.ORDER_QTY - detailEditDTO.ALLOCATED_QTY - detailEditDTO.PICKED_QTY - detailEditDTO.SHIPPED_QTY) ?? 0;
                    if (maxQty <= 0) continue;
                    // Example: a group total of 6 against open lines of 5 and 3 gives 5 and 1,
                    // then the loop stops; the raised ALLOCATED_QTY on the edit DTOs means later
                    // groups see only what is left.
                    decimal allocatedQty = Math.Min(maxQty, currentAllocateQty);
                    currentAllocateQty -= allocatedQty;
                    detailEditDTO.ALLOCATED_QTY += allocatedQty;
                    lineIds.Add(detailEditDTO.LINE_ID);
                    //当前分配量等于0时
                    if (currentAllocateQty <= 0) break;
                }
                if (lineIds != null && lineIds.Any())
                {
                    var invs = invLotGroup[group.Key];
                    var detailsDisp = waitingAllocateDetails.Where(p => lineIds.Contains(p.LINE_ID)).ToList();
                    // Pick details are built from the entity rows of the touched lines, the
                    // group's stock and the group total, not from the per-line shares computed
                    // above.
                    List<ShippingPickDetailQueryDTO> temp = processor.GenerateShippingPickDetails(detailsDisp, invs, totalAllocteQty, false);
                    result.AddRange(temp);
                }
            }
            
            //codeext  2.批次序列号匹配的库存数量如果不足订单明细的，序列号发货直接退回，产生异常
            foreach (var detail in details)
            { 
                var skus = unity.Resolve<CacheGetRelatedSkuInfo>().GetSkuAttributeKVs(detail.OWNER_ID, detail.SKU_ID, SCM.WMS7.Service.Common.ENUM.TMS7LotProperty.SerialNoEnable);
                // A line with no serial-enable attribute counts as serial-enabled; otherwise its
                // single value must be above zero.
                var serialNoEnable = skus == null || !skus.Any() ? true : skus.SingleOrDefault().Value > 0;
                if (!serialNoEnable) continue;
                // Lines that were not open at the start have no edit DTO and are not checked.
                var g = editDTOs.FirstOrDefault(x => x.LINE_ID == detail.LINE_ID);
                if (g == null) continue;
                // The whole shipment is rejected if any serial-enabled line is not fully covered
                // by allocated, picked and shipped quantity after this run.
                if (g.ORDER_QTY > g.ALLOCATED_QTY + (g.PICKED_QTY ?? 0) + g.SHIPPED_QTY)
                {
                    throw new BusinessException($"批次明细{detail.LINE_ID}分配数量未满足订单行数量，无法发货,请检查!");
                }
            }
            return result;
        }


        private void CheckQty(bool isException, string msg)
        {
            if (isException)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R(msg));
            }
        }
    }
}
