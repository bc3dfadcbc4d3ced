/*
 * Moves the picks of the given shipping orders to the location named by setting SYS-10014, as
 * moves of type CancelPicked with reason PickAbnormal. Init supplies the order ids and
 * SetProcessData an optional map from pick id to quantity, and both are read by Exceute. Exceute
 * collects picks per order through the shared relatedData cache, groups them by shipping order,
 * and has invMoveService generate, create and confirm one move per group. relatedData holds a
 * current order, and each Register call changes what GetPicks and GetOrder return.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Invoke;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public class InvMoveByCancelPickDetailAdditionalProcessor : ICommandProcessor
    {
        private IWmsWorkContext unity;
        private List<string> orderIds;
        private Dictionary<string, decimal> pickIds; //出库路由拣货明细Inx和数量
        private InvMoveServiceNew invMoveService;
        private CacheShippingOrderRelatedData relatedData;

        public InvMoveByCancelPickDetailAdditionalProcessor(InvMoveServiceNew invMoveService, IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData)
        {
            this.invMoveService = invMoveService;
            this.unity = unity;
            this.relatedData = relatedData;
        }

        public void Init(List<string> orderIds)
        {
            this.orderIds = orderIds;
        }

        public void SetProcessData(Dictionary<string, decimal> pickIds)
        {
            this.pickIds = pickIds;
        }

        public virtual void Exceute()
        {
            //【预出库单】取消拣货生成的移动都必须是拣货异常。对应操作：出库单取消此条出库明细拣货
            invMoveService.SetAutoCommit(false);
            string toLoc = CacheSysSetting.GetSettingValue(unity, "SYS-10014"); //拣货异常出库查询库位
            // A null or empty setting throws BusinessException here, before any pick is read.
            CheckInvMoveToLocEmpty(toLoc);

            Dictionary<shipping_pick_detail, decimal> moveData = new Dictionary<shipping_pick_detail, decimal>();

            foreach (var item in orderIds)
            {
                // Registering makes this order current, so GetPicks returns its picks.
                relatedData.Register(item);
                var picks = relatedData.GetPicks();

                // With a map, only picks whose PICK_ID is a key are moved, at the mapped quantity,
                // and other picks are skipped.
                if (!StringHelper.IsEmpty(pickIds))
                {
                    foreach (var pick in picks)
                    {
                        if (pickIds.ContainsKey(pick.PICK_ID))
                        {
                            moveData.Add(pick, pickIds[pick.PICK_ID]);
                        }
                    }
                }
                else
                {
                    foreach (var pick in picks)
                    {
                        // Without a map every pick is moved in full: picked 3 and allocated 5
                        // moves 3, while picked 0 or null with allocated 5 moves 5.
                        moveData.Add(pick, pick.PICKED_QTY > 0 ? pick.PICKED_QTY.Value : pick.ALLOCATED_QTY.Value);
                    }
                }
            }

            var groupMoves = moveData.GroupBy(n => n.Key.SHIPPING_ORDER_ID).ToArray();

            foreach (var group in groupMoves)
            {
                // The order is registered again because GenerateMove reads the owner and external
                // id from the current order, which after the first loop still points at the last
                // order id.
                relatedData.Register(group.Key);
                var invMoveData = group.ToList().ToDictionary(n => n.Key, n => n.Value);
                var generateResult = invMoveService.GenerateByPicks(GenerateMove("CancelPicked", "PickAbnormal"), invMoveData, toLoc);
                // The inventory list is built from this group's picks only, and it is set again on
                // each pass.
                invMoveService.SetInvMoveInvs(invMoveData.Select(n => n.Key.ToInv(n.Value)).ToList());
                // The two parts of the generated result are passed on unchanged, and the move is
                // created and confirmed in one call.
                invMoveService.CreateAndOneClickConfirm(generateResult.Item1, generateResult.Item2);
            }
        }

        public InvMoveDTO GenerateMove(string type, string reason = null)
        {
            return new InvMoveDTO()
            {
                ownerid = relatedData.GetOrder().OWNER_ID,
                externalMoveId = relatedData.OrderId,
                moveModeSc = "RFMove",
                moveTypeSc = type,
                moveReasonSc = reason
            };
        }

        /// <summary>
        /// 检查移动到库位是否为空
        /// </summary>
        private void CheckInvMoveToLocEmpty(string toLoc)
        {
            if (string.IsNullOrEmpty(toLoc))
            {
                throw new BusinessException(string.Format(C.R("系统设置[{0}]不能为空,请检查!"), "SYS-10014"));
            }
        }
    }
}
