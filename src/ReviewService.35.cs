/*
 * Drives the review step of outbound shipping orders. It checks scanned serial numbers against an
 * order, records carton weight, waybill number and carton type on packing records, and clears a
 * quality lock flag. It also completes review by shipping each picked order line and linking the
 * serial history to the resulting shipping history. Methods resolve repositories and helpers from
 * the _unity container, change tracked entities and save through a unit of work's Commit. The
 * weight, review-completion and unlock paths also log an operation against the order through
 * ShippingOrderOperationNew.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Manager;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Transactions;
using SCM.WMS7.DAL;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.UserSession;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Query;
using System;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Outbound;
using Dapper;
using SCM.Contract.Configration;
using Quantum.Application;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Auditing;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Manager;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// Loads the order and sets up a WaveSerialShippedService for its order type, owner and
        /// SKU. The service checks that the order is not cancelled and then scans the serial, and
        /// its SerialQuery becomes the result. A scan that matches no serial (SERIAL_NO_COUNT 0) is
        /// rejected. When the last flag is set, the scanned serial must also be recorded as
        /// SO_UDF31 on some order in the same wave.
        /// </summary>
        public SerialNOQueryDTO AnalyzeSerialList(string shippingOrderId, string skuId, string serialNo, string skuProperty, bool isProcessSerial = true, bool isSonyVip = false)
        {
            LogEx.LogInfo("索尼复核序列号扫描-AnalyzeSerialList,订单:" + shippingOrderId + ",货品:" + skuId + ",原始序列号:"+serialNo+",货品属性:"+skuProperty);
            var _repo = _unity.Resolve<CrudRepositoryBase>();
            var soModel = _repo.GetByID<shipping_order>(shippingOrderId);
            SerialNOQueryDTO result = new SerialNOQueryDTO();

            var processor = _unity.Resolve<WaveSerialShippedService>();
            try
            {
                processor.SetProcessData(shippingOrderId, soModel.ORDER_TYPE_SC, soModel.OWNER_ID, skuId, "PC", false);
                // The cancel check runs before Scan, so a cancelled order is refused before any
                // serial is processed.
                processor.OrderCancelCheck();
                processor.Scan(serialNo, skuProperty, "", isProcessSerial);
                result = processor.SerialQuery;
                if (result.SERIAL_NO_COUNT == 0)
                {
                    throw new BusinessException(R("ReviewService_000059"));
                }

                if (isSonyVip)
                {
                    // The wave is taken from the first wave_detail of the order. An order on no
                    // wave skips the wave membership check entirely.
                    var waveId = _repo.Get<wave_detail>(w => w.SHIPPING_ORDER_ID == shippingOrderId)?.WAVE_ID;
                    if (!string.IsNullOrEmpty(waveId))
                    {
                        // Every order of that wave is a candidate for the SO_UDF31 match, this
                        // order included.
                        var shippingIds = _repo.GetByQuery<wave_detail>(w => w.WAVE_ID == waveId)?.Select(s => s.SHIPPING_ORDER_ID);
                        
                        if (shippingIds.Any())
                        {
                            // The scanned text must equal an entry's SERIAL_QR_CODE. That entry's
                            // SERIAL_NO is the value compared with the orders' SO_UDF31.
                            var searialNoNew = result.SerialList.Where(s => s.SERIAL_QR_CODE == serialNo)?.FirstOrDefault()?.SERIAL_NO;
                            if (string.IsNullOrEmpty(searialNoNew))
                            {
                                throw new BusinessException(R("指定会员卡号校验失败"));
                            }
                            if (!_repo.GetByQuery<shipping_udf>(s => shippingIds.Contains(s.SHIPPING_ORDER_ID) && s.SO_UDF31 == searialNoNew).Any())
                            {
                                throw new BusinessException(R("指定会员卡号校验失败"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // Any failure, including the BusinessExceptions raised above, is rethrown as a new
                // BusinessException that carries only the message text.
                throw new BusinessException(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// 更新装箱清单里的重量
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="shippingPackingId"></param>
        /// <param name="cartonNo"></param>
        /// <param name="weightQty"></param>
        public void UpdatePackingDetailWeight(string shippingOrderId, string shippingPackingId, string cartonNo, decimal weightQty)
        {
            var l = UserContext.GetLoginUser();
            OutboundCommonMethod ocm = _unity.Resolve<OutboundCommonMethod>();
            var _repo = _unity.Resolve<CrudRepositoryBase>();

            // A cancelled order (IS_CANCEL "Y") is first passed to CuttingOrder, and only then is
            // the exception thrown.
            if (_repo.GetByID<shipping_order>(shippingOrderId).IS_CANCEL == "Y")
            {
                _unity.Resolve<SonyService>().CuttingOrder(shippingOrderId);
                throw new BusinessException(string.Format(R("ReviewService_000065"), shippingOrderId));
            }

            // With no packing id, the weight goes to the order's first shipping_packing and that
            // packing's first detail row. Otherwise the detail is found by the composite key of
            // packing id and carton number.
            if (string.IsNullOrEmpty(shippingPackingId))//自动生成
            {
                var packModel = _repo.Get<shipping_packing>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
                if (packModel != null)
                {
                    var detalModel2 = _repo.Get<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packModel.SHIPPING_PACKING_ID);
                    detalModel2.GROSS_WGT = weightQty;
                    this.AutoFillModelData(detalModel2);
                }
                else
                {
                    throw new BusinessException(string.Format(R("ReviewService_000066"), shippingOrderId));
                }
            }
            else//修改
            {
                shipping_packing_detail detailModel = _repo.GetByID<shipping_packing_detail>(shippingPackingId, cartonNo);
                detailModel.GROSS_WGT = weightQty;
                this.AutoFillModelData(detailModel);
            }

            // The operation log and the barcode-review cache refresh both happen before the single
            // Commit at the end.
            ocm.ShippingOrderOperationNew(shippingOrderId, string.Empty, "Outbound_000112", string.Empty, "ReviewService_000003", _unity, _unitOfWork);
            UpdateScanSkuBarCodeOrder(shippingOrderId);
            _punitOfWork.Commit();
        }

        public void UpdateCarrtonType(string shippingPackingId, string carrtonType)
        {
            // Uses its own container from UnityTool rather than _unity. Both the repository that
            // loads the packing and the unit of work that commits it come from that container.
            var unity = UnityTool.GetUnityContainer();
            var _repo = unity.Resolve<CrudRepositoryBase>();
            var packageModel = _repo.GetByID<shipping_packing>(shippingPackingId);
            if (packageModel == null)
            {
                throw new BusinessException(string.Format(R("ReviewService_000067"), shippingPackingId));
            }
            UnitOfWork<scmwmsContext> _punitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // The carton type is stored as given; its value is not checked here.
            packageModel.PACKING_TYPE_SC = carrtonType;
            _punitOfWork.Commit();
        }

        /// <summary>
        /// 复核完成
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void ReveiwShiped(string shippingOrderId)
        {
            OutboundCommonMethod ocm = _unity.Resolve<OutboundCommonMethod>();

            if (_repo.GetByID<shipping_order>(shippingOrderId).IS_CANCEL == "Y")
            {
                _unity.Resolve<SonyService>().CuttingOrder(shippingOrderId);
                throw new BusinessException(string.Format(R("ReviewService_000055"), shippingOrderId));
            }

            var pickDetail = _repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId).GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key, n => n.ToList());

            // Loads the serial history rows still at Picked status. A row gains an SDH_GUID once
            // it is tied to shipping history, and the per-line filter below uses that to pass over
            // rows that are already linked.
            List<shipping_serial_detail_history> historyDetailList = _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID.Equals(shippingOrderId) && n.SHIPPING_SERIAL_STATUS == (int)WmsSerialStatus.Picked).ToList();

            // One database transaction covers the shipping of every line and the serial linking,
            // so a failure on any line rolls back the lines before it.
            var tran = _punitOfWork.DataContext.Database.BeginTransaction();

            // Change detection is turned on so that edits the processors make to tracked entities
            // are picked up at Commit.
            if (!_punitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
            {
                _punitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }

            ShippingSerialService _sserviceCommon = _unity.Resolve<ShippingSerialService>();

            try
            {
                foreach (var item in pickDetail)
                {
                    // Each order line gets a fresh ShippingProcessor. Its Histoies hold the
                    // shipping history rows that the serial rows are linked to.
                    var processer = _unity.Resolve<ShippingProcessor>();
                    processer.SetProcessData(shippingOrderId, item.Key.GetValueOrDefault(), true, true, null);
                    processer.Exceute(item.Value);
                    string pickskuid = item.Value.First().SKU_ID;

                    var historyList = historyDetailList.Where(n => n.SKU_ID.Equals(pickskuid) && string.IsNullOrEmpty(n.SDH_GUID));
                    if (historyList != null && historyList.Count() > 0)
                    {
                        // For the line's SKU, takes as many unlinked picked serial rows as the
                        // line's summed SHIPPED_QTY. For example, 3 free serials and pick rows
                        // shipping 1 and 1 link the first 2.
                        _sserviceCommon.SaveShippingSerialDetail(processer.Histoies, historyList.Take(Convert.ToInt32(item.Value.Sum((n) => n.SHIPPED_QTY))).ToList());
                    }
                }

                // The unit of work saves first and the database transaction commits after it. On
                // any exception the transaction rolls back and the error is rethrown as a
                // BusinessException.
                _punitOfWork.Commit();

                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                throw new BusinessException(ex.Message);
            }
            finally
            {
                tran.Dispose();
            }

            // The completion operation is logged only after the transaction has committed, outside
            // it.
            ocm.ShippingOrderOperationNew(shippingOrderId, string.Empty, "ReviewService_000002", string.Empty, "ReviewService_000058", _unity, _punitOfWork);
        }

        /// <summary>
        /// Links serial history rows to shipping history. A serial row matches a shipping row that
        /// has the same SKU and whose PICKED_QTY equals the serial row's SKU_QTY. A matched row
        /// gets the history id as SDH_GUID, plus the order line and Qualitychecked status.
        /// Inventory serial records for the given serials are then deleted.
        /// </summary>
        private void SaveShippingSerialDetail(List<shipping_detail_history> detailHistory, List<shipping_serial_detail_history> serialDetailHistory)
        {
            foreach (var tempDetailHistory in detailHistory)
            {
                if (tempDetailHistory != null)
                {
                    foreach (var item in serialDetailHistory.Where(n => n.SKU_ID == tempDetailHistory.SKU_ID && n.SKU_QTY == tempDetailHistory.PICKED_QTY))
                    {
                        if (string.IsNullOrEmpty(item.SKU_NAME))
                        {
                            // The mapping only fills rows that lack SKU_NAME, so rows already
                            // carrying item data keep their own fields.
                            WmsAutoMapper.Mapper.Map<shipping_detail_history, shipping_serial_detail_history>(tempDetailHistory, item);
                        }
                        item.SDH_GUID = tempDetailHistory.SHIPPING_HISTORY_ID;
                        item.ORDER_LINE_ID = tempDetailHistory.ORDER_LINE_ID.Value;
                        item.SHIPPING_SERIAL_STATUS = (int)WmsSerialStatus.Qualitychecked;
                    }
                }
            }

            if (serialDetailHistory.Any())
            {
                // A non-empty serial list with an empty detail list throws at First().
                var skuId = detailHistory.First().SKU_ID;
                var ownerId = detailHistory.First().SKU_OWNER_ID;
                var serialList = serialDetailHistory.Select(s => s.SERIAL_NO).ToList();
                // The delete uses the first history row's SKU and owner for every serial in the
                // list. Serials whose inventory records carry another SKU or owner are therefore
                // not removed.
                _repo.BatchDelete<inv_serial>(n => serialList.Contains(n.SERIAL_NO) && n.SKU_ID == skuId && n.OWNER_ID == ownerId);
            }

            _punitOfWork.Commit();
        }


        /// <summary>
        /// 解除质检锁定
        /// </summary>
        /// <param name="id"></param>
        public void QualityUnlockShippingOrder(string id)
        {
            shipping_order orderModel = new shipping_order();
            var u = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            // The id may be the order id or either external order id, and the first matching order
            // is used.
            var modelList = WorkContextExtensions.CR(_unity, _shippingOrderCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == id || q.EXTERNAL_ORDER_ID == id || q.EXTERNAL_ORDER_ID2 == id);
            if (modelList.Count > 0)
            {
                orderModel = modelList[0];
            }
            else
            {
                throw new BusinessException(id + R("ReviewService_000089"));
            }
            var udf = orderModel.shipping_udf;

            if (udf != null)
            {
                // Only an order whose SO_UDF1 is "Y" can be unlocked. Unlocking sets the flag to
                // "O", not to empty.
                if (udf.SO_UDF1 != "Y")
                {
                    throw new BusinessException(id + R("ReviewService_000088"));
                }

                udf.SO_UDF1 = "O";

                _unity.Resolve<OutboundCommonMethod>().ShippingOrderOperationNew(orderModel.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", u.UserName + "{1}", "ReviewService_000091", _unity, _unitOfWork);
                // The UDF change is saved through the unit of work returned by
                // WorkContextExtensions.CR.
                WorkContextExtensions.CR(_unity, _unitOfWork).Commit();
            }
            else
            {
                throw new BusinessException(id + R("ReviewService_000090"));
            }
        }

        /// <summary>
        /// 更新扫描复核缓存的订单: the order head cached for barcode review (BarCodeSingle keeps the
        /// first one added) is replaced by the saved order, and its cached lines are dropped so the
        /// next scan reads them again.
        /// </summary>
        private void UpdateScanSkuBarCodeOrder(string shippingOrderId)
        {
            var barCodeSingle = SCM.WMS7.Service.Review.BarCodeSingle.GetInstance();
            barCodeSingle.RemoveOrder(shippingOrderId);
            barCodeSingle.RemoveOrderDetailDic(shippingOrderId);
            // The order is re-read through a newly resolved repository. If no order is found,
            // nothing is re-added and the cache is left without it.
            var order = _unity.Resolve<CrudRepositoryBase>().GetByID<shipping_order>(shippingOrderId);
            if (order != null)
            {
                barCodeSingle.AddOrderDic(shippingOrderId, WmsAutoMapper.Mapper.Map<shipping_order, SCM.WMS7.DTO.Edit.ShippingOrderEditDTO>(order));
            }
        }

        /// <summary>
        /// Weighs the carton (ScanCartonWeight, with its checks) and records its waybill number on the
        /// packing detail.
        /// </summary>
        public SCM.WMS7.DTO.Other.SyncResult UpdatePackingDetailWeightAndWayBill(SCM.WMS7.DTO.Api.ScanCartonWeightDto data)
        {
            // A non-empty message from ScanCartonWeight is returned as IS_OK "N", and nothing
            // further is saved here.
            var message = ScanCartonWeight(data.SHIPPING_PACKING_ID, data.CARTON_NO, data.GROSS_WGT);
            if (!string.IsNullOrEmpty(message))
            {
                return new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "N", DATA_ID = data.SHIPPING_PACKING_ID, DATA_LINE_ID = data.CARTON_NO, ERROR_MSG = message };
            }
            var detail = _repo.GetByID<shipping_packing_detail>(data.SHIPPING_PACKING_ID, data.CARTON_NO);
            // The waybill is written only when the detail exists and a waybill number was sent. A
            // missing detail still yields IS_OK "Y".
            if (detail != null && !string.IsNullOrEmpty(data.WAYBILL_NO))
            {
                detail.WAYBILL_NO = data.WAYBILL_NO;
                this.AutoFillModelData(detail);
                _repo.Update(detail);
                _punitOfWork.Commit();
            }
            return new SCM.WMS7.DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = data.SHIPPING_PACKING_ID, DATA_LINE_ID = data.CARTON_NO };
        }

        /// <summary>
        /// 一键复核: reviews the whole picked quantity of the order in one step - the one-key packing
        /// (OnekeyPacking, which ReviewService.7 also names 一键复核) in the work context's warehouse,
        /// the given carton number carried on the new carton.
        /// </summary>
        public SCM.WMS7.DTO.Other.WebApiResult OnekeyReview(string shippingorderid, string cartonno, string cartonNo = null, SCM.WMS7.DTO.Api.UDFSettingDTO uDFSettingDTO = null)
        {
            // The warehouse comes from CommonMethod.GetWh on the container, the fourth argument is
            // null, and OnekeyPacking's result is returned as is.
            return OnekeyPacking(shippingorderid, cartonno, CommonMethod.GetWh(_unity), null);
        }
    }
}
