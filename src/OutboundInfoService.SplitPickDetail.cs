/*
 * Splits one pick detail into two rows: the original keeps the remaining picked quantity and a new
 * row takes the split quantity. SaveSplitPickDetail first checks the row's status and the quantity
 * already in open containers. It then copies the row, reverses the original pick's inventory
 * transactions, regenerates pick transactions for each row that still holds stock, and finishes
 * with a single Commit on the unit of work. CalculatePickDetailStatus sets each row's status from
 * its furthest-along nonzero quantity, and BuildPickDetailStatus lowers that value by 5 when other
 * quantities remain.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.ErrorCodes;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebWork.Framework.WorkContext;
using SCM.Contract.WMS7.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.RoleManage.ConvertDTO.Warehouse;
using SCM.WMS7.DTO.Dto.QueryHandler;
using SCM.WMS7.DTO.Dto.QueryHandler.SelectNodes;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ConfigInfo;
using SCM.WMS7.Model.Models.ModelPlus;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Utils;
using SCM.Contract.Cloud.ConfigInfo;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Dto.QueryHandler.WithPager;
using Microsoft.AspNetCore.Http;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
   /*出库订单相关的功能*/
  /*
 ** 主要包括对出库订单(shipping_order)的校验
 ** 出库订单明细(shipping_order_detail)的校验
 ** 出库订单的行为(新增、修改、取消)等等
 */
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {

        #region 拆分拣货明细
        public shipping_pick_detail SaveSplitPickDetail(IWmsWorkContext unity, string pickid, decimal splitQty)
        {

            // All services come from the same work context, so every insert and transaction below
            // joins this one unit of work.
            WMSUnitOfWork uow = unity.Resolve<WMSUnitOfWork>();
            WMSCrudRepository crudRes = unity.Resolve<WMSCrudRepository>();
            NextNumGenService nextNumSvc = unity.Resolve<NextNumGenService>();
            InvTransRecord invTransService = unity.Resolve<InvTransRecord>();

            shipping_pick_detail detail = crudRes.GetByID<shipping_pick_detail>(pickid);
            if (detail == null)
            {
                throw new BusinessException(string.Format(R("OutboundInfoService_000163"), pickid, R("OutboundInfoService_000164")));
            }
            // When PACK_QTY is set, the caller's quantity is scaled by it; e.g. PACK_QTY 12 and
            // splitQty 2 give 24.
            if (detail.PACK_QTY != null && detail.PACK_QTY > 0)
            {
                splitQty = detail.PACK_QTY.Value * splitQty;
            }
            // For PartPicked or PartShipped, the split may equal the picked quantity and only a
            // larger one is rejected; for Picked it must be strictly smaller. Any other status
            // skips this check.
            if (detail.ORDER_STATUS_SC == OrderStatus.PartPicked || detail.ORDER_STATUS_SC == OrderStatus.PartShipped)
            {
                if (splitQty > detail.PICKED_QTY)
                {
                    throw new BusinessException(R("拣货明细" + pickid + "是拣货完成状态且拆分数量等于拣货数量,不允许拆分拣货明细"));
                }
            }
            else if (detail.ORDER_STATUS_SC == OrderStatus.Picked)
            {
                if (splitQty >= detail.PICKED_QTY)
                {
                    throw new BusinessException(string.Format(R("OutboundInfoService_000165"), pickid));
                }
            }

            // Finds the containers holding this pick, then keeps only those that are neither
            // part-shipped nor shipped.
            List<string> containerIds = crudRes.GetByQuery<shipping_container_detail>(n => n.PICK_ID.Equals(pickid), true).Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList();
            containerIds = crudRes.GetByQuery<shipping_container>(c => c.STATUS != ShippingContainerStatus.PartShipped && c.STATUS != ShippingContainerStatus.Shipped && containerIds.Contains(c.SHIPPING_CONTAINER_ID), true).Select(c => c.SHIPPING_CONTAINER_ID).ToList();

            // Sum of container quantities over those open containers; it is 0 when there are none.
            decimal? containerDetailTotalQty = crudRes.GetByQuery<shipping_container_detail>(n => n.PICK_ID.Equals(pickid) && containerIds.Contains(n.SHIPPING_CONTAINER_ID), true).Sum(p => p.SCONTAINER_QTY);

            // Rejects the split if open containers hold more than the original would keep; e.g.
            // picked 10, split 4, containers 7 > 6 fails.
            if (containerDetailTotalQty > detail.PICKED_QTY - splitQty)
            {
                // A null options object still enforces the check; only an explicit false setting
                // skips it.
                if (_outboundInfoOptions == null || _outboundInfoOptions.IsCheckSplitPickContainerQty)
                {
                    throw new BusinessException(string.Format(R("OutboundInfoService_000166"), pickid, containerDetailTotalQty.Value.ToString("F2"), detail.PICKED_QTY.Value.ToString("F2"), splitQty));
                }
            }

            shipping_pick_detail splitDetail = new shipping_pick_detail();
            ShippingPickDetailQueryDTO detailQuery = new ShippingPickDetailQueryDTO();
            // The mapping round trip through the query DTO copies the original's fields onto the
            // new row.
            WmsAutoMapper.Mapper.Map<shipping_pick_detail, ShippingPickDetailQueryDTO>(detail, detailQuery);
            WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, shipping_pick_detail>(detailQuery, splitDetail);

            string newPickId = nextNumSvc.GenNextNumStr("SHIPPING_PICK_DETAIL");

            List<string> invIds = new List<string>();
            // The picked quantity here is still the value before the split. A full split needs 4
            // ids: 2 to cancel the pick and 2 for the new row. A partial split needs 6, adding 2
            // for the reduced original.
            if (detail.PICKED_QTY == splitQty)
            {
                invIds = nextNumSvc.GenNextNumStr(NextNumGenService.INV_TRANS, 4);
            }
            else
            {
                invIds = nextNumSvc.GenNextNumStr(NextNumGenService.INV_TRANS, 6);
            }

            List<inv_trans> invs = new List<inv_trans>();

            //撤回本次拣货 扣回库存 清理批次库存 将LOC库存更新到原有的数量上
            invs.AddRange(invTransService.GenerateCancelPickInvTrans(unity, uow, detail, 0, invIds.GetRange(0, 2)));

            //更新原始记录
            detail.PICKED_QTY = CommonMethod.GetDecReduce(detail.PICKED_QTY, splitQty);
            // Status is recomputed after the reduction, so a fully split original falls back to an
            // earlier status.
            CalculatePickDetailStatus(detail);
            AutoFillModelData(detail);

            //保存分割后的拣货数据
            splitDetail.PICKED_QTY = splitQty;
            // The other quantities are cleared, so the new row's status comes only from its picked
            // quantity.
            splitDetail.PICK_ID = newPickId;
            splitDetail.SHIPPED_QTY = 0M;
            splitDetail.ALLOCATED_QTY = 0M;
            splitDetail.REVIEWED_QTY = 0M;
            splitDetail.SOWING_QTY = 0M;

            CalculatePickDetailStatus(splitDetail);
            AutoFillModelData(splitDetail);

            crudRes.Insert<shipping_pick_detail>(splitDetail);
            //生成拣货库存事务，增加原拣货记录库存，为分拆后的记录拣货库存
            if (detail.PICKED_QTY > 0)
            {
                //有剩余 两条 + 拆分后的拣货详情 1条 其他负责
                invs.AddRange(invTransService.GeneratePickInvTrans(unity, uow, detail, 0, null, invIds.GetRange(2, 2)));
                //刚创建的 只有拆分的invTrans记录
                invs.AddRange(invTransService.GeneratePickInvTrans(unity, uow, splitDetail, 0, null, invIds.GetRange(4, 2)));
            }
            else
            {
                //没有剩余的话
                //正好等于说明是移库的 移库前已经检查了拣货单包含的库存批次 
                invs.AddRange(invTransService.GeneratePickInvTrans(unity, uow, splitDetail, 0, null, invIds.GetRange(2, 2)));
            }
            // The cancel and pick transactions are saved together, and Commit runs last.
            invTransService.SavePickInvTrans(invs, uow);
            uow.Commit();

            return splitDetail;
        }


        /*更新拣货明细状态*/
        /*如果没有已操作数量才会更改状态为待拣出 大于已操作数量则为拣货中二级状态*/
        public void CalculatePickDetailStatus(shipping_pick_detail pickDetail)
        {
            if (pickDetail == null)
            {
                return;
            }
            // If any of the four quantities is null, the total is null. A null total makes the > 0
            // test in BuildPickDetailStatus false, so the full status value is kept.
            decimal? regQty = pickDetail.ALLOCATED_QTY + pickDetail.PICKED_QTY + pickDetail.REVIEWED_QTY + pickDetail.SHIPPED_QTY;
            // The checks run from shipped down to allocated, and the first nonzero quantity
            // decides the status.
            if (pickDetail.SHIPPED_QTY > 0)
            {
                pickDetail.ORDER_STATUS_SC = BuildPickDetailStatus(SCM.WMS7.DTO.Enum.OrderStatus.Shipped, regQty, pickDetail.SHIPPED_QTY);
            }
            else if (pickDetail.REVIEWED_QTY > 0)
            {
                pickDetail.ORDER_STATUS_SC = BuildPickDetailStatus(SCM.WMS7.DTO.Enum.OrderStatus.Reviewed, regQty, pickDetail.REVIEWED_QTY);
            }
            else if (pickDetail.PICKED_QTY > 0)
            {
                pickDetail.ORDER_STATUS_SC = BuildPickDetailStatus(OrderStatus.Picked, regQty, pickDetail.PICKED_QTY);
            }
            else if (pickDetail.ALLOCATED_QTY > 0)
            {
                pickDetail.ORDER_STATUS_SC = BuildPickDetailStatus(OrderStatus.Allocated, regQty, pickDetail.ALLOCATED_QTY);
            }
            else
            {
                // Reached when every quantity is zero or null.
                pickDetail.ORDER_STATUS_SC = OrderStatus.New;
            }
        }

        private int BuildPickDetailStatus(int orderStatus, decimal? totalQty, decimal? currentStatusQty)
        {
            // Example: allocated 4 and picked 6 give a total of 10; 10 − 6 = 4 > 0, so the result
            // is Picked − 5. With allocated 0 the difference is 0, so the result stays Picked.
            return (totalQty - currentStatusQty) > 0 ? orderStatus - 5 : orderStatus;
        }
        #endregion

    }
}
