/*
 * Handles outbound review, where each item scanned at the review desk becomes a packing record.
 * GetShippingOrder looks up an order by any of four identifiers and can store it, its first detail
 * line and that SKU's barcodes in the BarCodeSingle singleton. ScanSkuBarCode reads that cached
 * order back when it creates the order's first packing record, so calling GetShippingOrder first
 * with isRefresh saves a reload. Each scan checks the order through the interception manager, adds
 * one packing record per order if none exists, and adds one carton and one carton line per scan.
 * It then logs the operation, commits, and finally updates the pick detail status. The constructor
 * resolves the repositories, unit of work, login user and warehouse once, and every method shares
 * them; the file also provides daily wave print counts and carton number generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound ;
using Quantum.FrameWorkCore.LogicException;
using SCM.WMS7.Service.Outbound.SerialNo;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.DataRepository;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.EFEx.EFConstraint;
using SCM.Contract.Cloud.CloudService;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Data;
using System.Dynamic;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using WmsCommon;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using Microsoft.Win32.SafeHandles;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.NextNumGeneration;
using Quantum.Applications;
using SCM.WMS7.DTO.Data.WaveManage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Data.AES;
using Dapper;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.ExtendModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Review;
using SCM.WMS7.Service.Outbound.Review;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        #region 对象属性
        UnitOfWork<scmwmsContext> _unitOfWork;
        CrudRepository<shipping_order> _shippingOrderCrud;
        CrudRepository<shipping_process> _shippingProcessCrud;
        CrudRepository<shipping_process_list> _shippingProcessListCrud;
        CrudRepository<shipping_trade_partner> _shippingTradePartnerCrud;
        CrudRepository<shipping_order_detail> _shippingOrderDetailCrud;
        CrudRepository<shipping_container_fbdetail> _shippingContainerFBCrud;
        CrudRepository<shipping_pick_detail> _shippingPickDetailCrud;
        CrudRepository<sku_barcode> _skuBarcodeCrud;
        CrudRepository<sku_barcode_list> _skuBarcodeListCrud;
        CrudRepository<sku> _skuCrud;
        CrudRepository<shipping_packing> _shippingPackingCrud;
        CrudRepository<shipping_packing_detail> _shippingPackingDetailCrud;
        CrudRepository<shipping_packing_detail_list> _shippingPackingDetailListCrud;
        CrudRepository<customer> _customeruCrud;
        CrudRepository<carton> _cartonCrud;
        CrudRepository<carton_constraint> _cartonConstraintCrud;

        CrudRepository<owner> _ownerCrud;
        CrudRepository<wave_detail> _waveDetailCrud;
        CrudRepository<shipping_print_record> _shippingPrintRecordCrud;
        CrudRepository<print_point_detail> _printPointDetailCrud;
        CrudRepository<carrier> _carrierCrud;
        CrudRepository<lot_attribute> _lotattributeCrud;

        OutboundFunction _ofunction;
        IWmsWorkContext _unity;
        UnitOfWork<scmwmsContext> _punitOfWork;
        CrudRepositoryBase _repo;
        ReviewOptions _reviewOptions;

        NextNumGenService _nextNumberGenService;
        OutboundCommonMethod _oudboundCommonMethod;


        DTO_LOGIN_USER_INFO _user;
        WHConfigQueryDTO _wh;
        string _userssid;
        Dictionary<string, List<inv_serial>> dicInvSerialList;
        List<int> noProcessStatus;
        ILoadDataProvide dataProvide;
        #endregion

        public ReviewService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Both unit-of-work fields hold the same resolved instance, so work done through
            // either one goes into the same pending set.
            _unitOfWork = _punitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _shippingOrderCrud = unity.Resolve<CrudRepository<shipping_order>>();
            _shippingProcessCrud = unity.Resolve<CrudRepository<shipping_process>>();
            _shippingProcessListCrud = unity.Resolve<CrudRepository<shipping_process_list>>();
            _shippingTradePartnerCrud = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            _shippingOrderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            _shippingContainerFBCrud = unity.Resolve<CrudRepository<shipping_container_fbdetail>>();
            _shippingPickDetailCrud = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            _skuBarcodeCrud = unity.Resolve<CrudRepository<sku_barcode>>();
            _skuBarcodeListCrud = unity.Resolve<CrudRepository<sku_barcode_list>>();
            _skuCrud = unity.Resolve<CrudRepository<sku>>();
            _shippingPackingCrud = unity.Resolve<CrudRepository<shipping_packing>>();
            _shippingPackingDetailCrud = unity.Resolve<CrudRepository<shipping_packing_detail>>();
            _shippingPackingDetailListCrud = unity.Resolve<CrudRepository<shipping_packing_detail_list>>();
            _customeruCrud = unity.Resolve<CrudRepository<customer>>();
            _cartonCrud = unity.Resolve<CrudRepository<carton>>();
            _cartonConstraintCrud = unity.Resolve<CrudRepository<carton_constraint>>();
            _ownerCrud = unity.Resolve<CrudRepository<owner>>();
            _waveDetailCrud = unity.Resolve<CrudRepository<wave_detail>>();
            _shippingPrintRecordCrud = unity.Resolve<CrudRepository<shipping_print_record>>();
            _printPointDetailCrud = unity.Resolve<CrudRepository<print_point_detail>>();
            _carrierCrud = unity.Resolve<CrudRepository<carrier>>();
            _lotattributeCrud = unity.Resolve<CrudRepository<lot_attribute>>();
            _ofunction = unity.Resolve<OutboundFunction>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _oudboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            // The user, session id and warehouse are read once, here; LoginUser and UserSSID
            // return these stored values for the life of this instance.
            _user = UserContext.GetLoginUser();
            _userssid = UserContext.GetUserSessionID();
            _wh = CommonMethod.GetWh(unity);
        }

        #region 重写方法
        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared fill with the work context runs first, then the base class fill on the
            // same model.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData((object)oraModel);
        }

        /// <summary>
        /// 出库单更新后填充必要字段 (the tracked orders are saved with the next commit)
        /// </summary>
        public void ShippingOrderAutoFillModelData(List<string> shippingOrderIds)
        {
            // Each order found by the ids is filled in place; ids that match no order add nothing,
            // and an empty list does no work.
            _repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, shippingOrderIds).ForEach(order => AutoFillModelData(order));
        }

        #endregion
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return _user;
            }
        }

        public string UserSSID
        {
            get
            {
                return _userssid;
            }
        }
        #region 获取订单

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <param name="id">订单号</param>
        /// <param name="isRefresh">是否写入缓存</param>
        /// <returns></returns>
        public ShippingOrderEditDTO GetShippingOrder(string id, bool isRefresh = true)
        {
            ShippingOrderEditDTO oraDTO = new ShippingOrderEditDTO();
            shipping_order ShippingOrder = null;
            // The key is matched against the order id, both external order ids and the waybill
            // number, so any of these can be scanned; when several rows match, only the first
            // returned is used.
            var order = _unity.CR(_shippingOrderCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == id || q.EXTERNAL_ORDER_ID == id || q.EXTERNAL_ORDER_ID2 == id || q.WAYBILL_NO == id, true, false);
            if (order != null && order.Count > 0)
            {
                ShippingOrder = order[0];
            }
            // When nothing matches, the method returns a new, empty DTO rather than null.
            if (ShippingOrder != null)
            {
                WmsAutoMapper.Mapper.Map(ShippingOrder, oraDTO);

                // The trade partner row shares the order's id and is mapped onto the same DTO
                // after the order, so its values win for any property names the two have in
                // common.
                var emptyClients = _unity.CR(_shippingTradePartnerCrud).GetByID(ShippingOrder.SHIPPING_ORDER_ID);
                if (emptyClients != null)
                {
                    WmsAutoMapper.Mapper.Map(emptyClients, oraDTO);
                }

                if (isRefresh)
                {
                    // The cache key is the internal order id, even when the caller passed an
                    // external id or waybill number.
                    BarCodeSingle.GetInstance().AddOrderDic(ShippingOrder.SHIPPING_ORDER_ID, oraDTO);
                }

                List<ShippingOrderDetailEditDTO> detailsList = new List<ShippingOrderDetailEditDTO>();
                // Only the first detail row is kept, so ShippingOrderDetailList holds at most one
                // line and the barcode lookup below uses that line's SKU.
                var goDetailsSkuIDs = _unity.CR(_shippingOrderDetailCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == ShippingOrder.SHIPPING_ORDER_ID, true, false);
                List < shipping_order_detail > goDetailsSkuID = new List<shipping_order_detail>();
                if (goDetailsSkuIDs.Any())
                {
                    goDetailsSkuID.Add(goDetailsSkuIDs[0]);
                }
                // goDetailsSkuID is never null here; the branch runs only when the order has at
                // least one detail row.
                if (goDetailsSkuID != null && goDetailsSkuID.Count > 0)
                {
                    if (isRefresh)
                    {
                        BarCodeSingle.GetInstance().AddOrderDetailDic(ShippingOrder.SHIPPING_ORDER_ID, goDetailsSkuID);
                    }
                    WmsAutoMapper.Mapper.Map(goDetailsSkuID, detailsList);
                    oraDTO.ShippingOrderDetailList = detailsList;

                    var barCode = _unity.CR(_skuBarcodeCrud).GetByID(oraDTO.OWNER_ID, oraDTO.ShippingOrderDetailList[0].SKU_ID);
                    if (barCode != null)
                    {
                        List<string> barCodes = new List<string>();
                        // The five user-defined barcode fields are collected in order, skipping
                        // empty values and repeats; for example, UDF1 "A", UDF2 "A" and UDF3 "B"
                        // give ["A","B"].
                        if (!string.IsNullOrEmpty(barCode.B_UDF1) && !barCodes.Contains(barCode.B_UDF1))
                        {
                            barCodes.Add(barCode.B_UDF1);
                        }

                        if (!string.IsNullOrEmpty(barCode.B_UDF2) && !barCodes.Contains(barCode.B_UDF2))
                        {
                            barCodes.Add(barCode.B_UDF2);
                        }

                        if (!string.IsNullOrEmpty(barCode.B_UDF3) && !barCodes.Contains(barCode.B_UDF3))
                        {
                            barCodes.Add(barCode.B_UDF3);
                        }

                        if (!string.IsNullOrEmpty(barCode.B_UDF4) && !barCodes.Contains(barCode.B_UDF4))
                        {
                            barCodes.Add(barCode.B_UDF4);
                        }

                        if (!string.IsNullOrEmpty(barCode.B_UDF5) && !barCodes.Contains(barCode.B_UDF5))
                        {
                            barCodes.Add(barCode.B_UDF5);
                        }

                        if (barCodes.Count > 0)
                        {
                            //单例存sku 条码
                            BarCodeSingle.GetInstance().AddBarCodeDic((barCode.OWNER_ID + "|" + barCode.SKU_ID), barCodes);
                            // SO_REMARK is overwritten with the barcodes joined by a single
                            // backslash, so the example above gives A\B.
                            oraDTO.SO_REMARK= string.Join(@"\", barCodes);
                        }
                    }
                }

                Dictionary<string, string> sysCodeDic = CommonMethod.GetSysCodeDictonary("OrderStatus", _unity);

                // The indexer throws KeyNotFoundException when the order's status code is missing
                // from the "OrderStatus" dictionary.
                oraDTO.SO_UDF1 = sysCodeDic[oraDTO.ORDER_STATUS_SC.ToString()].ToString();
                // IS_CANCEL "Y" selects the first resource key, and any other value, null
                // included, selects the second; the flag is replaced by that text, so callers can
                // no longer test it against "Y".
                oraDTO.IS_CANCEL = oraDTO.IS_CANCEL == "Y" ? C.R("BaseInfoService_000290") : C.R("BaseInfoService_000291");
            }

            return oraDTO;
        }

        /// <summary>
        /// 扫描订单条码
        /// </summary>
        /// <param name="shippingOrderId">出库订单ID</param>
        /// <param name="skuBarCode">条码</param>
        /// <returns></returns>
        public string ScanSkuBarCode(string shippingOrderId, string skuBarCode)
        {
            // Every quantity written below comes from this fixed 1, so each scan records one piece
            // in its own new carton.
            decimal qty = 1;

            var loginuser = UserContext.GetLoginUser();
            var usersessionid = UserContext.GetUserSessionID();
            string errorMsg = string.Empty;



            // Helpers come from the container returned by UnityTool, not from the constructor's
            // context, but the repository fields and _unitOfWork are still used through it.
            var unity = UnityTool.GetUnityContainer();
            var oudboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var orderInterceptionManager = unity.Resolve<IOrderInterceptionManager>();
            var dataProvide = unity.Resolve<IOutboundProcessDataProvide>();


            //单据处理通知配置初始化
            orderInterceptionManager.Init(Module.OUTBOUND_PROCESS);

            // The manager is initialised for the outbound process module before the provider is
            // attached, and the provider gets the pick data at 292 before Intercept runs.
            orderInterceptionManager.SetProvide(dataProvide);

            #region 参数验证
            //根据条码找拣货明细
            var oraShipList = GetPickDetailByBarCode(unity, shippingOrderId, skuBarCode);
            // When no pick detail matches, a message string is returned and nothing is written;
            // callers treat an empty string as success.
            if (oraShipList == null || !oraShipList.Any())
            {
                return C.R("ReviewService_000001");
            }

            dataProvide.SetProcessData(oraShipList);
            // Interception runs before any packing record is created.
            orderInterceptionManager.Intercept(shippingOrderId);

            // Only the first matching pick detail supplies the SKU, pack and order line, even when
            // the barcode matched several.
            var firstShipList = oraShipList.First();

            #endregion


            //创建快递包裹记录
            shipping_packing oraPacking = null;
            var shippingPackings = unity.CR(_shippingPackingCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId, true, false);
            // An order has one packing record, made on the first scan with total packing quantity
            // and carton count set to 1; later scans reuse it, and this method does not change
            // those totals.
            if (shippingPackings.Count == 0)
            {
                oraPacking = new shipping_packing();
                // The packing id comes from the "SHIPPING_PACKING" sequence with no warehouse
                // passed.
                oraPacking.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING", null);
                oraPacking.PACKING_STATUS_SC = OrderStatus.Reviewed;
                oraPacking.PACKING_TYPE_SC = "";
                // The order fields come from the singleton cache filled by GetShippingOrder when
                // present; otherwise the order and its trade partner are loaded and merged the
                // same way.
                ShippingOrderEditDTO orderDTO = BarCodeSingle.GetInstance().GetOrder(shippingOrderId);
                if (orderDTO == null)
                {
                    orderDTO = new ShippingOrderEditDTO();
                    shipping_order oraOrder;
                    oraOrder = unity.CR(_shippingOrderCrud).GetByID(shippingOrderId);
                    WmsAutoMapper.Mapper.Map(oraOrder, orderDTO);
                    var emptyClients = unity.CR(_shippingTradePartnerCrud).GetByID(oraOrder.SHIPPING_ORDER_ID);
                    if (emptyClients != null)
                    {
                        WmsAutoMapper.Mapper.Map(emptyClients, orderDTO);
                    }
                }
                oraPacking.SHIPPING_ORDER_ID = orderDTO.SHIPPING_ORDER_ID;
                oraPacking.EXTERNAL_ORDER_ID = orderDTO.EXTERNAL_ORDER_ID;
                oraPacking.WAYBILL_NO = orderDTO.WAYBILL_NO;
                oraPacking.OWNER_ID = orderDTO.OWNER_ID;
                oraPacking.OWNER_NAME = "";
                oraPacking.CUSTOMER_ID = orderDTO.CUSTOMER_ID;
                oraPacking.CUSTOMER_NAME = orderDTO.CUSTOMER_NAME;
                oraPacking.CARRIER_ID = orderDTO.CARRIER_ID;
                oraPacking.CARRIER_NAME = orderDTO.CARRIER_NAME;
                oraPacking.TOTAL_PACKING_QTY = qty;
                oraPacking.TOTAL_CARTON_COUNT = qty;
                AutoFillModelData(oraPacking);
                unity.CR(_shippingPackingCrud).Insert(oraPacking);
            }
            else
            {
                oraPacking = shippingPackings[0];
            }

            //创建快递箱记录
            shipping_packing_detail oraPackingDetail = new shipping_packing_detail();
            oraPackingDetail.SHIPPING_PACKING_ID = oraPacking.SHIPPING_PACKING_ID;
            // The carton number is the next value of the packing detail sequence; the customer and
            // order ids passed in do not affect it.
            oraPackingDetail.CARTON_NO = CustomerGenNext_CartonNo(oraPacking.CUSTOMER_ID, oraPacking.SHIPPING_ORDER_ID, unity, _unitOfWork);
            oraPackingDetail.SHIPPING_ORDER_ID = oraPacking.SHIPPING_ORDER_ID;
            oraPackingDetail.EXTERNAL_ORDER_ID = oraPacking.EXTERNAL_ORDER_ID;
            oraPackingDetail.WAYBILL_NO = oraPacking.WAYBILL_NO;
            // Each scan makes a finished "Single" carton with zero dimensions and weights,
            // reviewed by the current user at the current local time.
            oraPackingDetail.CARTON_TYPE = "Single";
            oraPackingDetail.CARTON_QTY = qty;
            oraPackingDetail.SEAL_NO = "";
            oraPackingDetail.LENGTH = 0L;
            oraPackingDetail.WIDTH = 0L;
            oraPackingDetail.HEIGHT = 0L;
            oraPackingDetail.VOLUME = 0L;
            oraPackingDetail.GROSS_WGT = 0L;
            oraPackingDetail.NET_WGT = 0L;
            oraPackingDetail.IS_ACTIVE = "Y";
            oraPackingDetail.CARTON_STATUS = CartonStatus.Complete;
            oraPackingDetail.REVIEW_BY = loginuser.UserID;
            oraPackingDetail.REVIEW_DATE = DateTime.Now;
            AutoFillModelData(oraPackingDetail);
            unity.CR(_shippingPackingDetailCrud).Insert(oraPackingDetail);

            //创建快递明细记录
            shipping_packing_detail_list oraPackingDetailList = new shipping_packing_detail_list();
            // The "N" format gives 32 hex digits with no hyphens.
            oraPackingDetailList.GUID = Guid.NewGuid().ToString("N");
            oraPackingDetailList.CARTON_NO = oraPackingDetail.CARTON_NO;
            oraPackingDetailList.SHIPPING_PACKING_ID = oraPackingDetail.SHIPPING_PACKING_ID;
            oraPackingDetailList.SKU_ID = firstShipList.SKU_ID;
            oraPackingDetailList.SKU_NAME = firstShipList.SKU_NAME;
            oraPackingDetailList.PACKING_QTY = qty;
            oraPackingDetailList.PACK_ID = firstShipList.PACK_ID;
            oraPackingDetailList.UOM_ID = firstShipList.UOM_ID;
            oraPackingDetailList.EA_UOM_ID = firstShipList.EA_UOM_ID;
            oraPackingDetailList.PACK_QTY = firstShipList.PACK_QTY;
            oraPackingDetailList.BARCODE = skuBarCode;
            AutoFillModelData(oraPackingDetailList);
            unity.CR(_shippingPackingDetailListCrud).Insert(oraPackingDetailList);

            // The operation record for the order is written with resource keys rather than literal
            // text.
            oudboundCommonMethod.ShippingOrderOperationNew(firstShipList.SHIPPING_ORDER_ID,
                string.Empty,
                "ReviewService_000002", string.Empty, "ReviewService_000003", unity, _unitOfWork, null);


            var messageTool = unity.Resolve<MessageTool>();
            // The event log entry is saved only when the registered order-reviewed event is
            // enabled.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_OVER_REVIEWED);
            if (messageTool.IsRegisterPostStandardEventLog)
            {
                string logContent = JsonConvert.JsonSerializer(new SCM.Message.DTO.WMSDTO.OutReviewOrderMessageDTO()
                {
                    ShippingPackingId = oraPacking.SHIPPING_PACKING_ID,
                    CartonNo = oraPackingDetail.CARTON_NO,
                    ShippingOrderId = shippingOrderId,
                    OrderId = shippingOrderId,
                    Type = OutReviewOrderIdType.ShippingOrder.OrdinalCode(),
                    WH_ID = CommonMethod.GetWhGid(unity),
                    OWNER_ID = oraPacking?.OWNER_ID
                });
                messageTool.SavePostEventLog(logContent, shippingOrderId, null, null);
            }

            // The order is refilled before the commit so that it shows the new reviewed quantity.
            this.ShippingOrderAutoFillModelData(new List<string>() { shippingOrderId });//显示复核数量
            // The commit follows every insert, the operation record and the refill, and
            // SendMessage runs only after the commit.
            unity.CR(_unitOfWork).Commit(true);
            this.SendMessage(unity);

            // The pick detail update runs after the commit with a quantity of 1 and the first pick
            // detail's order line, or that type's default when the line is null.
            UpdatePickDetialStatusAsync(firstShipList.SHIPPING_ORDER_ID, string.Empty, 1, loginuser,usersessionid,unity, 40, null, firstShipList.ORDER_LINE_ID.GetValueOrDefault());

            // On this path errorMsg is never assigned, so a completed scan returns an empty
            // string.
            return errorMsg;
        }

        #endregion

        public ReivewSummaryInfo GetReivewOrderSummaryInfo(ShippingOrderEditDTO order)
        {
            // Both overloads pass the order id and its picked and reviewed quantities, with null
            // quantities sent as 0.
            return GetReivewOrderSummaryInfo(order.SHIPPING_ORDER_ID, order.TOTAL_PICKED_QTY.GetValueOrDefault(), order.TOTAL_REVIEWED_QTY.GetValueOrDefault());
        }

        public ReivewSummaryInfo GetReivewOrderSummaryInfo(shipping_order order)
        {
            return GetReivewOrderSummaryInfo(order.SHIPPING_ORDER_ID, order.TOTAL_PICKED_QTY.GetValueOrDefault(), order.TOTAL_REVIEWED_QTY.GetValueOrDefault());
        }

        #region 获取打单统计
        /// <summary>
        /// 获取打单统计
        /// </summary>
        /// <param name="isRefresh">是否刷新视图</param>
        /// <returns></returns>
        public SumModel GetOrderPrintStatistics(bool isRefresh)
        {
            // The day figures from GetDayInfo are kept, and the wave print figures are added to
            // them.
            SumModel sum = GetDayInfo();

            //今日
            var startDate = Convert.ToDateTime($"{System.DateTime.Now:yyyy-MM-dd}" + " 00:00:00");
            var endDate = Convert.ToDateTime($"{System.DateTime.Now:yyyy-MM-dd}" + " 23:59:59");

            #region 波次印数统计
            // This context is built directly and not taken from the unit of work, so the query
            // sees only committed data.
            scmwmsContext wmsContext = new scmwmsContext();
            var sql = DBSql.GetSqlByDB(wmsContext, SqlBusType.PrintStatistic);
            // The date filter is appended as a HAVING clause on W.CREATED_DATE, so the
            // database-specific base query must accept a trailing HAVING; the dates are written as
            // yyyy-MM-dd HH:mm:ss literals.
            sql = sql + $" HAVING W.CREATED_DATE>='{startDate:yyyy-MM-dd HH:mm:ss}'" +
                $"AND W.CREATED_DATE<='{endDate:yyyy-MM-dd HH:mm:ss}'";
            List<WavePrintQueryDTO> waves
                = wmsContext.Database.SqlQuery<WavePrintQueryDTO>(sql).ToList();
            // Each returned row is one wave, so WaveQty is the row count and the other figures are
            // column sums; for example, two waves with ORDER_COUNT 3 and 5 give WaveQty 2 and
            // WaveOrderQty 8.
            sum.WaveQty = waves.Count();
            sum.WaveOrderQty = waves.Sum(q => q.ORDER_COUNT);
            sum.WaveOrderPrintQty = waves.Sum(q => q.PRINT_ORDER_COUNT);
            sum.WaveShipmentQty = waves.Sum(q => q.WAYBILL_COUNT);
            sum.WaveShipmentPrintQty = waves.Sum(q => q.PRINT_WAYBILL_COUNT);
            #endregion

            return sum;
        }
        #endregion

        /// <summary>
        /// 按客户分箱号: the next carton number of the packing detail sequence, in the warehouse of
        /// wh (the work context's when null).
        /// </summary>
        public string CustomerGenNext_CartonNo(string customerId, string shippingOrderId, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // A new NextNumGenService is resolved from the given context instead of the
            // _nextNumberGenService field, and customerId, shippingOrderId and unitOfWork play no
            // part in the number.
            return unity.Resolve<NextNumGenService>().GenNextNumStr("SHIPPING_PACKING_DETAIL", wh ?? CommonMethod.GetWh(unity));
        }
    }
}
