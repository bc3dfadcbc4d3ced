/*
 * Applies a reviewer's edits to the packing list lines of shipping packing orders. It carries each
 * quantity change through to the carton, the packing head and the order's pick lines.
 * UpdateShippingPackage resolves a unit of work and repositories for the given warehouse, then
 * loads in bulk the heads, cartons, pick lines and stored list rows that the request touches. It
 * walks the edited lines in order and checks each one against its stored row and the order's
 * picked and reviewed totals before staging any change for it. Changes go through the
 * repositories, and unityofwork is committed once after the loop; any error returns an "N" result
 * without reaching that commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels.SessionRegistry;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Common;
using Dapper;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        public WebApiResult UpdateShippingPackage(List<ShippingPackingDetailListEditDTO> packingdetail, RoleManage.DTO.WHConfigQueryDTO wh, string ischeckuser = "N", List<string> areaidlist = null)
        {
            // Amount taken from the head's TOTAL_CARTON_COUNT when a carton's quantity reaches
            // zero; it is never changed.
            int count = 1;
            // The unit of work and the three repositories all come from the container returned for
            // this warehouse, and only unityofwork is committed at the end.
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var unityofwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var shippingpackingdetaillist = unity.Resolve<CrudRepository<shipping_packing_detail_list>>();
            var shippingpacking = unity.Resolve<CrudRepository<shipping_packing>>();
            var shippingpackingdetail = unity.Resolve<CrudRepository<shipping_packing_detail>>();
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userSessionid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            if (packingdetail.Count <= 0)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("VAS_000147") };
            }
            // These keys drive one bulk load per table, so the loop below finds heads, cartons,
            // pick lines and stored rows in memory rather than with a query per line.
            var kyes = packingdetail.Select(s => s.GUID).Distinct().ToList();
            var shippingpackingids = packingdetail.Select(s => s.SHIPPING_PACKING_ID).Distinct().ToList();
           var shippingpackings = shippingpacking.GetByQuery(q => shippingpackingids.Contains(q.SHIPPING_PACKING_ID), true, false);
            var shippingpackingdetails = shippingpackingdetail.GetByQuery(q => shippingpackingids.Contains(q.SHIPPING_PACKING_ID), true, false);
            // With "Y", only cartons created by the logged-in user can be matched and adjusted
            // below, but the head totals and pick lines are still updated for every line.
            if (!string.IsNullOrEmpty(ischeckuser) && ischeckuser == "Y")
            {
                shippingpackingdetails = shippingpackingdetails.Where(w => w.CREATED_BY == user.UserID).ToList();
            }
            var shippingorderids = shippingpackings.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // Pick lines are read untracked for every order of the loaded heads, then passed
            // through ExecAddAuthAreaOrLoc with wh and areaidlist; an empty result skips that
            // call.
            var shippingpickdetails = unityofwork.DataContext.shipping_pick_detail.AsNoTracking().Where(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID)).ToList();
            if (shippingpickdetails.Count > 0)
            {
                shippingpickdetails = shippingpickdetails.ExecAddAuthAreaOrLoc(wh, areaidlist);
            }
            var shippingpackingdetaillists = shippingpackingdetaillist.GetByQuery(q => kyes.Contains(q.GUID), true, false);
            // This fails only when none of the requested GUIDs exists. If just some are missing,
            // the request goes on and those lines are skipped in the loop.
            if (shippingpackingdetaillists.Count <= 0)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000026") };
            }
            foreach (var item in packingdetail)
            {
                // Checks run line by line, so the first bad line ends the call even if earlier
                // lines already staged changes.
                if (string.IsNullOrEmpty(item.GUID))
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000020") };
                }
                if (string.IsNullOrEmpty(item.SHIPPING_PACKING_ID))
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000021") };
                }
                if (string.IsNullOrEmpty(item.SKU_ID))
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000022") };
                }
                // A line whose GUID has no stored row falls through with no change and no error.
                var packingdetaillist = shippingpackingdetaillists.FirstOrDefault(f => f.GUID == item.GUID);
                if (packingdetaillist != null)
                {
                    if (packingdetaillist.SKU_ID != item.SKU_ID)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000023") };
                    }
                    var packhead = shippingpackings.FirstOrDefault(f => f.SHIPPING_PACKING_ID == item.SHIPPING_PACKING_ID);
                    var pickdetailbyorder = shippingpickdetails.Where(w => w.SHIPPING_ORDER_ID == packhead.SHIPPING_ORDER_ID);
                    var pickdetaildata = pickdetailbyorder.Where(w => w.SKU_ID == item.SKU_ID).ToList();
                    // Sums cover every pick line of this SKU on the head's order; a null sum
                    // counts as 0.
                    decimal pickedqty = pickdetaildata.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                    decimal reviewedqty = pickdetaildata.Sum(s => s.REVIEWED_QTY).GetValueOrDefault();
                    if (reviewedqty > pickedqty)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000024") };
                    }
                    // The line may hold what is still unreviewed plus what it holds now. For
                    // example, picked 10, reviewed 6 and stored 4 allow up to 8, so 9 is rejected.
                    var findlistqty = (pickedqty - reviewedqty) + packingdetaillist.PACKING_QTY;
                    if (findlistqty < item.PACKING_QTY)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000025") };
                    }
                    // The change is used as new minus stored quantity. For example, stored 8 and
                    // edited 5 give -3, and the sign decides below whether review is taken back or
                    // added.
                    var updateqty = CommonMethod.GetDecReduce(item.PACKING_QTY, packingdetaillist.PACKING_QTY);
                    if (updateqty != 0)
                    {
                        // A positive quantity copies the edited values onto the stored row; a zero
                        // quantity removes the row. Either way the carton, head and pick lines are
                        // adjusted by updateqty.
                        if (item.PACKING_QTY > 0)
                        {
                            packingdetaillist = CommonMethod.MapData(item, packingdetaillist, null, "", false, false, true, false);
                            this.AutoFillModelData(packingdetaillist);
                            shippingpackingdetaillist.Update(packingdetaillist);
                        }
                        //如果数量为0，则删除装箱明细列表
                        else if (item.PACKING_QTY == 0)
                        {
                            shippingpackingdetaillist.Delete(packingdetaillist);
                        }
                        //删除未匹配的包装箱信息，更新已匹配的包装箱信息
                        var shippingPackingDetailsData = shippingpackingdetails.FirstOrDefault(f => f.SHIPPING_PACKING_ID == item.SHIPPING_PACKING_ID && f.CARTON_NO == item.CARTON_NO);
                        if (shippingPackingDetailsData != null)
                        {
                            shippingPackingDetailsData.CARTON_QTY = CommonMethod.GetDecPlus(shippingPackingDetailsData.CARTON_QTY, updateqty);
                            // A carton brought to zero is deleted and the head loses one carton.
                            // For example, carton 3 with -3 reaches 0.
                            if (shippingPackingDetailsData.CARTON_QTY == 0)
                            {
                                shippingpackingdetail.Delete(shippingPackingDetailsData);
                                packhead.TOTAL_CARTON_COUNT = packhead.TOTAL_CARTON_COUNT - count;
                            }
                            else
                            {
                                shippingpackingdetail.Update(shippingPackingDetailsData);
                            }
                        }
                        //更新包装单
                        packhead.TOTAL_PACKING_QTY = CommonMethod.GetDecPlus(packhead.TOTAL_PACKING_QTY, updateqty);
                        if (packhead.TOTAL_PACKING_QTY == 0)
                        {
                            packhead.PACKING_STATUS_SC = OrderStatus.New;
                        }
                        else
                        {
                            // The target is picked plus shipped across all SKUs of the order, not
                            // just this one. For example, 10 of A and 5 of B give 15, so a total
                            // of 15 is Reviewed and 12 is PartReviewed.
                            if (packhead.TOTAL_PACKING_QTY >= pickdetailbyorder.Sum(s => (s.PICKED_QTY + s.SHIPPED_QTY)))
                            {
                                packhead.PACKING_STATUS_SC = OrderStatus.Reviewed;
                            }
                            else
                            {
                                packhead.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                            }
                        }
                        shippingpacking.Update(packhead);
                        //更新拣货单复核数量
                        decimal reviewedqtyQQ = 0;
                        // The change is turned into pack units, always positive, with a pack size
                        // of 0 treated as 1. For example, -24 with PACK_QTY 12 gives 2.
                        if (updateqty < 0)
                        {
                            reviewedqtyQQ = (updateqty / (packingdetaillist.PACK_QTY.Value == 0 ? 1 : packingdetaillist.PACK_QTY.Value)) * (-1);
                        }
                        else
                        {
                            reviewedqtyQQ = updateqty / (packingdetaillist.PACK_QTY.Value == 0 ? 1 : packingdetaillist.PACK_QTY.Value);
                        }
                        // The pack units are spread over this SKU's pick lines in list order: a
                        // decrease takes review back from lines, an increase fills open lines, and
                        // the loop stops once the amount is covered. The objects are shared with
                        // shippingpickdetails, so later lines for the same order and SKU see these
                        // new values in their checks.
                        foreach (var data in pickdetaildata)
                        {
                            if (updateqty < 0)
                            {
                                if (!(data.REVIEWED_QTY <= 0))
                                {
                                    // The pick lines were loaded with AsNoTracking, so these
                                    // assignments only change the in-memory values used for the
                                    // comparisons. Those values are put into pack units in locals
                                    // here, before they are compared with reviewedqtyQQ.
                                    var datapackqty = (data.PACK_QTY == 0 ? 1 : data.PACK_QTY);
                                    var datareviewedqty = data.REVIEWED_QTY / datapackqty;
                                    // For example, if 2 packs must be taken back and this line has
                                    // 5 reviewed, all 2 come from it and the loop stops.
                                    if (datareviewedqty >= reviewedqtyQQ)
                                    {
                                        UpdatePickDetialStatusAsync(data.SHIPPING_ORDER_ID, data.PICK_ID, reviewedqtyQQ, user, userSessionid, null, OrderStatus.Picked, wh, 0, false, true);
                                        data.REVIEWED_QTY = CommonMethod.GetDecReduce(data.REVIEWED_QTY, reviewedqtyQQ * datapackqty);
                                        break;
                                    }
                                    else
                                    {
                                        // This line has less than needed, so all of its reviewed
                                        // packs are taken back and the rest moves on to the next
                                        // line.
                                        reviewedqtyQQ = CommonMethod.GetDecReduce(reviewedqtyQQ, datareviewedqty);
                                        UpdatePickDetialStatusAsync(data.SHIPPING_ORDER_ID, data.PICK_ID, datareviewedqty.Value, user, userSessionid, null, OrderStatus.Picked, wh, 0, false, true);
                                        data.REVIEWED_QTY = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Only lines with picked quantity not yet reviewed can take more.
                                if (CommonMethod.GetDecReduce(data.PICKED_QTY, data.REVIEWED_QTY) > 0)
                                {
                                    var datapackqty = (data.PACK_QTY == 0 ? 1 : data.PACK_QTY);
                                    var datareviewedqty = data.REVIEWED_QTY / datapackqty;
                                    var datapickedqty = data.PICKED_QTY / datapackqty;
                                    // For example, if 3 packs are needed and the line has 4 picked
                                    // and 2 reviewed, only 2 are open, so 2 go here and 1 goes to
                                    // the next line.
                                    if (CommonMethod.GetDecReduce(datapickedqty, datareviewedqty) >= reviewedqtyQQ)
                                    {
                                        UpdatePickDetialStatusAsync(data.SHIPPING_ORDER_ID, data.PICK_ID, reviewedqtyQQ, user, userSessionid, null, OrderStatus.Reviewed, wh, 0, false, true);
                                        data.REVIEWED_QTY = CommonMethod.GetDecPlus(data.REVIEWED_QTY, reviewedqtyQQ * datapackqty);
                                        break;
                                    }
                                    else
                                    {
                                        reviewedqtyQQ = CommonMethod.GetDecReduce(reviewedqtyQQ, CommonMethod.GetDecReduce(datapickedqty, datareviewedqty));
                                        UpdatePickDetialStatusAsync(data.SHIPPING_ORDER_ID, data.PICK_ID, CommonMethod.GetDecReduce(datapickedqty, datareviewedqty), user, userSessionid, null, OrderStatus.Reviewed, wh, 0, false, true);
                                        // The line is now fully reviewed in memory, matching the
                                        // amount passed just above.
                                        data.REVIEWED_QTY = data.PICKED_QTY;
                                    }
                                }
                            }
                        }

                    //更新拣货单复核数量完成
                    }
                }
            }
            // One commit covers every update and delete staged for all lines.
            unityofwork.Commit(true);
            return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("ReviewService_000016") };
        }
    }
}
