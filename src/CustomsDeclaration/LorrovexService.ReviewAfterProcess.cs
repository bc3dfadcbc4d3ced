/*
 * Finishes a review pass on one packing case. When the packing plan is in review status, it groups
 * the case's actual packing lines by SKU and nine code, and also by package number for new
 * details. It matches each group to shipping pick lines and splits off any pick line picked beyond
 * its matched quantity into a new pick line. It then resolves the customer, creates the shipping
 * container and queues the processed actual lines in the data context.
 */
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ILorrovexService
    {
        /// <summary>
        /// isNew chooses package-number grouping with BuildDicPickNew; otherwise grouping uses SKU
        /// and nine code only, with BuildDicPick.
        /// </summary>
        private void ReviewAfterProcess(bool isNew = false)
        {
            //判断jjh是否是复核状态，复核状态走复核逻辑
            if (_packingPlan.WORK_STATUS != TallyWorkStatus.Review)
            {
                return;
            }

            // Only lines of the current case take part, and the filtered list stays in
            // _actualDetails for the later steps.
            _actualDetails = TallyPackingActualDetails.Where(n => n.CASE_ID == _caseId).ToList();

            var sku = _actualDetails.Select(s => s.SKU_ID).Distinct().ToList();
            // Registers the rules of every SKU in the case, so GetSkuRule below finds each of
            // them.
            _cacheOwnerInfo.AddSkuRules(_nowShippinpOrder.OWNER_ID, sku.ToArray());

            //出库单明细-包装实际
            //是否新建包装明细
            //新建包装明细是包装计划对应的包装实际
            Dictionary<dynamic, List<tally_packing_actual_detail>> dicActualDetails = new Dictionary<dynamic, List<tally_packing_actual_detail>>();
            if (isNew)
            {
                _actualDetails.ForEach(n =>
                {
                    // A serial-controlled SKU (IS_SERIAL "Y") loses its nine code, so its lines
                    // group by SKU alone.
                    n.NINE_CODE = string.IsNullOrEmpty(n.NINE_CODE) || _cacheOwnerInfo.GetSkuRule(_nowShippinpOrder.OWNER_ID, n.SKU_ID).IS_SERIAL == "Y"
                        ? ""
                        : n.NINE_CODE;
                    // Clearing the package number whenever the nine code is empty keeps such lines
                    // in one group per SKU.
                    n.PKG_NO = string.IsNullOrEmpty(n.NINE_CODE) ? "" : n.PKG_NO;
                });
                // The dynamic key lets the later loop read item.Key.PKG_NO. Each group is ordered
                // with the largest packing quantity first.
                dicActualDetails = _actualDetails.GroupBy(n => new { n.SKU_ID, n.NINE_CODE, n.PKG_NO })
                    .ToDictionary(n => (dynamic)n.Key,
                    n => n.OrderByDescending(a => a.PACKING_QTY).ToList());
            }
            else
            {
                _actualDetails.ForEach(n =>
                {
                    n.NINE_CODE = string.IsNullOrEmpty(n.NINE_CODE) || _cacheOwnerInfo.GetSkuRule(_nowShippinpOrder.OWNER_ID, n.SKU_ID).IS_SERIAL == "Y"
                        ? ""
                        : n.NINE_CODE;
                });
                // This key has no PKG_NO, which is why only the isNew branch below matches on it.
                dicActualDetails = _actualDetails.GroupBy(n => new { n.SKU_ID, n.NINE_CODE })
                    .ToDictionary(n => (dynamic)n.Key,
                    n => n.OrderByDescending(a => a.PACKING_QTY).ToList());
            }

            //获取对应出库单明细
            var dicPick = isNew
                ? BuildDicPickNew(dicActualDetails)
                : BuildDicPick(dicActualDetails);

            //获取出库单明细
            var pickIds = dicPick.SelectMany(n => n.Value).ToDictionary(n => n.Key, n => n.Value).Keys
                .Select(n => n.PICK_ID).ToList();
            // The ToDictionary above throws if the same pick line falls under two groups.
            var pickDetails = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds, false);

            var addDetails = new List<shipping_pick_detail>();
            //更新出库明细表
            foreach (var pickS in dicPick.SelectMany(n => n.Value))
            {
                // For example, picked 10 against a matched 6: the original line drops to 6 and a
                // copy carries GetDecReduce of 10 and 6.
                if (pickS.Key.PICKED_QTY > pickS.Value)
                {
                    var entity = new shipping_pick_detail();
                    entity.Extend(pickS.Key);
                    entity.PICKED_QTY = CommonMethod.GetDecReduce(new[] { pickS.Key.PICKED_QTY, pickS.Value });
                    // A null matched quantity sets the original line to 0.
                    pickS.Key.PICKED_QTY = pickS.Value.GetValueOrDefault();
                    addDetails.Add(entity);
                }
            }

            if (addDetails.Any())
            {
                // Requests one generated ID per split row, and the IDs are assigned in list order.
                var newPickIds =
                    _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", addDetails.Count, _unity, _whModel);
                var i = 0;
                addDetails.ForEach(n => { n.PICK_ID = newPickIds[i++]; });

                _unitofWork.DataContext.shipping_pick_detail.AddRange(addDetails);
                var picks = dicPick.SelectMany(n => n.Value).Select(n => n.Key).ToList();
                var pickDetailIds = picks.Select(n => n.PICK_ID).ToList();
                // Reloads the matched pick rows by ID and copies the reduced PICKED_QTY onto them.
                var pickDetails2 = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickDetailIds, false);
                foreach (var item in picks)
                {
                    var info = pickDetails2.FirstOrDefault(n => n.PICK_ID == item.PICK_ID);
                    if (info != null)
                    {
                        info.PICKED_QTY = item.PICKED_QTY;
                    }
                }
            }

            //获取客商信息
            _customerId = _repo.GetByID<shipping_trade_partner>(_packingPlan.SHIPPING_ORDER_ID).CUSTOMER_ID;
            SetCustomer();
            CheckExistCustomer();
            //1.生成出库单箱容器
            CreateShippingContainer(pickDetails, "", false, _packingPlan.CASE_TYPE, 0, _packingPlan.CASE_ID);

            //生成对应包装实际明细
            var details = new List<tally_packing_actual_detail>();

            List<tally_packing_actual_detail> itemGroup = null;
            foreach (var item in dicActualDetails)
            {
                itemGroup = item.Value;
                //生成新的包装实际明细，不是复核传过来的
                if (isNew)
                {
                    // First throws if no pick group matches the SKU, nine code and package number.
                    // Only lines not yet tied to a pick line (empty PICK_ID) are processed.
                    details.AddRange(ProcessActualDetails(itemGroup
                        .Where(n => string.IsNullOrEmpty(n.PICK_ID) && n.PKG_NO == item.Key.PKG_NO)
                        .ToList(), dicPick.First(f => f.Key.SKU_ID == item.Key.SKU_ID && f.Key.LOT_ATTR06 == item.Key.NINE_CODE && f.Key.TO_CASE_ID == item.Key.PKG_NO).Value));
                }
                else
                {
                    details.AddRange(ProcessActualDetails(itemGroup
                        .Where(n => string.IsNullOrEmpty(n.PICK_ID))
                        .ToList(), dicPick.First(f => f.Key.SKU_ID == item.Key.SKU_ID && f.Key.LOT_ATTR06 == item.Key.NINE_CODE).Value));
                }
            }

            // Details are added only when processing produced any.
            if (details.Any())
            {
                _unitofWork.DataContext.tally_packing_actual_detail.AddRange(details);
            }
        }
    }
}
