/*
 * Part of the outbound container service. It fills case-based volume and weight totals on
 * container lines when setting SYS-10042 is "Y", spreads a boxed quantity over matching pick
 * details by adding to their sowing quantities, closes a container by deleting its lines and
 * resetting pick flags, and marks a container shipped. The methods share the instance fields
 * _order, _status, UsedPickDetails, _tempOtherPickContainer, _onlyAttachContainer and _weight.
 * State-changing methods call CheckExist before CheckOrderStatus, then update the status, then
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.LogExtension;
using SCM.Contract.RoleManage;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFExtensions;
using SCM.WMS7.Service.Common.UnitySet;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SkuManage;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.EFEx.Interface;
using SCM.WMS7.ServicePart;
using ShippingOrderEditDTO = SCM.WMS7.DTO.Edit.ShippingOrderEditDTO;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库箱单
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// 是否审核
        /// </summary>
        public bool IsReviewed => _order != null &&
                                  _order.STATUS == ShippingContainerStatus.Review;

        /// <summary>
        /// 附加指引参数
        /// </summary>
        public int Status { 
            get => _status; 
            // Every assignment through this setter also clears _currentProcess; code that writes
            // _status directly, as ExcCCloseCancelSer does, leaves _currentProcess as it is.
            set {
                _status = value; 
                _currentProcess = null;
            } 
        }
        #region 计算Case单位的总计信息
        /// <summary>
        /// If the setting is missing or not "Y", or the pack has no case level, the detail is left
        /// unchanged. Volume is cases times case length × width × height in cm³, divided by
        /// 1,000,000 to get m³. For example, qty 24, case PACK_QTY 12 and a 40×30×20 case give 2 ×
        /// 24000 / 1000000 = 0.048. Gross weight is cases times GrossPack.PACK_QTY. Net weight is
        /// always reset to 0.
        /// </summary>
        private void ComputeDimensionForCase(shipping_container_detail detail, string packId, SkuPackService service)
        {
            sys_setting setting = CacheMethod.GetSysSetting("SYS-10042", _unity);
            if("Y".Equals(setting?.VALUE))//SYS-10042表示是否需要计算Case单位的各维度参数
            {
                service.Init(packId);

                if (service.CasePack != null)
                {
                    detail.TOTAL_VOLUME = detail.SCONTAINER_QTY.GetValueOrDefault() / service.CasePack.PACK_QTY.Value * (service.CasePack.LENGTH.GetValueOrDefault() * service.CasePack.WIDTH.GetValueOrDefault() * service.CasePack.HEIGHT.GetValueOrDefault() / 1000000);    //cm3 -> m3

                    if (service.GrossPack != null)//毛重存在
                    {
                        detail.TOTAL_GROSS_WGT = detail.SCONTAINER_QTY.GetValueOrDefault() / service.CasePack.PACK_QTY.Value * service.GrossPack.PACK_QTY.Value;
                    }
                    detail.TOTAL_NET_WGT = 0;
                }
            }

        }

        /// <summary>
        /// Public overload of the same calculation for the edit DTO. It has the same setting check,
        /// the same formulas and the same zeroing of net weight.
        /// </summary>
        public void ComputeDimensionForCase(ShippingContainerDetailEditDTO detail, string packId, SkuPackService service)
        {
            sys_setting setting = CacheMethod.GetSysSetting("SYS-10042", _unity);
            if ("Y".Equals(setting?.VALUE))//SYS-10042表示是否需要计算Case单位的各维度参数
            {
                service.Init(packId);

                if (service.CasePack != null)
                {
                    detail.TOTAL_VOLUME = detail.SCONTAINER_QTY.GetValueOrDefault() / service.CasePack.PACK_QTY.Value * (service.CasePack.LENGTH.GetValueOrDefault() * service.CasePack.WIDTH.GetValueOrDefault() * service.CasePack.HEIGHT.GetValueOrDefault() / 1000000);    //cm3 -> m3

                    if (service.GrossPack != null)//毛重存在
                    {
                        detail.TOTAL_GROSS_WGT = detail.SCONTAINER_QTY.GetValueOrDefault() / service.CasePack.PACK_QTY.Value * service.GrossPack.PACK_QTY.Value;
                    }
                    detail.TOTAL_NET_WGT = 0;
                }
            }

        }
        #endregion

        /// <summary>
        /// 匹配拣货明细并计算箱内明细数量
        /// </summary>
        /// <param name="pickSku"></param>
        /// <returns></returns>
        private bool BuildPickDetail(ShippingContainerPickSkuDTO pickSku)
        {
            var qty = pickSku.Qty;
            List<shipping_pick_detail> pickDetails;
            // A non-empty UsedPickDetails from an earlier call is reused as the candidate list. It
            // is cleared so the loop below refills it with only the details that take quantity
            // this time.
            if (UsedPickDetails.Count > 0)
            {
                pickDetails = new List<shipping_pick_detail>(UsedPickDetails);
                UsedPickDetails.Clear();
            }
            else
            {
                pickDetails = GetPickDetails(pickSku.LPN, pickSku.ToLPN);
            }

            //如果重量大於0 按lot3 篩選並按lot4 排序
            if (_weight > 0)
            {
                // With a positive weight, only pick details whose LOT_ATTR03 equals the weight as
                // text are kept, ordered by LOT_ATTR04 read as an integer. A non-numeric
                // LOT_ATTR04 sorts as 1, so values "3", "x", "2" order as x(1), 2, 3.
                var pickIds = pickDetails.Select(x => x.PICK_ID).ToList();
                var lst = _repo
                    .GetQueryableByQuery<v_shipping_pick_list>(x => pickIds.Contains(x.PICK_ID)
                                                                    && x.LOT_ATTR03 == _weight.ToString()).Select(x =>
                        new
                        {
                            x.PICK_ID,
                            x.LOT_ATTR04
                        })
                    .ToList()
                    .OrderBy(x => int.TryParse(x.LOT_ATTR04, out var lot04) ? lot04 : 1).Select(x => x.PICK_ID).ToList();

                // The list is rebuilt in the lot-attribute order, and any detail the view did not
                // return is dropped.
                var pls = new List<shipping_pick_detail>();
                foreach (var item in lst)
                {
                    var pickDetail = pickDetails.Find(x => x.PICK_ID == item);
                    if (pickDetail != null)
                    {
                        pls.Add(pickDetail);
                    }
                }

                pickDetails = pls;
            }

            // OrderBy is stable, so the LOT_ATTR04 order survives among details of the same order
            // and order line.
            pickDetails = pickDetails.OrderBy(n => n.SHIPPING_ORDER_ID).ThenBy(n => n.ORDER_LINE_ID).ToList();

            // Recreated on every call. It maps PICK_ID to the quantity already boxed by other
            // containers, and that amount is subtracted in the loop below.
            _tempOtherPickContainer = new Dictionary<string, decimal>();

            //获取移除的使用的pick_id
            var usedPickIds = pickDetails.Where(n => n.CARTON_TYPE == pickCartonType[ShippingContainerCreateMode.RFPick]).Select(n => n.PICK_ID).ToArray();
            // Runs only in pick-then-pack mode and only for RF-pick carton details.
            if (_onlyAttachContainer && usedPickIds.Length > 0)
            {
                //获取其他装箱单使用的箱内明细
                var otherDetails = _repo.GetQueryableByQuery<shipping_container_detail>(n => usedPickIds.Contains(n.PICK_ID));
                foreach (var detail in otherDetails.Select(n => new
                {
                    n.PICK_ID,
                    n.SCONTAINER_QTY
                }).ToList().GroupBy(n => n.PICK_ID))
                {
                    var pick = pickDetails.First(n => n.PICK_ID == detail.Key);

                    // 拣货单未装箱量
                    decimal surplusQty = this.GetPickSurplusQty(pick);

                    // Boxed quantity still open is all container quantity for the pick minus what
                    // has shipped. Containers holding 10 with 4 shipped give 6. If that equals
                    // PICKED_QTY, the pick is fully boxed and removed; otherwise the 6 is
                    // recorded.
                    var usedQty = detail.Sum(n => n.SCONTAINER_QTY.GetValueOrDefault()) - pick.SHIPPED_QTY.GetValueOrDefault();

                    if (surplusQty == usedQty)
                    {
                        pickDetails.Remove(pick);
                    }
                    else
                    {
                        _tempOtherPickContainer.Add(pick.PICK_ID, usedQty);
                    }
                }

            }

            //拆分箱内明细
            for (var i = 0; i < pickDetails.Count;)
            {
                // The index is advanced inside the element access, so a continue still moves to
                // the next detail.
                var pickDetail = pickDetails[i++];

                // 拣货单未装箱量
                var pickQty = this.GetPickSurplusQty(pickDetail);

                if (_tempOtherPickContainer.ContainsKey(pickDetail.PICK_ID))
                    pickQty -= _tempOtherPickContainer[pickDetail.PICK_ID];

                // Details with nothing left to box are skipped and not added to UsedPickDetails.
                if (pickQty <= 0)
                    continue;

                UsedPickDetails.Add(pickDetail);

                // Quantity is allocated greedily in list order. For qty 15 and remaining amounts
                // 10 and 8, the first detail gets 10, leaving 5, and the second gets 5, so the
                // method returns true.
                if (qty > pickQty)
                {
                    qty -= pickQty;
                    pickDetail.SOWING_QTY =
                            CommonMethod.GetDecPlus(pickDetail.SOWING_QTY, pickQty);
                    pickDetail.SOWING_BY = User.UserID;
                    pickDetail.SOWING_DATE = DateTime.Now;
                }
                else
                {
                    pickDetail.SOWING_QTY =
                            CommonMethod.GetDecPlus(pickDetail.SOWING_QTY, qty);
                    pickDetail.SOWING_BY = User.UserID;
                    pickDetail.SOWING_DATE = DateTime.Now;
                    return true;
                }
            }

            // Reached only when the list runs out first. It returns false if any quantity could
            // not be placed.
            return qty == 0;
        }

        /// <summary>
        /// 获取拣货单剩余未装箱数量
        /// 装箱依据(1:拣货出库后装箱=拣货完成的数量 2:拣货后装箱=拣货数)
        /// </summary>
        /// <param name="pickDetail"></param>
        /// <returns></returns>
        private decimal GetPickSurplusQty(shipping_pick_detail pickDetail)
        {
            // Null quantities count as 0. When not in pick-then-pack mode, the allocated quantity
            // is the basis; otherwise the picked quantity is.
            if (!_onlyAttachContainer)
            {
                return pickDetail.ALLOCATED_QTY.GetValueOrDefault();
            }

            return pickDetail.PICKED_QTY.GetValueOrDefault();
        }

        /// <summary>
        /// ccloseC和Cancel功能
        /// </summary>
        public void ExcCCloseCancelSer()
        {
            // Cancel is allowed only from New, PartPick or Pick status.
            CheckExist();
            var condition = new List<int>(new int[]{
                ShippingContainerStatus.New,
                ShippingContainerStatus.PartPick,
                ShippingContainerStatus.Pick});
            CheckOrderStatus(condition.ToArray());

            List<shipping_container_detail> details = GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            if (details.Count > 0)
            {
                //删除相关数据
                List<ShippingContainerDetailQueryDTO> newDetails = new List<ShippingContainerDetailQueryDTO>();
                // Lines are mapped before deletion so ResetPickFlag receives, for each pick, the
                // container lines that referenced it.
                AutoMapperTool.Map(details, newDetails);
                List<string> pickids = details.Select(s => s.PICK_ID).Distinct().ToList();
                List<shipping_pick_detail> pickInfos = _repo.GetByQuery<shipping_pick_detail>(s => pickids.Contains(s.PICK_ID), true);
                if (pickInfos != null && pickInfos.Count > 0)
                {
                    pickInfos.ForEach(s => ResetPickFlag(s, newDetails.Where(n => n.PICK_ID == s.PICK_ID).ToList()));
                }
                foreach (shipping_container_detail detail in details)
                {
                    _repo.Delete(detail);
                }
                // The deleted lines are mapped again for UpdateOrderTotal with false, which passes
                // the removed quantities to the header totals.
                List<ShippingContainerDetailEditDTO> newDetails2 = new List<ShippingContainerDetailEditDTO>();
                AutoMapperTool.Map(details, newDetails2);
                UpdateOrderTotal(newDetails2, false);
            }
            // The status is set on the field, not through Status. This call always commits, unlike
            // Shipped, which commits only when _isCommit is set.
            _status = CommonStatus.Closed;
            UpdateOrderStatus(_status, true);
            this.AutoFillModelData(Order);
            _unitofWork.Commit();
        }

        /// <summary>
        /// 发运
        /// </summary>
        public void Shipped()
        {
            // Setting Status first resets _currentProcess. The required prior status is Review
            // when shipping without loading is enabled, and Load otherwise.
            Status = ShippingContainerStatus.Shipped;
            CheckExist();
            var condition = new List<int>(new[] { _isShippedNoLoad ? ShippingContainerStatus.Review : ShippingContainerStatus.Load });
            CheckOrderStatus(condition.ToArray());
            UpdateOrderStatus(_status, true);
            if (_isCommit) _unitofWork.Commit();
        }
    }

}
