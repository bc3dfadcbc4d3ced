/*
 * Records one scanned unit during outbound order review and helps find which pick line a scan
 * belongs to. SaveOrderSkuReview checks the scan against a pick line and the order state, then
 * packs the unit as one new carton under the order's packing header. Inside a database transaction
 * it adds the unit to the pick's reviewed quantity and updates the order line status. When the
 * order's review step is complete and shipping comes next, it ships the order line by line, then
 * records any serial number. The two lookup methods turn a scanned code into a SKU ID for orders
 * that are still Picked or PartReviewed. GetPickDetailByBarCode returns one random matching pick
 * row, and GetPickDetailsByBarCode returns all of them.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Internal;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BarCodeEntity;
using SCM.WMS7.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ComBarcode;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Outbound;
using QuantumNetCoreFramework.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using WHC.Pager.Entity;
using System.Linq.Expressions;
using Dapper;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Review;
using QuantumNetCoreFramework;
using SCM.WMS7.Service.Common.ServiceFileClient;
using SCM.WMS7.DTO.Edit;
using System.Linq.Dynamic;
using System.Transactions;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.ModelConfig;
using SCM.Log.DTO.EditDTO;
using static SCM.WMS7.Service.Common.DebitAdditionalFee;
using SCM.WMS7.DTO.View;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 订单复核后台扫描复核作业类
    /// </summary>
    public partial class ReviewService : BaseService, IService.IReviewService
    {
        /// <summary>
        /// Failures in Steps 1 and 2 (wrong SKU, rejected status, cancelled order) are thrown.
        /// Failures in Step 3 are caught and returned as the message, so an empty string means
        /// success. Each call reviews boxQty units: it adds one carton row and one carton content
        /// row, and adds boxQty to REVIEWED_QTY. weightQty is the weight of that single carton.
        /// </summary>
        public string SaveOrderSkuReview(string pickID, string cartonType, string skuBarcode, decimal weightQty, string serialNo, string skuProperty, string serialNoF)
        {
            string sMessage = string.Empty;
            // boxQty sets the header totals, the carton quantity, the content row's packing
            // quantity and the reviewed-quantity increment, so changing it changes all of these
            // together.
            int boxQty = 1; //WMS7.0复核时绑定箱号的数量暂设为1，后续若需调整为手动输入则可在此处修改
            CrudRepositoryBase _baseRepository = this._unity.Resolve<CrudRepositoryBase>();

            #region Step 1:
            // The pick row supplies the order ID, SKU, order line and unit-of-measure data used by
            // every step below.
            var pickDetail = _baseRepository.GetByID<shipping_pick_detail>(pickID);
            var shippingOrderId = pickDetail.SHIPPING_ORDER_ID;
            // The scanned barcode must be of the pick's SKU, as GetPickDetailByBarCode finds the pick by it.
            if (GetSkuIdByBarcode(_unity, shippingOrderId, skuBarcode) != pickDetail.SKU_ID)
            {
                throw new BusinessException(string.Format(C.R("ReviewService_000062"), skuBarcode));
            }
            // The order status is checked against the Reviewed target before anything is written
            // for this scan.
            this._unity.Resolve<OutboundFunction>().CheckShippingOrderStatus(this._unity, shippingOrderId, SCM.WMS7.DTO.Enum.OrderStatus.Reviewed);
            OutboundCommonMethod _commonMethodService = this._unity.Resolve<OutboundCommonMethod>();
            // The order row serves as the cancel check below and as the mapping source when no
            // cached order data is found.
            var so = _baseRepository.GetByID<shipping_order>(shippingOrderId); //新增取消检验

            _baseRepository.GetByQuery<v_shipping_list>(x => x.SHIPPING_ORDER_ID == shippingOrderId, false, false).FirstOrDefault();
            // For a cancelled order, CuttingOrder runs and then the scan is refused, so no carton
            // or reviewed quantity is recorded.
            if (so.IS_CANCEL == "Y")
            {
                //索引出库取消打印需求
                this._unity.Resolve<SonyService>().CuttingOrder(shippingOrderId);
                throw new BusinessException(string.Format(C.R("ReviewService_000055"), shippingOrderId));
            }
            var userInfo = UserContext.GetLoginUser();
            #endregion
            #region Step 2:
            // Only the first packing header of the order is used, so every later scan of the order
            // adds its carton under that one header.
            var list_shipping_packing = _baseRepository.GetByQuery<shipping_packing>(q => q.SHIPPING_ORDER_ID == shippingOrderId, true, false); //获取含每一箱的sku行信息
            shipping_packing _shippingPakcing = null;
            // The first scan of an order creates the header. The cartonType argument is used only
            // here; later scans take the carton type stored on the header.
            if (list_shipping_packing.Count == 0)
            {
                #region ========新增绑定逻辑:之前跳出循环未生成箱==========
                _shippingPakcing = new shipping_packing();
                _shippingPakcing.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING", null);
                _shippingPakcing.PACKING_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Reviewed;
                _shippingPakcing.PACKING_TYPE_SC = cartonType;
                // Order data comes from BarCodeSingle first. When that gives null, it is built
                // from the shipping order row, overlaid with the trade partner row if one exists.
                var _shippingOrder2 = BarCodeSingle.GetInstance().GetOrder(shippingOrderId);
                if (_shippingOrder2 == null)
                {
                    _shippingOrder2 = new ShippingOrderEditDTO();
                    WmsAutoMapper.Mapper.Map(so, _shippingOrder2);

                    var _shippingTradePartner = _baseRepository.GetByID<shipping_trade_partner>(new object[] { so.SHIPPING_ORDER_ID });
                    if (_shippingTradePartner != null)
                    {
                        //查询出库单扩展 外部订单号 运单号
                        WmsAutoMapper.Mapper.Map(_shippingTradePartner, _shippingOrder2);
                    }
                }

                _shippingPakcing.SHIPPING_ORDER_ID = _shippingOrder2.SHIPPING_ORDER_ID;
                _shippingPakcing.EXTERNAL_ORDER_ID = _shippingOrder2.EXTERNAL_ORDER_ID;
                _shippingPakcing.WAYBILL_NO = _shippingOrder2.WAYBILL_NO;
                _shippingPakcing.OWNER_ID = _shippingOrder2.OWNER_ID;
                _shippingPakcing.OWNER_NAME = "";
                _shippingPakcing.CUSTOMER_ID = _shippingOrder2.CUSTOMER_ID;
                _shippingPakcing.CUSTOMER_NAME = _shippingOrder2.CUSTOMER_NAME;
                _shippingPakcing.CARRIER_ID = _shippingOrder2.CARRIER_ID;
                _shippingPakcing.CARRIER_NAME = _shippingOrder2.CARRIER_NAME;
                // A new header starts with one carton and a quantity of boxQty. For example, after
                // the first scan both totals are 1, and each later scan raises both by 1.
                _shippingPakcing.TOTAL_PACKING_QTY = boxQty;
                _shippingPakcing.TOTAL_CARTON_COUNT = boxQty;

                this.AutoFillModelData(_shippingPakcing);
                _baseRepository.Insert(_shippingPakcing);
                #endregion
            }
            else
            {
                #region ========新增绑定逻辑:之前不跳出循环未每箱循环生成新箱处理而采用一个新箱号复核数据==========
                // For example, a header showing TOTAL_CARTON_COUNT 3 and TOTAL_PACKING_QTY 3 shows
                // 4 and 4 after this scan.
                _shippingPakcing = list_shipping_packing[0];
                // The header counts the carton and the quantity this scan adds.
                _shippingPakcing.TOTAL_PACKING_QTY = CommonMethod.GetDecPlus(_shippingPakcing.TOTAL_PACKING_QTY, boxQty);
                _shippingPakcing.TOTAL_CARTON_COUNT += boxQty;
                #endregion
            }

            // insert cartons : auto gen cartons
            var _shippingPackDetail = new shipping_packing_detail();
            // Each scan gets its own carton, numbered by CustomerGenNext_CartonNo from the
            // header's customer and order.
            _shippingPackDetail.SHIPPING_PACKING_ID = _shippingPakcing.SHIPPING_PACKING_ID;
            _shippingPackDetail.CARTON_NO = CustomerGenNext_CartonNo(_shippingPakcing.CUSTOMER_ID, _shippingPakcing.SHIPPING_ORDER_ID, _unity, _unitOfWork, null);
            _shippingPackDetail.SHIPPING_ORDER_ID = _shippingPakcing.SHIPPING_ORDER_ID;
            _shippingPackDetail.EXTERNAL_ORDER_ID = _shippingPakcing.EXTERNAL_ORDER_ID;
            _shippingPackDetail.WAYBILL_NO = _shippingPakcing.WAYBILL_NO;
            _shippingPackDetail.CARTON_TYPE = _shippingPakcing.PACKING_TYPE_SC;
            _shippingPackDetail.CARTON_QTY = boxQty;
            _shippingPackDetail.SEAL_NO = "";
            _shippingPackDetail.LENGTH = 0;
            _shippingPackDetail.WIDTH = 0;
            _shippingPackDetail.HEIGHT = 0;
            _shippingPackDetail.VOLUME = 0;
            // The scanned weight is stored as both gross and net weight, while the dimensions and
            // volume are left at zero.
            _shippingPackDetail.GROSS_WGT = weightQty;
            _shippingPackDetail.NET_WGT = weightQty;
            _shippingPackDetail.IS_ACTIVE = "Y";
            // The carton is complete as soon as it is created, because it already holds its one
            // reviewed unit.
            _shippingPackDetail.CARTON_STATUS = CartonStatus.Complete;
            this.AutoFillModelData(_shippingPackDetail);
            _baseRepository.Insert(_shippingPackDetail);

            // Insert Pack list: auto add boxes sku items
            var _shippingPackDetailList = new shipping_packing_detail_list();
            // The content row ties the SKU, its pack and unit data, and the scanned barcode to the
            // carton number. Its GUID is the "N" format, 32 hex digits without hyphens.
            _shippingPackDetailList.GUID = Guid.NewGuid().ToString("N");
            _shippingPackDetailList.CARTON_NO = _shippingPackDetail.CARTON_NO;
            _shippingPackDetailList.SHIPPING_PACKING_ID = _shippingPackDetail.SHIPPING_PACKING_ID;
            _shippingPackDetailList.SKU_ID = pickDetail.SKU_ID;
            _shippingPackDetailList.SKU_NAME = pickDetail.SKU_NAME;
            _shippingPackDetailList.PACKING_QTY = boxQty;
            _shippingPackDetailList.PACK_ID = pickDetail.PACK_ID;
            _shippingPackDetailList.UOM_ID = pickDetail.UOM_ID;
            _shippingPackDetailList.EA_UOM_ID = pickDetail.EA_UOM_ID;
            _shippingPackDetailList.PACK_QTY = pickDetail.PACK_QTY;
            //需求变更，复核要把国际码绑定箱子
            _shippingPackDetailList.BARCODE = skuBarcode;
            this.AutoFillModelData(_shippingPackDetailList);
            _baseRepository.Insert(_shippingPackDetailList);

            #region 订单操作日志
            // This log entry is written before the transaction. ReviewService_000058 is logged
            // only after the Step 3 work has run.
            _commonMethodService.ShippingOrderOperationNew(shippingOrderId, string.Empty, "Outbound_000112", string.Empty, "ReviewService_000003", _unity, _unitOfWork);
            #endregion
            #endregion
            #region Step 3:
            // The transaction is opened on _punitOfWork's DataContext, so the Commit(true) calls
            // below run inside it, and a rollback also undoes them.
            using (var _dbContetxtTransaction = _punitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Example: PICKED_QTY 3 and REVIEWED_QTY 2 become 3, which is equal, so the
                    // pick turns Reviewed. Going from 1 to 2 leaves the status unchanged. Only
                    // exact equality sets the status.
                    pickDetail.REVIEWED_QTY = CommonMethod.GetDecPlus(pickDetail.REVIEWED_QTY, boxQty);

                    if (pickDetail.PICKED_QTY == pickDetail.REVIEWED_QTY)
                    {
                        pickDetail.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Reviewed;
                    }
                    _baseRepository.Update(pickDetail);
                    // The pick change is committed within the transaction before the order line
                    // and shipping steps run.
                    _punitOfWork.Commit(true);

                    #region =======更新复核明细为完成=====================
                    // The scanned pick's own order line drives both the status update and the billing run.
                    var orderDetail = _baseRepository.Get<shipping_order_detail>(t => t.SHIPPING_ORDER_ID == shippingOrderId && t.LINE_ID == pickDetail.ORDER_LINE_ID, false);
                    // The line ID chooses the order line whose status is updated, picks which
                    // line's shipping processor supplies the serial history, and is stored on the
                    // serial history row.
                    var num = orderDetail.LINE_ID;
                    // The literal 1 is this scan's quantity and matches boxQty's value.
                    UpdateOrderDetialStatusByReview(shippingOrderId, num, 1, OrderStatus.Reviewed);
                    #endregion

                    #region 复核计费数据

                    // The order ships when its review closes and its flow ships next (ShippingProcessor refuses while
                    // the review, or a step before shipping such as loading, is not complete): each line's picks.
                    ShippingProcessor processor = null;
                    // The steps are read in SEQ_NO order, and the step after Review is the first
                    // one with a higher SEQ_NO. Example: Pick 1, Review 2, Shipping 3 ships once
                    // Review is complete. Review 2, Load 3, Shipping 4 does not ship here.
                    var processList = _baseRepository.GetByQuery<shipping_process_list>(q => q.ORDER_ID == shippingOrderId).OrderBy(q => q.SEQ_NO).ToList();
                    var reviewProcess = processList.FirstOrDefault(q => q.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);
                    if (reviewProcess?.PROCESS_STATUS == ProcessStatus.Complete && processList.FirstOrDefault(q => q.SEQ_NO > reviewProcess.SEQ_NO)?.EXECUTE_OPSTEP_SC == OrderOptionStep.Shipping)
                    {
                        // Only picks with a positive PICKED_QTY are shipped, grouped by order
                        // line. Picks without a line ID fall into group 0 through
                        // GetValueOrDefault.
                        var orderPicks = _baseRepository.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderId && q.PICKED_QTY > 0);
                        foreach (var linePicks in orderPicks.GroupBy(q => q.ORDER_LINE_ID.GetValueOrDefault()))
                        {
                            // A new processor is resolved for each line, so the Histoies of one
                            // line are not mixed with those of another.
                            var lineProcessor = _unity.Resolve<ShippingProcessor>();
                            lineProcessor.SetProcessData(shippingOrderId, linePicks.Key, true, true);
                            lineProcessor.SetOptions(new ShippingOrderOptions { IsSendMessageEnableSequence = true });
                            lineProcessor.Exceute(linePicks.ToList());
                            // The processor kept is the one for the scanned line. It stays null
                            // when shipping did not run or when no group key equals the line ID.
                            processor = linePicks.Key == num ? lineProcessor : processor;
                        }
                    }

                    #endregion

                    #region 复核作业保存串号逻辑
                    if (!string.IsNullOrEmpty(serialNo))
                    {
                        // Uses the first history row of the scanned line's shipping, when this scan's
                        // review shipped the order: its SHIPPING_HISTORY_ID is copied onto the serial history.
                        var history = processor?.Histoies.FirstOrDefault();
                        // The inventory serial is matched by serial number and SKU. If found, it
                        // is marked as shipped and copied into the history row. Otherwise the
                        // history is built from the scanned values, with the EDI sync flag set to
                        // N.
                        var serial = _baseRepository.GetByQuery<inv_serial>(n => serialNo.Equals(n.SERIAL_NO) && n.SKU_ID.Equals(pickDetail.SKU_ID), true, false).FirstOrDefault();
                        var serial_Detail_History = new shipping_serial_detail_history();
                        if (serial != null)
                        {
                            serial.SERIAL_STATUS = (int)SERIAL_STATUS.已出库;
                            WmsAutoMapper.Mapper.Map(serial, serial_Detail_History);
                            this.AutoFillModelData(serial_Detail_History);
                            serial_Detail_History.SHIPPING_ORDER_ID = shippingOrderId;
                            serial_Detail_History.SERIAL_GUID = Guid.NewGuid().ToString("N");
                            serial_Detail_History.SKU_PROPERTY = skuProperty;
                        }
                        else
                        {
                            serial_Detail_History.SERIAL_NO = serialNo;
                            serial_Detail_History.SKU_ID = pickDetail.SKU_ID;
                            serial_Detail_History.IS_EDI_SYNC_FLG = "N";
                            serial_Detail_History.SERIAL_GUID = Common.CommonMethod.GenerateGUID();
                            serial_Detail_History.SKU_PROPERTY = skuProperty;
                            serial_Detail_History.SHIPPING_ORDER_ID = shippingOrderId;
                        }
                        if (history != null)
                        {
                            // This mapping runs after the values above, so fields that the
                            // shipping history shares with the serial history take the shipping
                            // history's values.
                            WmsAutoMapper.Mapper.Map(history, serial_Detail_History);
                        }
                        serial_Detail_History.SHIPPING_SERIAL_STATUS = (int)SHIPPING_SERIAL_STATUS.复核;
                        // SDH_GUID stays null when this scan did not ship the order.
                        serial_Detail_History.SDH_GUID = history?.SHIPPING_HISTORY_ID;
                        serial_Detail_History.ORDER_LINE_ID = num;
                        serial_Detail_History.FROM_SERIAL_NO = serialNoF;
                        serial_Detail_History.CREATED_BY = userInfo.UserID;
                        serial_Detail_History.UPDATED_BY = userInfo.UserID;
                        serial_Detail_History.CREATED_DATE = DateTime.Now;
                        serial_Detail_History.UPDATED_DATE = DateTime.Now;
                        _baseRepository.Insert(serial_Detail_History);
                        // The delete matches by serial number alone, so inventory serial rows with
                        // this number are removed whatever their SKU.
                        _baseRepository.Delete<inv_serial>(n => serialNo == n.SERIAL_NO);
                    }
                    #endregion

                    #region 订单操作日志
                    _commonMethodService.ShippingOrderOperationNew(shippingOrderId, string.Empty, "Outbound_000112", string.Empty, "ReviewService_000058", _unity, _unitOfWork);
                    #endregion

                    // The unit of work is committed before the database transaction, so its writes
                    // are part of what that transaction commits.
                    _punitOfWork.Commit(true);
                    _dbContetxtTransaction.Commit();
                }
                catch (Exception err)
                {
                    // A rollback also discards the pick update committed earlier in this
                    // transaction. The error text becomes the return value instead of being
                    // rethrown.
                    _dbContetxtTransaction.Rollback();
                    sMessage = err.Message;
                }
                finally
                {
                    _dbContetxtTransaction.Dispose();
                }
            }
            #endregion
            // An empty string means Step 3 completed and both commits ran.
            return sMessage;
        }


        /// <summary>
        /// 复核独立条码特征值 返回扫描出库明细列表
        /// </summary>
        /// <param name="skuBarCode">skuBarCode</param>
        /// <returns></returns>
        public v_shipping_pick_list GetPickDetailByBarCode(List<string> orderIDs, string skuBarCode)
        {

            // Stays null when the scanned code matches no SKU of the orders' SKU owners. That case
            // returns null rather than throwing, so callers must handle null.
            v_shipping_pick_list _pickDetail = null;
            string _skuId = string.Empty;
            CrudRepositoryBase _baseRepository = this._unity.Resolve<CrudRepositoryBase>();

            // Only the given orders that are still Picked or PartReviewed are considered. If none
            // qualify, for example when every ID is already Reviewed or unknown,
            // ReviewService_000060 is thrown.
            var OrderNoList = _baseRepository.GetByQuery<shipping_order>(n => orderIDs.Contains(n.SHIPPING_ORDER_ID) && (n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.Picked || n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.PartReviewed), true, false);
            if (OrderNoList.Count == 0)
            {
                throw new BusinessException(C.R("ReviewService_000060"));
            }
            //获取业务区分
            var skuOwnerIds = OrderNoList.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            //获取订单区分
            var ownewIds = OrderNoList.Select(n => n.OWNER_ID).Distinct().ToList();
            //获取订单号集合
            var orderPickedIds = OrderNoList.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // After the throw above at least one order remains, so this branch runs whenever
            // orders are found.
            if (skuOwnerIds.Count > 0)
            {
                //获取skuId
                _skuId = _baseRepository.GetByQuery<SCM.WMS7.Model.Models.sku_barcode>(q => skuOwnerIds.Contains(q.OWNER_ID) && (q.SKU_ID == skuBarCode ||
                                                q.B_UDF1 == skuBarCode || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode ||
                                                q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode), true, false)
                                                .Select(s => s.SKU_ID).Distinct().FirstOrDefault();

                // When no barcode row matches, the code is tried as a SKU ID in the SKU table of
                // the same owners.
                if (string.IsNullOrEmpty(_skuId))
                {
                    //如果sku条码获取不到则通过skuID获取
                    var entity_Sku = _baseRepository.GetByQuery<SCM.WMS7.Model.Models.sku>(q => skuOwnerIds.Contains(q.OWNER_ID) && q.SKU_ID == skuBarCode, true, false).FirstOrDefault();
                    if (entity_Sku != null)
                        _skuId = entity_Sku.SKU_ID;
                }
            }
            if (!string.IsNullOrEmpty(_skuId))
            {
                // The rows are limited to the qualifying orders, their owners and the resolved
                // SKU. If there are no rows, ReviewService_000062 is thrown. If rows exist but
                // none are Picked or PartReviewed, ReviewService_000061 is thrown.
                var pickDetails = _baseRepository.GetByQuery<v_shipping_pick_list>(q => orderPickedIds.Contains(q.SHIPPING_ORDER_ID) && ownewIds.Contains(q.OWNER_ID) && q.SKU_ID == _skuId, false, false);
                if (pickDetails != null && pickDetails.Count > 0)
                {
                    pickDetails = pickDetails.Where(q => q.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.Picked || q.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.PartReviewed).ToList();
                    if (pickDetails != null && pickDetails.Count > 0)
                    {
                        //相同sku的拣货明细中随机选取一条
                        Random rd = new Random();
                        // Next returns an index from 0 up to Count minus 1. For example, with 3
                        // matching rows it returns 0, 1 or 2, and each row is equally likely.
                        _pickDetail = pickDetails[rd.Next(pickDetails.Count)];
                    }
                    else
                        throw new BusinessException(string.Format(C.R("ReviewService_000061"), skuBarCode));
                }
                else
                    throw new BusinessException(string.Format(C.R("ReviewService_000062"), skuBarCode));
            }
            return _pickDetail;
        }
        /// <summary>
        /// 复核独立条码特征值 返回扫描出库明细列表（订单合并处理中使用）
        /// </summary>
        /// <param name="skuBarCode">skuBarCode</param>
        /// <returns></returns>
        public List<v_shipping_pick_list> GetPickDetailsByBarCode(List<string> orderIDs, string skuBarCode)
        {
            // Returned empty when the code resolves to no SKU, so an empty list rather than null
            // means no SKU match.
            List<v_shipping_pick_list> _pickDetail = new List<v_shipping_pick_list>();
            string _skuId = string.Empty;
            CrudRepositoryBase _baseRepository = this._unity.Resolve<CrudRepositoryBase>();

            // The order checks and SKU resolution are the same as in GetPickDetailByBarCode,
            // including the 000060 error.
            var OrderNoList = _baseRepository.GetByQuery<shipping_order>(n => orderIDs.Contains(n.SHIPPING_ORDER_ID) && (n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.Picked || n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.PartReviewed), true, false);
            if (OrderNoList.Count == 0)
            {
                throw new BusinessException(C.R("ReviewService_000060"));
            }
            //获取业务区分
            var skuOwnerIds = OrderNoList.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            //获取订单区分
            var ownewIds = OrderNoList.Select(n => n.OWNER_ID).Distinct().ToList();
            //获取订单号集合
            var orderPickedIds = OrderNoList.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if (skuOwnerIds.Count > 0)
            {
                //获取skuId
                _skuId = _baseRepository.GetByQuery<SCM.WMS7.Model.Models.sku_barcode>(q => skuOwnerIds.Contains(q.OWNER_ID) && (q.SKU_ID == skuBarCode ||
                                                q.B_UDF1 == skuBarCode || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode ||
                                                q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode), true, false)
                                                .Select(s => s.SKU_ID).Distinct().FirstOrDefault();

                if (string.IsNullOrEmpty(_skuId))
                {
                    //如果sku条码获取不到则通过skuID获取
                    var entity_Sku = _baseRepository.GetByQuery<SCM.WMS7.Model.Models.sku>(q => skuOwnerIds.Contains(q.OWNER_ID) && q.SKU_ID == skuBarCode, true, false).FirstOrDefault();
                    if (entity_Sku != null)
                        _skuId = entity_Sku.SKU_ID;
                }
            }
            if (!string.IsNullOrEmpty(_skuId))
            {
                // The same 000062 and 000061 errors apply, but every matching Picked or
                // PartReviewed row is returned instead of one random row.
                var pickDetails = _baseRepository.GetByQuery<v_shipping_pick_list>(q => orderPickedIds.Contains(q.SHIPPING_ORDER_ID) && ownewIds.Contains(q.OWNER_ID) && q.SKU_ID == _skuId, false, false);
                if (pickDetails != null && pickDetails.Count > 0)
                {
                    pickDetails = pickDetails.Where(q => q.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.Picked || q.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.PartReviewed).ToList();
                    if (pickDetails != null && pickDetails.Count > 0)
                    {
                        return pickDetails;
                    }
                    else
                        throw new BusinessException(string.Format(C.R("ReviewService_000061"), skuBarCode));
                }
                else
                    throw new BusinessException(string.Format(C.R("ReviewService_000062"), skuBarCode));
            }
            return _pickDetail;
        }
    }
}
