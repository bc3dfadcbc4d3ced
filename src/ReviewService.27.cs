/*
 * Packs everything still awaiting review on a shipping order into one new carton in a single step.
 * It first checks the order can be reviewed and loads its pick lines, keeping only those in the
 * allowed areas or locations. It then creates or reuses the order's packing header and, on
 * request, removes cartons the current user packed earlier. It writes one carton row plus one list
 * row per pick line, sets the header's review status and logs a post-review event, all in one
 * database transaction. After the commit it restores the pick lines' original reviewed quantities
 * from a dictionary and updates each pick line's status.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using Dapper;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.Review;
using SCM.WMS7.Service.Tools;
using SCM.Message.DTO.WMSDTO;
using Quantum.Framework.DataAccess.Basic.Models;
using Quantum.Framework.Common.Extensions;
using SCM.WMS7.Model.CloudModels;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.DTO.Other.ScrapConversion;
using SCM.WMS7.DTO.Other.CustomerRetourInbound;
using SCM.WMS7.DTO.ValueObject.Other;
using SCM.WMS7.DTO.ValueObject;
using Quantum.Applications;
using SCM.WMS7.DTO.Other.WebService;
using Quantum.FrameWorkCore.CommonClass;
using SCM.RoleManage.Service.IService.Common;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// Returns "Y" with a success message, or "N" with an error message; ischeckuser "Y" first
        /// undoes this user's earlier cartons on the order before repacking.
        /// </summary>
        public WebApiResult OnekeyPacking(string shippingorderid, string cartonno, WHConfigQueryDTO wh, List<string> areaidlist, string ischeckuser = "N")
        {
            // A scanned carton number is required; it is stored on the new carton as SPD_UDF1,
            // while the carton's own number is generated.
            if (string.IsNullOrEmpty(cartonno))
            {
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    //一键装箱必须扫描箱号：{0}
                    ERROR_MSG = "ReviewService_000009".WithMessage()
                };
            }
            var unity = WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var _service = unity.Resolve<OutboundFunction>();
            var orderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var repository_trade_partner = unity.Resolve<CrudRepository<shipping_trade_partner>>();

            var Repository = unity.Resolve<CrudRepository<shipping_packing>>();
            var detailRepository = unity.Resolve<CrudRepository<shipping_packing_detail>>();
            var detaillistRepository = unity.Resolve<CrudRepository<shipping_packing_detail_list>>();
            unity.Resolve<NextNumGenService>();
            var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var messageTool = _unity.Resolve<MessageTool>();

            var user = UserContext.GetLoginUser();
            string session = UserContext.GetUserSessionID();

            // The transaction covers the deletes, inserts, header write and event log; committed
            // tells the catch block whether a rollback is still possible.
            var warwork = _unitOfWork.DataContext.Database.BeginTransaction();
            var committed = false;
            try
            {
                // Any exception from this check ends in the catch block, which rolls back and
                // returns its message.
                _service.CheckShippingOrderStatus(unity, shippingorderid, OrderOptionStep.Review);
                // Loaded with AsNoTracking, so the in-memory REVIEWED_QTY changes below are not
                // saved through the context.
                List<shipping_pick_detail> pickdetaillist = _unitOfWork.DataContext.shipping_pick_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID == shippingorderid).ToList();
                if (pickdetaillist.Count > 0)
                {
                    // Narrows the lines to the given warehouse areas or locations; skipped when
                    // the order has no pick lines.
                    pickdetaillist = pickdetaillist.ExecAddAuthAreaOrLoc(wh, areaidlist);
                }
                // This return runs inside the try, so the finally block disposes the transaction
                // without a commit.
                if (!pickdetaillist.Any())
                {
                    return new WebApiResult()
                    {
                        EXEC_RESULT = "N",
                        //该出货单的任务不存在或已经被全部复核
                        ERROR_MSG = "ReviewService_000027".WithMessage()
                    };
                }

                // Only the first packing header for the order is used.
                var packinglist = Repository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid);
                var isnew = false;
                Dictionary<string, decimal> reloadData = new Dictionary<string, decimal>();
                shipping_packing packing = null;
                var orderModel = orderRepository.GetByID(shippingorderid);
                // No header yet: a new one gets a generated ID, status New and zero totals, and is
                // inserted near the end.
                if (packinglist.Count == 0)
                {
                    packing = new shipping_packing();
                    packing.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING", wh);
                    packing.PACKING_STATUS_SC = OrderStatus.New;
                    packing.PACKING_TYPE_SC = "";
                    // Order data comes from BarCodeSingle when it has it; otherwise it is mapped
                    // from the order entity and then from its trade partner record when one
                    // exists.
                    var model = BarCodeSingle.GetInstance().GetOrder(shippingorderid);
                    if (model == null)
                    {
                        model = new ShippingOrderEditDTO();
                        WmsAutoMapper.Mapper.Map(orderModel, model);
                        var tempModel = repository_trade_partner.GetByID(shippingorderid);
                        if (tempModel != null)
                        {
                            WmsAutoMapper.Mapper.Map(tempModel, model);
                        }
                    }
                    packing.SHIPPING_ORDER_ID = model.SHIPPING_ORDER_ID;
                    packing.EXTERNAL_ORDER_ID = model.EXTERNAL_ORDER_ID;
                    packing.WAYBILL_NO = model.WAYBILL_NO;
                    packing.OWNER_ID = model.OWNER_ID;
                    packing.OWNER_NAME = "";
                    packing.CUSTOMER_ID = model.CUSTOMER_ID;
                    packing.CUSTOMER_NAME = model.CUSTOMER_NAME;
                    packing.CARRIER_ID = model.CARRIER_ID;
                    packing.CARRIER_NAME = model.CARRIER_NAME;
                    packing.TOTAL_PACKING_QTY = 0;//汇总箱内品项数量
                    packing.TOTAL_CARTON_COUNT = 0;//汇总装箱箱数
                    AutoFillModelData(packing);
                    isnew = true;
                }
                else
                {
                    // An existing header keeps its totals, so the new carton adds to them.
                    packing = packinglist[0];
                    var model = BarCodeSingle.GetInstance().GetOrder(shippingorderid);
                    if (model == null)
                    {
                        model = new ShippingOrderEditDTO();
                        WmsAutoMapper.Mapper.Map(orderModel, model);
                        var tempModel = repository_trade_partner.GetByID(shippingorderid);
                        if (tempModel != null)
                        {
                            WmsAutoMapper.Mapper.Map(tempModel, model);
                        }
                    }
                    packing.SHIPPING_ORDER_ID = model.SHIPPING_ORDER_ID;
                    packing.EXTERNAL_ORDER_ID = model.EXTERNAL_ORDER_ID;
                    packing.WAYBILL_NO = model.WAYBILL_NO;
                    packing.OWNER_ID = model.OWNER_ID;
                    packing.OWNER_NAME = "";
                    packing.CUSTOMER_ID = model.CUSTOMER_ID;
                    packing.CUSTOMER_NAME = model.CUSTOMER_NAME;
                    packing.CARRIER_ID = model.CARRIER_ID;
                    packing.CARRIER_NAME = model.CARRIER_NAME;
                    AutoFillModelData(packing);
                }
                var packdetaillist = detailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid);
                // Repack mode: cartons this user made earlier are removed and their quantity is
                // taken back off the pick lines.
                if (!string.IsNullOrEmpty(ischeckuser) && ischeckuser == "Y")
                {
                    var oldpackdetaillist = packdetaillist.Where(w => w.CREATED_BY == user.UserID).ToList();
                    // Total quantity of this user's earlier cartons, to be taken back from the
                    // reviewed quantities.
                    var sum = oldpackdetaillist.Sum(s => s.CARTON_QTY);
                    if (sum > 0)
                    {
                        // Example: sum 10 over lines reviewed 6 and 8. The first line has 10 > 6,
                        // so it drops to 0 and sum becomes 4. The second line has 4 ≤ 8, so it
                        // becomes 4 and sum becomes 0, which stops the loop. The header total
                        // falls by 10. Lines with nothing reviewed are skipped.
                        foreach (var item in pickdetaillist)
                        {
                            if (item.REVIEWED_QTY != 0)
                            {
                                // Keeps each touched line's original reviewed quantity for the
                                // status update after the commit. A PICK_ID seen twice makes Add
                                // throw, and the catch then rolls back.
                                reloadData.Add(item.PICK_ID, item.REVIEWED_QTY.Value);
                                if (sum > item.REVIEWED_QTY)
                                {
                                    sum = sum - item.REVIEWED_QTY;
                                    packing.TOTAL_PACKING_QTY = packing.TOTAL_PACKING_QTY - item.REVIEWED_QTY;
                                    item.REVIEWED_QTY = 0;
                                }
                                else
                                {
                                    item.REVIEWED_QTY -= sum;
                                    packing.TOTAL_PACKING_QTY = packing.TOTAL_PACKING_QTY - sum;
                                    sum = 0;
                                }
                                if (sum == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // Each earlier carton lowers the carton count by one, and its list rows
                        // and detail row are deleted by packing ID and carton number.
                        foreach (var item in oldpackdetaillist)
                        {
                            packing.TOTAL_CARTON_COUNT = packing.TOTAL_CARTON_COUNT - decimal.One;
                            //删除
                            CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING_DETAIL_LIST", new List<string>() { "SHIPPING_PACKING_ID", "CARTON_NO" }, new List<string>() { packing.SHIPPING_PACKING_ID, item.CARTON_NO });
                            CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING_DETAIL", new List<string>() { "SHIPPING_PACKING_ID", "CARTON_NO" }, new List<string>() { packing.SHIPPING_PACKING_ID, item.CARTON_NO });
                        }
                    }
                }
                // Keeps lines with quantity still to review. A line cut from reviewed 6 to 0 above
                // counts again with all 6 picked units.
                pickdetaillist = pickdetaillist.Where(w => w.PICKED_QTY - w.REVIEWED_QTY > 0).ToList();
                // PICK_ID to location pairs, read later to fill SPDL_UDF10 on each list row.
                var models = pickdetaillist.Select(s => new { PICK_ID = s.PICK_ID, LOC = s.LOC }).Distinct().ToList();
                //以前是oblpn->loc  只是针对PDA筛选时无法筛选出库位 现改为拣货明细Loc
                var lineids = pickdetaillist.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // Order lines for the remaining pick lines, used only to add gross weight to the
                // carton.
                var orderdetaillist = _unitOfWork.DataContext.shipping_order_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID == shippingorderid && lineids.Contains(q.LINE_ID)).ToList();
                shipping_packing_detail models_detail = new shipping_packing_detail();
                models_detail.SHIPPING_PACKING_ID = packing.SHIPPING_PACKING_ID;
                // The carton number is generated per customer and order.
                models_detail.CARTON_NO = CustomerGenNext_CartonNo(packing.CUSTOMER_ID, packing.SHIPPING_ORDER_ID, unity, this._unitOfWork, wh);
                models_detail.SHIPPING_ORDER_ID = packing.SHIPPING_ORDER_ID;
                models_detail.EXTERNAL_ORDER_ID = packing.EXTERNAL_ORDER_ID;
                models_detail.WAYBILL_NO = packing.WAYBILL_NO;
                models_detail.CARTON_TYPE = "";
                // The new carton takes all outstanding quantity: picked minus reviewed, summed
                // over the remaining lines.
                models_detail.CARTON_QTY = pickdetaillist.Sum(s => s.PICKED_QTY - s.REVIEWED_QTY);
                models_detail.IS_ACTIVE = "Y";
                models_detail.CARTON_STATUS = CartonStatus.Complete;
                models_detail.REVIEW_BY = user.UserID;
                models_detail.REVIEW_DATE = DateTime.Now;
                models_detail.SPD_UDF1 = cartonno;
                models_detail.SPD_UDF3 = "ReviewService_000028".WithMessage();

                //复核时，是根据出库单装箱的方式复核，所以取出的记录是根据出库单的sku维度取出，出现的结果是从制定的区域取出的箱品项数和总件数就不在制定的区域只能在库
                //所以复核发运的箱记录信息中出现箱品项数比较大的情况
                var skucount = pickdetaillist.Select(s => s.SKU_ID).Distinct().Count();
                // SPD_UDF2 holds the number of distinct SKUs in the carton.
                models_detail.SPD_UDF2 = skucount.ToString();
                AutoFillModelData(models_detail);
                detailRepository.Insert(models_detail);
                // The header counts the new carton and stays PartReviewed until the total check
                // below.
                packing.TOTAL_CARTON_COUNT = packing.TOTAL_CARTON_COUNT + decimal.One;
                packing.PACKING_STATUS_SC = OrderStatus.PartReviewed;                
                foreach (var detailModel in pickdetaillist)
                {
                    var orderDetailList = orderdetaillist.FirstOrDefault(f => f.LINE_ID == detailModel.ORDER_LINE_ID);
                    if (orderDetailList != null)
                    {
                        // THEORY_WEIGHT adds the order line's GROSS_WGT once per pick line, so an
                        // order line split over two pick lines is added twice.
                        models_detail.THEORY_WEIGHT = CommonMethod.GetDecValue(models_detail.THEORY_WEIGHT) + CommonMethod.GetDecValue(orderDetailList.GROSS_WGT);
                    }
                    // Header total grows by the same outstanding quantity the list row records.
                    packing.TOTAL_PACKING_QTY += detailModel.PICKED_QTY - detailModel.REVIEWED_QTY;
                    var packdetaillistModel = new shipping_packing_detail_list();
                    packdetaillistModel.GUID = Guid.NewGuid().ToString("N");
                    packdetaillistModel.CARTON_NO = models_detail.CARTON_NO;
                    packdetaillistModel.SHIPPING_PACKING_ID = packing.SHIPPING_PACKING_ID;
                    packdetaillistModel.OWNER_ID = detailModel.OWNER_ID;
                    packdetaillistModel.SKU_ID = detailModel.SKU_ID;
                    packdetaillistModel.SKU_NAME = detailModel.SKU_NAME;
                    packdetaillistModel.PACK_ID = detailModel.PACK_ID;
                    packdetaillistModel.UOM_ID = detailModel.UOM_ID;
                    packdetaillistModel.EA_UOM_ID = detailModel.EA_UOM_ID;
                    packdetaillistModel.PACK_QTY = detailModel.PACK_QTY;
                    packdetaillistModel.BARCODE = detailModel.SKU_ID;
                    packdetaillistModel.PACKING_QTY = detailModel.PICKED_QTY - detailModel.REVIEWED_QTY;
                    // Always finds a match, because models was built from this same filtered list.
                    packdetaillistModel.SPDL_UDF10 = models.FirstOrDefault(f => f.PICK_ID == detailModel.PICK_ID).LOC;
                    AutoFillModelData(packdetaillistModel);
                    detaillistRepository.Insert(packdetaillistModel);
                }


                // Example: order total 20, earlier cartons 12, this carton 8 gives 20, so the
                // order becomes Reviewed; any other total leaves it PartReviewed.
                if (orderModel.TOTAL_ORDER_QTY == packing.TOTAL_PACKING_QTY)
                {
                    packing.PACKING_STATUS_SC = OrderStatus.Reviewed;
                }
                else
                {
                    packing.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                }
                // A new header is inserted and an existing one updated, both inside the same
                // transaction.
                if (isnew)
                {
                    Repository.Insert(packing);
                }
                else
                {
                    Repository.Update(packing);
                }
                // 发布出库复核后事件
                messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_OVER_REVIEWED);
                if (messageTool.IsRegisterPostStandardEventLog)
                {
                    var messageModel = new OutReviewOrderMessageDTO();
                    messageModel.ShippingPackingId = packing.SHIPPING_PACKING_ID;
                    messageModel.ShippingOrderId = shippingorderid;
                    messageModel.OrderId = shippingorderid;
                    messageModel.Type = OutReviewOrderIdType.ShippingOrder.OrdinalCode();
                    messageModel.WH_ID = CommonMethod.GetWhGid(_unity);
                    messageModel.CartonNo = cartonno;
                    messageModel.OWNER_ID = packing?.OWNER_ID;
                    messageTool.SavePostEventLog(JsonConvert.JsonSerializer(messageModel, false), shippingorderid, null, null);
                }
                // The unit of work commits first, then the database transaction; committed is then
                // set so later errors do not attempt a rollback.
                _unitOfWork.Commit(true);
                warwork.Commit();
                committed = true;
                // Messaging runs only after the data is committed.
                SendMessage(unity);
                foreach (var item in pickdetaillist)
                {
                    // Restores the original reviewed quantity changed in repack mode, so the
                    // outstanding amount is measured against the stored value.
                    if (reloadData.ContainsKey(item.PICK_ID))
                    {
                        //重新赋值
                        item.REVIEWED_QTY = reloadData[item.PICK_ID];
                    }
                    // Lines with nothing outstanding get no status update.
                    var temp_0 = item.PICKED_QTY - item.REVIEWED_QTY;
                    if (!(temp_0 <= 0))
                    {
                        var shippingOrderId = item.SHIPPING_ORDER_ID;
                        var pickId = item.PICK_ID;
                        var count = item.PACK_QTY;//如果等于0 则秘意件
                        decimal adj = 0;
                        // A PACK_QTY of zero or null uses raw units; otherwise units become packs.
                        // For example, 24 outstanding with PACK_QTY 12 gives 2.
                        if (!(count > 0))
                        {
                            adj = (item.PICKED_QTY - item.REVIEWED_QTY).Value;
                        }
                        else
                        {
                            var temp = item.PICKED_QTY - item.REVIEWED_QTY;
                            adj = temp.Value / item.PACK_QTY.Value;
                        }
                        //如果试算单个件数为0 则取拣数为0
                        UpdatePickDetialStatusAsync(shippingOrderId, pickId
                            , adj, user, session, null, OrderStatus.Reviewed, wh, 0, false, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // After a commit any exception is swallowed, and the method still returns success.
                if (!committed)
                {
                    warwork.Rollback();
                    return new WebApiResult()
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = ex.Message
                    };
                }
            }
            finally
            {
                // Runs on every path, including the early return inside the try.
                warwork.Dispose();
            }
            // Reached on success, and also after an exception that came after the commit.
            return new WebApiResult()
            {
                EXEC_RESULT = "Y",
                ERROR_MSG = "ReviewService_000016".WithMessage()
            };
        }
    }
}
