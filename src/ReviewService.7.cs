/*
 * Handles the review of outbound shipping orders. The one-key review rebuilds an order's packing
 * records so that each unit of each eligible order line becomes its own completed carton. The
 * carrier check tells whether the order's carrier uses electronic waybills at one particular
 * generation setting. The validator resolves a scanned number, or a single-type wave, to the first
 * order that passes the review status checks. The barcode lookup returns the order lines for a SKU
 * that are still open for review. The one-key review does all of its deletes, inserts and updates
 * inside one database transaction and sends messages only after that transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;

using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Review;
using SCM.WMS7.Service.Tools;


namespace SCM.WMS7.Service
{

    public partial class ReviewService : BaseService
        , IReviewService
    {
        /// <summary>
        /// 一键复核
        /// </summary>
        public List<ShippingPackingDetailEditDTO> OnekeyPacking(shipping_order shippingorderModel)
        {
            #region 一键复核
            int ls = 1;
            // Gets one entry per carton created, in creation order; it stays empty when the order
            // has no eligible lines or when every line has a quantity of zero or less.
            List<ShippingPackingDetailEditDTO> list = new List<ShippingPackingDetailEditDTO>();
            // Every repository, the number generator, the message tool and the unit of work used
            // below are resolved from this one context, and the transaction is opened on that unit
            // of work's data context.
            IWmsWorkContext unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            //1）检查订单状态：订单未清关、清关中、已关闭，或者已复核的订单，不允许复核
            var outboundFunction = unity.Resolve<OutboundFunction>();
            var _shippingOrderCrud = unity.Resolve<CrudRepository<shipping_order>>();

            var _shippingTradePartnerCrud = unity.Resolve<CrudRepository<shipping_trade_partner>>();

            var _shippingPackingCrud = unity.Resolve<CrudRepository<shipping_packing>>();
            var _shippingPackingDetailCrud = unity.Resolve<CrudRepository<shipping_packing_detail>>();
            var _shippingPackingDetailListCrud = unity.Resolve<CrudRepository<shipping_packing_detail_list>>();

            var _nextNumGenService = unity.Resolve<NextNumGenService>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var _messageTool = unity.Resolve<MessageTool>();
            // Registered before any work; inside the carton loop, IsRegisterPostStandardEventLog
            // is checked before each per-carton message is saved.
            _messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_OVER_REVIEWED);
            // Read once. user.UserID stamps REVIEW_BY on every carton, and both the user and the
            // session id are passed to each line-status update.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            // Everything from the status check to the final insert runs in this transaction. Any
            // exception rolls it back and is rethrown, so a failed review leaves no partly written
            // packing rows.
            using (var dbtran = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Runs inside the transaction before anything is written. An order that fails
                    // this check throws into the catch below, and no packing data is touched.
                    outboundFunction.CheckShippingOrderStatus(unity,
                            shippingorderModel.SHIPPING_ORDER_ID,
                            OrderOptionStep.Review,
                      false,
                      true,
                      isCheckExec: true);
                    #region 一键复核
                    //1）获取此订单明细信息，且订单明细的订单状态小于等于已复核
                    List<shipping_order_detail> shippingorderdetailList = unitOfWork.DataContext.shipping_order_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID == shippingorderModel.SHIPPING_ORDER_ID && q.ORDER_STATUS_SC <= OrderStatus.Reviewed).ToList();
                    //2）获取此订单的装箱信息，如果无相关装箱信息则创建
                    List<shipping_packing> shippingpackingList = _shippingPackingCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderModel.SHIPPING_ORDER_ID);
                    // True only when no packing header exists yet. A new header is inserted once,
                    // after the loop, while an existing header is updated after each carton.
                    bool isNewAdd = false;
                    shipping_packing shippingpackingModel = null;
                    // Only the first packing record found is reused; any further packing records
                    // for the order are left unchanged.
                    if (shippingpackingList.Count == 0)
                    {
                        shippingpackingModel = new shipping_packing();
                        //主表中，将装箱单Id置空，然后根据箱号规则传入特定单据类型去生成单据号；
                        shippingpackingModel.SHIPPING_PACKING_ID = _nextNumGenService.GenNextNumStr("SHIPPING_PACKING");
                        //状态：新增
                        shippingpackingModel.PACKING_STATUS_SC = OrderStatus.New;
                        //类型： 外部的没有初始值，内部的通过此订单是否板装箱的状态判断
                        shippingpackingModel.PACKING_TYPE_SC = "";
                        // Order data comes from BarCodeSingle first. Only when that returns null
                        // is it built from the passed model and from the trade-partner row, which
                        // is fetched by the order id.
                        ShippingOrderEditDTO dto = BarCodeSingle.GetInstance().GetOrder(shippingorderModel.SHIPPING_ORDER_ID);
                        if (dto == null)
                        {
                            dto = new ShippingOrderEditDTO();
                            WmsAutoMapper.Mapper.Map(shippingorderModel, dto);
                            var tp = _shippingTradePartnerCrud.GetByID(shippingorderModel.SHIPPING_ORDER_ID);
                            if (tp != null)
                            {
                                WmsAutoMapper.Mapper.Map(tp, dto);
                            }
                        }
                        shippingpackingModel.SHIPPING_ORDER_ID = dto.SHIPPING_ORDER_ID;
                        shippingpackingModel.EXTERNAL_ORDER_ID = dto.EXTERNAL_ORDER_ID;
                        shippingpackingModel.WAYBILL_NO = dto.WAYBILL_NO;
                        //货主
                        shippingpackingModel.OWNER_ID = dto.OWNER_ID;
                        // The owner id is copied, but the owner name is always stored as an empty
                        // string.
                        shippingpackingModel.OWNER_NAME = "";
                        //客户
                        shippingpackingModel.CUSTOMER_ID = dto.CUSTOMER_ID;
                        shippingpackingModel.CUSTOMER_NAME = dto.CUSTOMER_NAME;
                        //承运商
                        shippingpackingModel.CARRIER_ID = dto.CARRIER_ID;
                        shippingpackingModel.CARRIER_NAME = dto.CARRIER_NAME;

                        // Both totals start from zero because the loop accumulates them from
                        // scratch, one carton at a time.
                        shippingpackingModel.TOTAL_PACKING_QTY = 0;
                        shippingpackingModel.TOTAL_CARTON_COUNT = 0;

                        AutoFillModelData(shippingpackingModel);
                        isNewAdd = true;
                    }
                    else
                    {
                        // The existing header gets the same field refresh as a new one, but it is
                        // saved right away with Update because it already exists.
                        shippingpackingModel = shippingpackingList[0];
                        ShippingOrderEditDTO dto = BarCodeSingle.GetInstance().GetOrder(shippingorderModel.SHIPPING_ORDER_ID);
                        if (dto == null)
                        {
                            // Same fallback as the new-header branch; here the mapper creates the
                            // DTO instead of filling one that was created beforehand.
                            dto = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingorderModel);
                            var tp = _shippingTradePartnerCrud.GetByID(shippingorderModel.SHIPPING_ORDER_ID);
                            if (tp != null)
                            {
                                WmsAutoMapper.Mapper.Map(tp, dto);
                            }
                        }
                        shippingpackingModel.SHIPPING_ORDER_ID = dto.SHIPPING_ORDER_ID;
                        shippingpackingModel.EXTERNAL_ORDER_ID = dto.EXTERNAL_ORDER_ID;
                        shippingpackingModel.WAYBILL_NO = dto.WAYBILL_NO;
                        //货主
                        shippingpackingModel.OWNER_ID = dto.OWNER_ID;
                        shippingpackingModel.OWNER_NAME = "";
                        //客户
                        shippingpackingModel.CUSTOMER_ID = dto.CUSTOMER_ID;
                        shippingpackingModel.CUSTOMER_NAME = dto.CUSTOMER_NAME;
                        //承运商
                        shippingpackingModel.CARRIER_ID = dto.CARRIER_ID;
                        shippingpackingModel.CARRIER_NAME = dto.CARRIER_NAME;

                        // These resets matter for a re-review: the old detail rows are deleted
                        // just below, so totals that were kept would count cartons that no longer
                        // exist.
                        shippingpackingModel.TOTAL_PACKING_QTY = 0;
                        shippingpackingModel.TOTAL_CARTON_COUNT = 0;

                        AutoFillModelData(shippingpackingModel);
                        _shippingPackingCrud.Update(shippingpackingModel);
                    }
                    //还是要清空了重新插入
                    CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SHIPPING_PACKING_DETAIL_LIST", "SHIPPING_PACKING_ID", shippingpackingModel.SHIPPING_PACKING_ID);
                    // With the delete just before it, this drops every list row and detail row
                    // under this packing id. Running the review again replaces the earlier cartons
                    // rather than adding to them.
                    CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SHIPPING_PACKING_DETAIL", "SHIPPING_PACKING_ID", shippingpackingModel.SHIPPING_PACKING_ID);
                    // Only lines whose status is at most Reviewed were loaded. For each line the
                    // inner loop runs once per unit, with qty from 1 up to ORDER_QTY, so ORDER_QTY
                    // 3 produces three cartons and a value of 0 or less produces none.
                    foreach (var shippingorderdetailModel in shippingorderdetailList)
                    {
                        //一条明细可能对应多个箱
                        for (int qty = 1; qty < shippingorderdetailModel.ORDER_QTY + 1; qty++)
                        {
                            //2）计算装箱号；
                            string cartonno = CustomerGenNext_CartonNo(shippingpackingModel.CUSTOMER_ID,
                                shippingpackingModel.SHIPPING_ORDER_ID,
                                unity,
                                _unitOfWork);
                            //3）插入装箱详表list表；指单个箱子内具体的物料信息
                            shipping_packing_detail_list shippingpackingdetaillistModel = new shipping_packing_detail_list();
                            // The "N" format gives 32 hex digits with no hyphens.
                            shippingpackingdetaillistModel.GUID = Guid.NewGuid().ToString("N");
                            shippingpackingdetaillistModel.CARTON_NO = cartonno;
                            //指装箱单ID
                            shippingpackingdetaillistModel.SHIPPING_PACKING_ID = shippingpackingModel.SHIPPING_PACKING_ID;
                            //货主编码:指该次复核产生的物料装入的箱的货主
                            shippingpackingdetaillistModel.OWNER_ID = shippingorderdetailModel.OWNER_ID;
                            //物料编码:指该次复核产生的物料装入的箱的物料编码
                            shippingpackingdetaillistModel.SKU_ID = shippingorderdetailModel.SKU_ID;
                            //物料说明(名称):指该次复核产生的物料装入的箱的物料名称;
                            shippingpackingdetaillistModel.SKU_NAME = shippingorderdetailModel.SKU_NAME;
                            //包装编码:指该次复核产生的物料装入的箱的物料包装编码;
                            shippingpackingdetaillistModel.PACK_ID = shippingorderdetailModel.PACK_ID;
                            //包装UOM:指该次复核产生的物料装入的箱的物料包装UOM;
                            shippingpackingdetaillistModel.UOM_ID = shippingorderdetailModel.UOM_ID;
                            //uom单位:指该次复核产生的物料装入的箱的物料uom单位;
                            shippingpackingdetaillistModel.EA_UOM_ID = shippingorderdetailModel.EA_UOM_ID;
                            //换算比:指该次复核产生的物料装入的箱的物料换算比;
                            shippingpackingdetaillistModel.PACK_QTY = shippingorderdetailModel.PACK_QTY;
                            //原文
                            shippingpackingdetaillistModel.BARCODE = shippingorderdetailModel.SKU_ID;
                            //包装复核数量:指该次复核产生的物料装入的箱的物料复核包装数量；
                            shippingpackingdetaillistModel.PACKING_QTY = 1 * shippingorderdetailModel.PACK_QTY;
                            // In each carton, the list row carries the SKU detail, and PACKING_QTY
                            // is one unit times PACK_QTY; with PACK_QTY 6 that gives 6.
                            AutoFillModelData(shippingpackingdetaillistModel);
                            _shippingPackingDetailListCrud.Insert(shippingpackingdetaillistModel);

                            //4）插入装箱详表表；
                            //装箱详表表存储了此箱单箱所有物料的复核情况信息。
                            //外部只获取此表信息
                            //包含了所有物料的复核包装数量汇总，以及材积、重量信息。
                            shipping_packing_detail shippingpackingdetailModel = new shipping_packing_detail();
                            //装箱单id
                            shippingpackingdetailModel.SHIPPING_PACKING_ID = shippingpackingModel.SHIPPING_PACKING_ID;
                            //箱号
                            shippingpackingdetailModel.CARTON_NO = cartonno;
                            //订单编码:与装箱主表的订单编码相同
                            shippingpackingdetailModel.SHIPPING_ORDER_ID = shippingpackingModel.SHIPPING_ORDER_ID;
                            // The order, external order and waybill numbers are copied from the
                            // header, which has already been refreshed from the DTO, not from the
                            // order line.
                            shippingpackingdetailModel.EXTERNAL_ORDER_ID = shippingpackingModel.EXTERNAL_ORDER_ID;
                            //运单号:此订单对应的运单号;
                            shippingpackingdetailModel.WAYBILL_NO = shippingpackingModel.WAYBILL_NO;
                            //箱型
                            shippingpackingdetailModel.CARTON_TYPE = "";
                            //箱数:此次复核包装一箱填1；
                            shippingpackingdetailModel.CARTON_QTY = 1;
                            // Each detail row is one active carton: CARTON_QTY is 1 and the status
                            // is Complete, so every carton is finished as soon as it is created.
                            shippingpackingdetailModel.IS_ACTIVE = "Y";

                            //箱状态:1=完成复核
                            shippingpackingdetailModel.CARTON_STATUS = CartonStatus.Complete;
                            //理论重SKU:加上这次复核包装具体的物料重
                            shippingpackingdetailModel.THEORY_WEIGHT = CommonMethod.GetDecValue(shippingpackingdetailModel.THEORY_WEIGHT) + CommonMethod.GetDecValue(shippingorderdetailModel.GROSS_WGT);
                            //复核人
                            shippingpackingdetailModel.REVIEW_BY = user.UserID;
                            //复核时间
                            shippingpackingdetailModel.REVIEW_DATE = DateTime.Now;

                            AutoFillModelData(shippingpackingdetailModel);

                            // Each list row is paired one-to-one with this detail row through the
                            // shared CARTON_NO.
                            _shippingPackingDetailCrud.Insert(shippingpackingdetailModel);

                            //汇总主表内的总复核包装数量字段；以及累计总数量；
                            shippingpackingModel.TOTAL_PACKING_QTY = shippingpackingModel.TOTAL_PACKING_QTY + 1 * shippingorderdetailModel.PACK_QTY;
                            // Running totals. With PACK_QTY 6 and ORDER_QTY 2, TOTAL_PACKING_QTY
                            // goes 6 then 12 and TOTAL_CARTON_COUNT goes 1 then 2.
                            shippingpackingModel.TOTAL_CARTON_COUNT = shippingpackingModel.TOTAL_CARTON_COUNT + 1;
                            // This assignment is always overwritten by the if/else that follows.
                            shippingpackingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                            // Reviewed only when the running total exactly equals TOTAL_ORDER_QTY.
                            // For example, with an order total of 12, the first carton gives 6 and
                            // PartReviewed, and the second gives 12 and Reviewed. The last
                            // carton's result is the one that remains.
                            if (shippingorderModel.TOTAL_ORDER_QTY == shippingpackingModel.TOTAL_PACKING_QTY)
                            {
                                shippingpackingModel.PACKING_STATUS_SC = OrderStatus.Reviewed;
                            }
                            else
                            {
                                shippingpackingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                            }

                            // A new header is not yet in the database, so it is only changed in
                            // memory here and inserted after the loop.
                            if (isNewAdd == false)
                            {
                                _shippingPackingCrud.Update(shippingpackingModel);
                            }
                            //更新修改订单明细信息
                            UpdatePickDetialStatusAsync(shippingorderdetailModel.SHIPPING_ORDER_ID,
                                string.Empty,
                                1,
                                user,
                                userssid,
                                unity,
                                OrderStatus.Reviewed,
                                orderlineid: shippingorderdetailModel.LINE_ID);
                            // Each carton is reported to the caller by order id, packing id and
                            // carton number. The order-line status update just above runs once per
                            // carton with a quantity of 1.
                            list.Add(new ShippingPackingDetailEditDTO
                            {
                                SHIPPING_ORDER_ID = shippingpackingdetailModel.SHIPPING_ORDER_ID,
                                SHIPPING_PACKING_ID = shippingpackingdetailModel.SHIPPING_PACKING_ID,
                                CARTON_NO = shippingpackingdetailModel.CARTON_NO
                            });


                            // Messages are saved only when the event code registered at the start
                            // is active.
                            if (_messageTool.IsRegisterPostStandardEventLog)
                            {
                                // One message per carton, identifying the carton and using the
                                // shipping order id as both ShippingOrderId and OrderId.
                                string msg = JsonConvert.JsonSerializer(new Message.DTO.WMSDTO.OutReviewOrderMessageDTO()
                                {
                                    ShippingPackingId = shippingpackingModel.SHIPPING_PACKING_ID,
                                    CartonNo = cartonno,
                                    ShippingOrderId = shippingpackingModel.SHIPPING_ORDER_ID,
                                    OrderId = shippingpackingModel.SHIPPING_ORDER_ID,
                                    Type = OutReviewOrderIdType.OrderId.OrdinalCode(),
                                    WH_ID = CommonMethod.GetWhGid(_unity),
                                    OWNER_ID = shippingpackingModel.OWNER_ID
                                }, false);

                                // The order id is stored as the business number, so all of this
                                // order's carton messages share it.
                                _messageTool.SavePostEventLog(msg, bizNo: shippingpackingModel.SHIPPING_ORDER_ID);
                            }

                        }
                    }
                    //插入装箱主表；
                    if (isNewAdd == true)
                    {
                        // Inserted last, so the new header is written with its final totals and
                        // status.
                        _shippingPackingCrud.Insert(shippingpackingModel);
                    }
                    #endregion
                    // The unit of work's pending changes are committed first, and then the
                    // database transaction opened above.
                    unitOfWork.Commit(true);
                    dbtran.Commit();
                    // Runs only after both commits succeed, so messages follow data that has
                    // already been saved.
                    SendMessage(unity);
                }
                catch (Exception ex)
                {
                    // Undoes every delete, insert and update made in this call before the
                    // exception is passed on.
                    dbtran.Rollback();
                    throw ex;
                }
            }
            #endregion
            // Holds one entry per carton, in the order the cartons were created.
            return list;
        }

        /// <summary>
        /// 检验获取绩效是否电子面单
        /// </summary>
        public string CheckShippingIsPrintByCarrier(string shippingOrderId)
        {
            // Starts as "N". It becomes "Y" only when the trade partner exists, has a non-empty
            // CARRIER_ID, and its carrier has IS_ELECTRO_WAYBILL "Y" and WAYBILL_GENERATE_TIME
            // "40".
            string r = "N";
            // The trade partner is keyed by the shipping order id; a missing row leaves the result
            // "N".
            var tp = WorkContextExtensions.CR(_unity, _shippingTradePartnerCrud).GetByID(shippingOrderId);
            if (tp != null && !string.IsNullOrEmpty(tp.CARRIER_ID))
            {
                var carr = WorkContextExtensions.CR(_unity, _carrierCrud).GetByID(tp.CARRIER_ID);
                if (carr != null)
                {
                    // Both comparisons are exact and case-sensitive, so values such as "y" or "
                    // 40" give "N".
                    if (carr.IS_ELECTRO_WAYBILL == "Y" && carr.WAYBILL_GENERATE_TIME == "40")
                        r = "Y";
                }
            }

            return r;
        }

        /// <summary>
        /// 校验单号
        /// </summary>
        /// <param name="id">单号</param>
        /// <param name="toLoc">大包位</param>
        /// <param name="isCheckComplete">是否检查订单单据必须完成容器状态</param>
        /// <param name="isWave">是否波次单</param>
        /// <param name="isCheckExec">是否检查订单明细执行状态</param>
        /// <returns></returns>
        public ShippingOrderEditDTO ValidateShippingOrder(string id, string toLoc, bool isCheckComplete = true, bool isWave = false, bool isCheckExec = true)
        {
            // Candidate orders: at most one in the normal case, every order of the wave in the
            // wave case.
            List<ShippingOrderEditDTO> list = new List<ShippingOrderEditDTO>();
            //获取order 操作类 非构造必实例，
            OutboundFunction out_OutboundFunction = _unity.Resolve<OutboundFunction>();
            //拦截提示
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            // Captured here on the calling thread and passed explicitly to the background task
            // further down.
            string userssid = UserContext.GetUserSessionID();
            List<shipping_order> datas;
            if (!isWave)
            {
                // The scanned id is matched against the order id, both external order ids and the
                // waybill number, so one scan can match several orders.
                datas = _repo.GetByQuery<shipping_order>(q => q.SHIPPING_ORDER_ID == id || q.EXTERNAL_ORDER_ID == id || q.EXTERNAL_ORDER_ID2 == id || q.WAYBILL_NO == id);

                if (datas.Count > 0)
                {
                    // Only the first match is mapped. If nothing matches, the list stays empty and
                    // the method returns null without throwing.
                    ShippingOrderEditDTO dto = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(datas.First());
                    string orderId = datas.First().SHIPPING_ORDER_ID;
                    var trade_partner = _repo.Get<shipping_trade_partner>(g => g.SHIPPING_ORDER_ID == orderId);
                    if (trade_partner != null)
                    {
                        WmsAutoMapper.Mapper.Map(trade_partner, dto);
                    }
                    list.Add(dto);
                }
            }
            else
            {
                //检查传入的单号是否匹配只存在此条单号匹配，避免波次重复扫码 虽然关联的黑名单重复扫码情况不会出现，
                var RE_WAVE = _repo.Get<wave>(w => w.WAVE_ID == id);
                // A wave id that does not exist throws at once.
                if (RE_WAVE == null)
                {
                    throw new BusinessException(C.R("Outbound_001193"));
                }
                // Only waves of type "Single" are accepted; any other type throws.
                if (RE_WAVE.WAVE_TYPE != "Single")
                {
                    throw new BusinessException(C.R("Outbound_001194"));
                }
                // Unlike a non-wave scan, a wave with no orders throws instead of returning null.
                datas = _repo.GetByQuery<shipping_order>(q => q.WAVE_ID == id);
                if (datas.Count > 0)
                {
                    List<String> orderIds = datas.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    // Trade partners for all wave orders are fetched in one query and matched in
                    // memory. An order without one keeps only its order fields.
                    List<shipping_trade_partner> trade_partners = _repo.GetByQuery<shipping_trade_partner>(g => orderIds.Contains(g.SHIPPING_ORDER_ID));

                    foreach (var item in datas)
                    {
                        ShippingOrderEditDTO dto = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(item);
                        var trade_partner = trade_partners.FirstOrDefault(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);

                        if (trade_partner != null)
                        {
                            WmsAutoMapper.Mapper.Map(trade_partner, dto);
                        }
                        list.Add(dto);
                    }

                }
                else
                {
                    throw new BusinessException(C.R("Outbound_001195"));
                }
            }
            List<string> errors = new List<string>();
            ShippingOrderEditDTO editDto = null;
            // The first order that passes every check is returned, and the loop stops. Each
            // failing order's exception message is collected, and the next candidate is tried.
            foreach (ShippingOrderEditDTO orderModel in list)
            {
                try
                {
                    //状态检验
                    out_OutboundFunction.CheckShippingOrderStatus(_unity, orderModel.SHIPPING_ORDER_ID, OrderOptionStep.Review, false, isCheckComplete, isCheckExec: isCheckExec);

                    // Finds the entity behind this DTO; it is passed to the cancel-record check
                    // below.
                    var mo = datas.First(p => p.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                    out_OutboundFunction.InterceptOrderByCancelOrderRecord(_unity, new List<shipping_order>() { mo }, BusinessOrderType.PickingOrder.ToString());
                    // The flag is trimmed and upper-cased before comparing, so " y " also counts
                    // as cancelled.
                    if (!string.IsNullOrEmpty(mo.IS_CANCEL) && mo.IS_CANCEL.Trim().ToUpper() == "Y")
                    {
                        orderModel.IS_CANCEL = mo.IS_CANCEL;
                        string _ToLoc = toLoc;
                        // A blank toLoc falls back to the SYS-10014 setting's VALUE.
                        if (string.IsNullOrWhiteSpace(_ToLoc))
                        {
                            var sys_10014 = CacheMethod.GetSysSetting("SYS-10014", _unity);
                            _ToLoc = sys_10014.VALUE;
                        }
                        // The cancel warning is logged on a separate scoped task. The order is
                        // still returned, with IS_CANCEL set, so the caller can act on it.
                        Quantum.Framework.ScopedTask.Run(taskUnity =>
                        {
                            //只保存预警info，通知
                            var json = JsonConvert.JsonSerializer(
                        new
                        {
                            WH_ID = orderModel.WH_ID,
                            SHIPPING_ORDER_ID = orderModel.SHIPPING_ORDER_ID,
                            EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID,
                            WAYBILL_NO = orderModel.WAYBILL_NO,
                            FUNCTION = OrderOptionStep.Cancelled.ToString(),
                            TOLOC = _ToLoc
                        });
                            MessageTool.SaveEventLog("WMS", C.R("ReviewService_000036"), json, loginUser: user, userssid: userssid, billId: orderModel.SHIPPING_ORDER_ID);
                        });
                    }
                    // The first passing order ends the search, even when later wave orders would
                    // also pass.
                    editDto = orderModel;
                    break;
                }
                catch (Exception ex)
                {
                    // Only the message text is kept. The first message becomes the error a
                    // non-wave caller sees.
                    errors.Add(ex.Message);
                    continue;
                }
            }
            if (editDto == null)
            {
                // For a wave, one general message is thrown no matter how many orders failed or
                // why.
                if (isWave)
                {
                    throw new BusinessException(C.R("Outbound_001196"));
                }
                else
                {
                    // A non-wave scan that matched no order has no errors, so it falls through and
                    // returns null.
                    if (errors.Any())
                    {
                        throw new BusinessException(errors.First());
                    }
                }
            }
            // Null only for a non-wave scan that matched nothing; otherwise it is the first order
            // that passed.
            return editDto;
        }

        /// <summary>
        /// 根据系统条码查询
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuBarCode"></param>
        /// <returns></returns>
        private List<shipping_order_detail> GetDetailByBarCode(IWmsWorkContext unity, string shippingOrderId, string skuBarCode)
        {
            // Resolves the scanned barcode to a SKU id for this order. A null or empty result
            // skips the query and returns null.
            string _skuId = GetSkuIdByBarcode(unity, shippingOrderId, skuBarCode);
            if (!string.IsNullOrEmpty(_skuId))
            {
                // Lines already reviewed, cancelled or closed are excluded, so only lines that can
                // still be reviewed are returned.
                var notIncludeStatus = new[]
                {
                    OrderStatus.Reviewed,
                    CommonStatus.Cancelled,
                    CommonStatus.Closed
                };
                //查询订单明细表
                var dat = WorkContextExtensions.CR(unity, _shippingOrderDetailCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId && q.SKU_ID == _skuId && !notIncludeStatus.Contains(q.ORDER_STATUS_SC), false);
                // A query with no results is turned into null as well.
                if (dat != null && dat.Count > 0)
                {
                    return dat;
                }
            }
            // The caller gets null, never an empty list, whether the barcode did not resolve or no
            // open line matched, so it must check for null.
            return null;
        }
    }
}
