/*
 * Cancels the review of a shipping order, either for a comma-separated set of cartons or for the
 * whole order. Repositories and a unit of work come from a per-warehouse container, and the order
 * status is checked before anything is changed. Carton list and detail rows are deleted, and the
 * SHIPPING_PACKING header is then either reduced, marked partly reviewed or deleted. The order's
 * pick lines are then passed to UpdatePickDetialStatusAsync, spreading each item's cancelled
 * quantity over its lines. The deletes and updates issued here go through one unit of work that is
 * committed once at the end.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.RIA.RepositoryBase;
using SCM.Contract.WMS7.DTO.Enum;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Model.Outbound;
using SCM.WMS7.DTO.Model.Outbound.DropCheckBoardCartonManage;
using SCM.WMS7.DTO.Model.Outbound.Pick;
using SCM.WMS7.DTO.Model.Outbound.QCManage;
using SCM.WMS7.DTO.Model.Outbound.Review;
using SCM.WMS7.DTO.Model.Outbound.ShippingManage;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Cloud;
using Quantum.Framework.ExceptionEx;
using AutoMapper;
using Quantum.Framework.WebApp;
using Quantum.RIA.WebComponent;
using Microsoft.EntityFrameworkCore;
using System.Xml.Serialization;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {

        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="shippingorderid">发货单ID</param>
        /// <param name="cartonnos">要取消的箱号（多个箱号逗号隔开）</param>
        /// <param name="ischeckuser">是否判断创建人，默认传N，复核界面传Y</param>
        public void CancleReview(string shippingorderid, string cartonnos, WHConfigQueryDTO wh, string ischeckuser = "N")
        {
            // wh is passed by ref here, and the same wh is handed to every
            // UpdatePickDetialStatusAsync call below.
            var container = UnityTool.GetUnityContainer(ref wh);
            var uow = container.Resolve<UnitOfWork<scmwmsContext>>();

            var PackingRepository = container.Resolve<CrudRepository<shipping_packing>>();
            var PackingDetailListRepository = container.Resolve<CrudRepository<shipping_packing_detail_list>>();
            var picksss = container.Resolve<CrudRepository<shipping_pick_detail>>();
            var detailRepository = container.Resolve<CrudRepositoryBase>();

            var outboundService = container.Resolve<OutboundFunction>();
            // Only the first packing header of the order is used, and every later branch reads
            // SHIPPING_PACKING_ID from it, so a header must already exist for the order.
            var packingModel = PackingRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid, true, false).FirstOrDefault();
            // The user's ID drives the ischeckuser filter, and the user and session are passed to
            // each pick status update.
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            //订单状态校验
            outboundService.CheckShippingOrderStatus(container, shippingorderid, OrderOptionStep.Review, true);

            // This list stays empty on the whole-order path, which sends that path to the branch
            // that resets every pick line to 0.
            var pickDetailList = new List<shipping_packing_detail_list>();

            //复核取消
            if (!string.IsNullOrEmpty(cartonnos))
            {
                // Empty entries are dropped, so "A,,B" gives A and B, but entries are not trimmed,
                // so " B" will not match carton B.
                var cartonnoarry = cartonnos.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();

                // These are the carton list rows of this header whose carton number is in the
                // request; they are narrowed further below.
                pickDetailList = PackingDetailListRepository.GetByQuery(q => q.SHIPPING_PACKING_ID == packingModel.SHIPPING_PACKING_ID && cartonnoarry.Contains(q.CARTON_NO), true, false);

                //整单items
                var shippingPackingDetailEntityList = detailRepository.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packingModel.SHIPPING_PACKING_ID);
                //选中的items
                var selectshippingPackingDetailEntityList = shippingPackingDetailEntityList.Where(u => cartonnoarry.Contains(u.CARTON_NO)).ToList();
                //只取消自己的复核
                if (!string.IsNullOrEmpty(ischeckuser) && ischeckuser == "Y")
                {
                    // Only the exact value "Y" applies the filter; the rows left are those created
                    // by the current user.
                    selectshippingPackingDetailEntityList = selectshippingPackingDetailEntityList.Where(u => u.CREATED_BY == user.UserID).ToList();
                }
                if (selectshippingPackingDetailEntityList.Count == 0)
                {
                    // Thrown before any delete, so nothing changes when no requested carton
                    // matches; the message carries the raw carton string as passed in.
                    throw new BusinessException(string.Concat(C.R("ReviewService_000007"), ":", cartonnos));
                }

                // Deletes loop over the matched carton numbers only, so the cartons removed are
                // the same ones that are subtracted from the totals and from the picks.
                pickDetailList = pickDetailList.Where(q => selectshippingPackingDetailEntityList.Any(u => u.CARTON_NO == q.CARTON_NO)).ToList();
                // Distinct keeps a carton with several detail rows from being deleted more than
                // once; each delete is keyed on packing ID and carton number.
                foreach (var cartonno in selectshippingPackingDetailEntityList.Select(u => u.CARTON_NO).Distinct().ToList())  
                {
                    //删除箱子和箱子明细
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_PACKING_DETAIL_LIST", new List<string>() { nameof(shipping_packing_detail_list.SHIPPING_PACKING_ID), nameof(shipping_packing_detail_list.CARTON_NO) }, new List<string>() { packingModel.SHIPPING_PACKING_ID, cartonno });
                    // The detail table is filtered on the column names taken by nameof from the
                    // list entity, SHIPPING_PACKING_ID and CARTON_NO.
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_PACKING_DETAIL", new List<string>() { nameof(shipping_packing_detail_list.SHIPPING_PACKING_ID), nameof(shipping_packing_detail_list.CARTON_NO) }, new List<string>() { packingModel.SHIPPING_PACKING_ID, cartonno });
                }

                //总件数
                var reviewitemqty = selectshippingPackingDetailEntityList.Sum(m => Convert.ToDecimal(m.PACKING_QTY));
                // The sum and count come from the selected rows only, matching the cartons
                // deleted above.
                if (reviewitemqty < 0) reviewitemqty = 0;
                //总箱数
                var reviewboxqty = selectshippingPackingDetailEntityList.Count;
                // This is the count of selected detail rows, not of distinct carton numbers.
                if (reviewboxqty < 0) reviewboxqty = 0;
                // Only the packing ID goes in as a parameter; the two totals are written into the
                // SQL text as numbers.
                var packingIdParameter = uow.DataContext.Database.GetDbConnection().CreateCommand().CreateParameter();
                packingIdParameter.ParameterName = "@packingId";
                packingIdParameter.Value = packingModel.SHIPPING_PACKING_ID;
                //更新发货单主表
                var packingupdatesql = $"UPDATE SHIPPING_PACKING SET TOTAL_PACKING_QTY = TOTAL_PACKING_QTY - {reviewitemqty},TOTAL_CARTON_COUNT = TOTAL_CARTON_COUNT - {reviewboxqty} WHERE SHIPPING_PACKING_ID = @packingId;";
                // When every detail row of the header was selected, for example 3 rows with 3
                // selected, the header is deleted; otherwise it is marked partly reviewed.
                if (shippingPackingDetailEntityList.Count == 0 || shippingPackingDetailEntityList.Count == reviewboxqty)
                {
                    //删除发货单主表的复核信息
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_PACKING", nameof(shipping_packing.SHIPPING_PACKING_ID), packingModel.SHIPPING_PACKING_ID);
                }
                else
                {
                    // Appended to the same text so both statements run in one ExecSql call sharing
                    // @packingId.
                    packingupdatesql += $"UPDATE SHIPPING_PACKING SET PACKING_STATUS_SC = {OrderStatus.PartReviewed} WHERE SHIPPING_PACKING_ID = @packingId;";
                }
                // On the delete path this UPDATE runs after the header row is gone and matches no
                // row.
                CommonMethod.ExecSql(uow.DataContext, packingupdatesql, packingIdParameter);
            }
            else //全部取消复核
            {
                //删除箱子清单和箱子明细
                CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_PACKING_DETAIL_LIST", nameof(packingModel.SHIPPING_PACKING_ID), packingModel.SHIPPING_PACKING_ID);
                // The whole-order path deletes by packing ID alone and ignores ischeckuser.
                CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_PACKING_DETAIL", nameof(packingModel.SHIPPING_PACKING_ID), packingModel.SHIPPING_PACKING_ID);
                //删除发货单主表的复核信息
                CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_PACKING", nameof(packingModel.SHIPPING_PACKING_ID), packingModel.SHIPPING_PACKING_ID);
            }


            //更新明细皮卡复核数量
            var pickdetaillist = uow.DataContext.shipping_pick_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID == packingModel.SHIPPING_ORDER_ID).ToList();
            // Non-empty only on the carton path, where it holds the list rows of the cancelled
            // cartons.
            if (pickDetailList.Count > 0)
            {
                //箱子清单中的相同SKU合并计算总件数（面单先与皮卡出来的SKU数可能不一样）
                //去重后的SKU列表（项次可能不同如：子母件拆分）
                var skuids_forcartonno = pickDetailList.Select(m => m.ITEM_ID).Distinct().ToList();
                //按照面单 分配汇总到皮卡
                var cur_packpickdetail = pickdetaillist.Where(m => skuids_forcartonno.Contains(m.ITEM_ID)).ToList();

                //点击取消复核的箱子已复核数量
                foreach (var cartonnopick in skuids_forcartonno)
                {
                    //面单中相同SKU总数量
                    decimal? reviewedQty = pickDetailList.Where(q => q.ITEM_ID == cartonnopick).Sum(q => q.PACKING_QTY);
                    // Lines with a null REVIEWED_QTY pass this filter through ?? 0. Example with
                    // PACK_QTY 1: cancelled total 5 over lines of 2 and 4; the first line gives
                    // back all 2 and is called with 0, leaving 3, then the second line covers 3
                    // and the loop stops.
                    foreach (var item in cur_packpickdetail.Where(m => m.ITEM_ID == cartonnopick && (m.REVIEWED_QTY ?? 0) >= 0).ToList())
                    {
                        // A line with nothing reviewed has nothing to give back.
                        if (item.REVIEWED_QTY == 0)
                        {
                            continue;
                        }
                        //层级关系，使用包装个数计算方法
                        item.REVIEWED_QTY = item.REVIEWED_QTY / item.PACK_QTY;
                        //面单数量与皮卡数量相当
                        if (item.REVIEWED_QTY >= reviewedQty)
                        {
                            //设置皮卡状态
                            UpdatePickDetialStatusAsync(item.SHIPPING_ORDER_ID, item.PICK_ID, (reviewedQty ?? 0), user, sessionId, null, OrderStatus.Picked, wh, 0, false);

                            // When this line covers the rest, it absorbs the whole remainder and
                            // the loop stops. Example: line 5, remaining 3, the pick is reduced by
                            // 3 and the local value becomes 2.
                            item.REVIEWED_QTY = CommonMethod.GetDecReduce(item.REVIEWED_QTY, reviewedQty);
                            // Stops spreading this SKU only; the outer loop goes on to the next
                            // SKU.
                            break;
                        }
                        else
                        {
                            //皮卡数量比面单中数量少
                            reviewedQty = CommonMethod.GetDecReduce(reviewedQty, item.REVIEWED_QTY);
                            //设置皮卡状态
                            UpdatePickDetialStatusAsync(item.SHIPPING_ORDER_ID, item.PICK_ID, 0, user, sessionId, null, OrderStatus.Picked, wh, 0, false);

                            // The pick lines were read with AsNoTracking, so this and the other
                            // local changes are not saved by the commit; they only track how much
                            // is left to spread.
                            item.REVIEWED_QTY = 0;
                        }
                    }
                }
            }
            else
            {
                // On the whole-order path every pick line of the order is called with reviewed
                // quantity 0.
                foreach (var item in pickdetaillist)
                {
                    //设置皮卡状态
                    UpdatePickDetialStatusAsync(item.SHIPPING_ORDER_ID, item.PICK_ID, 0, user, sessionId, null, OrderStatus.Picked, wh, 0, false);
                }
            }

            // Commits the deletes and SQL updates issued through this unit of work.
            uow.Commit(true);
        }
    }
}
