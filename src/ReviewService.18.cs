/*
 * Writes a carrier's waybill response onto a shipping order and its carrier_waybill rows, and
 * finds the pick lines that match a scanned barcode across several orders under review.
 * RecordExpressReturnData appends waybill numbers to the order, then inserts or updates
 * carrier_waybill rows, saving through the shared unit of work. A failure resets that unit of work
 * and is only logged, not rethrown. GetPickDetailByBarCodeSort turns the barcode into a SKU for
 * the orders' SKU owners. It returns single-SKU pick lines if any match; otherwise it returns the
 * main-component pick lines of a kit, with a kit flag, serial status and main component list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.TMS7.ITMSBLL;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Event;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// isKuaidi100 selects between two layouts. The normal one keeps one row per carrier and
        /// carton. The other may carry several comma-separated waybill numbers, each stored as its
        /// own row.
        /// </summary>
        public void RecordExpressReturnData(CarrierInterfaceResponse response, string carrierId, string wayBillNo, string cartonNo, string shippingOrderId, string packingId,string parentwaybill = null, bool isKuaidi100 = false)
        {
            // Carrier and carton are held in one object so the repository predicates and the
            // failure log read the same values.
            var keys = new
            {
                carrierId = carrierId,
                cartonNo = cartonNo
            };

            var udfSetting = response.UdfSetingDto;
            var printInfo = response.PrintInfo;

            try
            {
                if(!isKuaidi100)
                {
                    var shippingOrder = _repo.GetByID<shipping_order>(shippingOrderId);
                    if (string.IsNullOrEmpty(parentwaybill))
                    {
                        // With an existing WAYBILL_NO "W1" and wayBillNo "W2" the order gets
                        // "W1,W2"; with an empty one it gets just "W2".
                        shippingOrder.WAYBILL_NO = string.IsNullOrEmpty(shippingOrder.WAYBILL_NO) ? wayBillNo : shippingOrder.WAYBILL_NO + "," + wayBillNo;
                    }
                    else
                    {
                        // A parent waybill is appended ahead of the child: empty gives "P,C",
                        // existing "W1" gives "W1,P,C".
                        shippingOrder.WAYBILL_NO = string.IsNullOrEmpty(shippingOrder.WAYBILL_NO) ? parentwaybill + "," + wayBillNo : shippingOrder.WAYBILL_NO + "," + parentwaybill + "," + wayBillNo;
                    }
                    // The lookup is by carrier and carton, so printing the same carton again
                    // updates its row instead of adding one. WAYBILL_NO, SUB_ORDER and CW_UDF10
                    // are set only when the row is new.
                    var carrierWayBill = _repo.Get<carrier_waybill>(p => p.CARRIER_ID == keys.carrierId && p.CARTON_NO == keys.cartonNo, false);
                    var iinsert = false;
                    if (carrierWayBill == null)
                    {
                        carrierWayBill = new carrier_waybill();

                        carrierWayBill.CARRIER_ID = keys.carrierId;
                        carrierWayBill.WAYBILL_NO = wayBillNo;
                        carrierWayBill.SUB_ORDER = udfSetting?.SUB_ORDER;
                        if(response.CustomizePrintInfo != null)
                        {
                            // Customized print info is kept as JSON in CW_UDF10, and only on
                            // insert.
                            carrierWayBill.CW_UDF10 = ((object)response.CustomizePrintInfo).JsonSerializer();
                        }

                        iinsert = true;
                    }
                    // These fields are rewritten on both insert and update, so an existing row is
                    // moved to the current order, packing and template.
                    carrierWayBill.IS_ACTIVE = "Y";
                    carrierWayBill.SHIPPING_ORDER_ID = shippingOrderId;
                    carrierWayBill.SHIPPING_PACKING_ID = packingId;
                    carrierWayBill.CARTON_NO = keys.cartonNo;
                    carrierWayBill.PRINT_TEMPLATE = printInfo;
                    if (udfSetting != null)
                    {
                        // The UDF settings are applied after the fixed fields, with the "CW_"
                        // prefix.
                        carrierWayBill.Extend(udfSetting, "CW_");
                    }
                    AutoFillModelData(carrierWayBill);
                    if (iinsert)
                    {
                        _repo.Insert(carrierWayBill);
                    }
                    else
                    {
                        _repo.Update(carrierWayBill);
                    }
                    // This single commit is the only save on this path. An exception here goes to
                    // the catch below, which resets the unit of work.
                    _punitOfWork.Commit(true);
                }
                else
                {
                    var shippingOrder = _repo.GetByID<shipping_order>(shippingOrderId);
                    if (shippingOrder != null)
                    {
                        // Only the first of the comma-separated numbers is appended to the order:
                        // "A,B,C" adds "A". A missing order is skipped here, but the rows below
                        // are still written.
                        shippingOrder.WAYBILL_NO = string.IsNullOrEmpty(shippingOrder.WAYBILL_NO) ? wayBillNo.Split(',')[0] : shippingOrder.WAYBILL_NO + "," + wayBillNo.Split(',')[0];
                    }
                    var waybillNos = wayBillNo.Split(",");
                    List<string> soRemark = new List<string>();
                    // The numbers after the first go to the order's UDF remark, joined with ";":
                    // "A,B,C" sets SO_REMARK to "B;C", replacing any earlier value.
                    if (waybillNos.Length > 1)
                    {
                        var soRemarkStr = string.Empty;
                        var shippingUdf = _repo.GetByID<shipping_udf>(shippingOrderId);
                        if (shippingUdf != null)
                        {
                            for (int i = 0; i < waybillNos.Length; i++)
                            {
                                if (i != 0)
                                {
                                    soRemark.Add(waybillNos[i].ToString());
                                }
                            }
                            soRemarkStr = string.Join(";", soRemark.ToArray());
                            shippingUdf.SO_REMARK = soRemarkStr;
                        }
                    }
                    // With empty printInfo no carrier_waybill row is written, although the order
                    // number and remark above were still changed.
                    if (!string.IsNullOrEmpty(printInfo))
                    {
                        // printInfo holds one template per waybill, separated by "*".
                        var printTemplateList = printInfo.Split("*").ToList();
                        var templateIndex = 0;
                        // 新面单号单据已增加但未提交就获取原先的运单号信息
                        foreach (var item in printTemplateList)
                        {
                            // Each print template is paired with the waybill at the same position:
                            // with "A,B" and "T1*T2", T1 goes to A and T2 to B. Templates beyond
                            // the number of waybills are not recorded.
                            if (templateIndex >= waybillNos.Length)
                            {
                                break;
                            }
                            var waybillNo = waybillNos[templateIndex++];
                            // The lookup here is by carrier and waybill number, because every
                            // waybill of the response shares the same carton.
                            var carrierWayBill = _repo.Get<carrier_waybill>(p => p.CARRIER_ID == keys.carrierId && p.WAYBILL_NO == waybillNo, false);
                            var iinsert = false;
                            if (carrierWayBill == null)
                            {
                                carrierWayBill = new carrier_waybill();

                                carrierWayBill.CARRIER_ID = keys.carrierId;
                                carrierWayBill.WAYBILL_NO = waybillNo;
                                carrierWayBill.SUB_ORDER = udfSetting?.SUB_ORDER;

                                iinsert = true;
                            }
                            carrierWayBill.IS_ACTIVE = "Y";
                            carrierWayBill.SHIPPING_ORDER_ID = shippingOrderId;
                            carrierWayBill.SHIPPING_PACKING_ID = packingId;
                            carrierWayBill.CARTON_NO = keys.cartonNo;
                            // Each row stores only its own template piece, not the whole
                            // printInfo.
                            carrierWayBill.PRINT_TEMPLATE = item;
                            if (udfSetting != null)
                            {
                                carrierWayBill.Extend(udfSetting, "CW_");
                            }
                            AutoFillModelData(carrierWayBill);
                            if (iinsert)
                            {
                                _repo.Insert(carrierWayBill);
                            }
                            else
                            {
                                _repo.Update(carrierWayBill);
                            }

                            // The commit is inside the loop, so each waybill row is saved on its
                            // own before the next is read.
                            _punitOfWork.Commit(true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reset has its own try, so a failure in it is logged at debug level and the
                // original exception is still logged below.
                try
                {
                    _punitOfWork.Reset();
                }
                catch (Exception ex1) { LogEx.LogDebug(ex1.Message); }

                // The whole exception is serialized to JSON together with the order, carton and
                // waybill ids.
                LogEx.LogInfo($"订单[{shippingOrderId}]箱号[{keys.cartonNo}]运单号[{wayBillNo}]记录打印记录失败:" + ex.JsonSerializer());
            }
        }

        /// <summary>
        /// 根据条码跨单拣货明细
        /// </summary>
        /// <param name="orderIDs">订单号列表</param>
        /// <param name="skuBarCode">商品条码</param>
        /// <returns>拣货明细、是否套装、序列号状态、主子件编码</returns>
        public Tuple<List<v_shipping_pick_list>, bool, string, string> GetPickDetailByBarCodeSort(List<string> orderIDs, string skuBarCode)
        {
            v_shipping_pick_list detailModel = null;
            string _skuId = string.Empty;
            string strIsSerial = string.Empty;
            //获得输入的商品条码对应的商品编码
            var odList = _unity.Resolve<CrudRepositoryBase>();

            // Only orders in Picked or PartReviewed status take part; if none of the given ids
            // qualify the scan is rejected.
            var odlist = odList.GetByQuery<shipping_order>(n => orderIDs.Contains(n.SHIPPING_ORDER_ID) &&
                (n.ORDER_STATUS_SC == OrderStatus.Picked || n.ORDER_STATUS_SC == OrderStatus.PartReviewed), true);
            if (odlist.Count==0)
            {
                throw new BusinessException(C.R("ReviewService_000060"));
            }
            // SKU owners drive the barcode lookup, while OWNER_ID and the qualifying order ids
            // filter the detail and pick queries.
            var skuOwnerIds = odlist.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            var ownewIds = odlist.Select(n => n.OWNER_ID).Distinct().ToList();
            var orderPickedIds = odlist.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if (skuOwnerIds.Count > 0)
            {

                // The barcode may equal SKU_ID or any of B_UDF1 to B_UDF5 of sku_barcode. When
                // several rows match, the first distinct SKU_ID is used.
                _skuId = odList.GetByQuery<sku_barcode>(q => skuOwnerIds.Contains(q.OWNER_ID) &&
                                 (q.SKU_ID == skuBarCode || q.B_UDF1 == skuBarCode || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode
                                  || q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode), true)?.Select(s => s.SKU_ID).Distinct().FirstOrDefault();

                // As a fallback the barcode is taken as a SKU_ID in the sku table of the same
                // owners.
                if (string.IsNullOrEmpty(_skuId))
                {
                    var isScanSkuId = odList.GetByQuery<sku>(q => skuOwnerIds.Contains(q.OWNER_ID) &&
                                     (q.SKU_ID == skuBarCode), true).FirstOrDefault()?.SKU_ID;
                    _skuId = isScanSkuId;
                }
            }

            if (string.IsNullOrEmpty(_skuId))
            {
                throw new BusinessException(C.R(string.Format(C.R("OutReviewController_000085"), skuBarCode)));
            }

            // Lines match on SKU_ID or LOT_ATTR01, so a kit code scan also finds the component
            // lines whose LOT_ATTR01 holds that kit code.
            var details = odList.GetByQuery<v_shipping_detail_list>(q =>
                orderPickedIds.Contains(q.SHIPPING_ORDER_ID)
                && ownewIds.Contains(q.OWNER_ID)
                && (q.SKU_ID == _skuId || q.LOT_ATTR01 == _skuId)
                && (q.ORDER_STATUS_SC == OrderStatus.Picked || q.ORDER_STATUS_SC == OrderStatus.PartReviewed), false);

            if (details == null || !details.Any())
            {
                // The message names the barcode and all qualifying order ids.
                throw new BusinessException(string.Format(C.R("Outbound_001198"), skuBarCode, string.Join(",", orderPickedIds)));
            }
            //获得拣货明细表对应的数据

            var pickDetails = odList.GetByQuery<v_shipping_pick_list>(q =>
                            orderPickedIds.Contains(q.SHIPPING_ORDER_ID)
                            && ownewIds.Contains(q.OWNER_ID)
                            && (q.SKU_ID == _skuId || q.LOT_ATTR01 == _skuId)
                            && (q.ORDER_STATUS_SC == OrderStatus.Picked || q.ORDER_STATUS_SC == OrderStatus.PartReviewed)
                , false);

            //判断是否有数据，没有则抛出异常
            if (pickDetails == null || !pickDetails.Any())
            {
                throw new BusinessException(string.Format(C.R("Outbound_001199"), skuBarCode));
            }

            //单商品
            List<decimal> lineIds = details.Where(p => string.IsNullOrEmpty(p.LOT_ATTR01)).Select(p => p.LINE_ID).Distinct().ToList();
            if (lineIds != null)
            {
                //获得单商品对应的拣货表数据
                var singlePickList = pickDetails.Where(p => lineIds.Contains(p.ORDER_LINE_ID.Value)).ToList();
                // Single-SKU pick lines win: if any match, the kit path below is never reached.
                if (singlePickList != null && singlePickList.Any())
                {
                    //随机拿取拣货表的数据
                    Random ra = new Random();
                    // The random pick only picks whose sku_rule decides the serial flag. When the
                    // lines span several owners, the owner used can change between calls.
                    detailModel = singlePickList[ra.Next(singlePickList.Count)];

                    var singleSkuRule = odList.Get<sku_rule>(p => p.OWNER_ID == detailModel.OWNER_ID && p.SKU_ID == detailModel.SKU_ID, false);
                    // A missing rule or empty IS_SERIAL counts as "N".
                    strIsSerial = string.IsNullOrEmpty(singleSkuRule?.IS_SERIAL) ? "N" : singleSkuRule.IS_SERIAL;

                    return new Tuple<List<v_shipping_pick_list>, bool, string, string>(singlePickList, false, strIsSerial, string.Empty);
                }
            }

            // Reached only when no single-SKU pick line matched the barcode.
            CheckScanSuitCode(details, _skuId);

            //套装中如果存在满足扫描的条件
            List<decimal> suitLineIds = details.Where(p => !string.IsNullOrEmpty(p.LOT_ATTR01)).Select(p => p.LINE_ID).Distinct().ToList();
            // For kit lines SKU_ID is the kit code, and the first of these is used as the kit
            // below.
            List<string> shippingSuitCodes = details.Where(p => !string.IsNullOrEmpty(p.LOT_ATTR01)).Select(p => p.SKU_ID).Distinct().ToList();
            // Kit codes as recorded on the pick lines, used to load the BOM.
            List<string> suitCodes = pickDetails.Where(p => !string.IsNullOrEmpty(p.LOT_ATTR01)).Select(s => s.LOT_ATTR01).Distinct().ToList();
            //找出拥有子件的套装
            List<v_shipping_pick_list> subCodePickDetailsList = pickDetails.Where(p => suitLineIds.Contains(p.ORDER_LINE_ID.Value)).ToList();
            // No pick line for a kit order line gives a tuple with a null list instead of an
            // exception, so callers must check for null.
            if (subCodePickDetailsList == null || !subCodePickDetailsList.Any())
            {
                //没有找到满足条件的情况下重新返回一个新的熟悉提示找不到数据
                return new Tuple<List<v_shipping_pick_list>, bool, string, string>(null, false, string.Empty, string.Empty);
            }

            (string suitCode, v_shipping_pick_list randomPickDetail) shippingSuitPick =
                (shippingSuitCodes.First(), subCodePickDetailsList.First(p => p.SKU_ID == shippingSuitCodes.First()));

            // The BOM is loaded for the owner of the chosen kit pick line, for every kit code
            // found on the pick lines.
            List<bom_detail> newBomDetaillist = odList.GetByQuery<bom_detail>(q =>
                               q.OWNER_ID == shippingSuitPick.randomPickDetail.OWNER_ID &&
                               suitCodes.Contains(q.SKU_ID), false);

            if (newBomDetaillist == null || !newBomDetaillist.Any())
            {
                throw new BusinessException(string.Format(C.R("Outbound_001200"), shippingSuitPick.suitCode));
            }

            // Main components come from every loaded BOM row flagged IS_MAIN_CONPONENT = "Y",
            // across all kits in suitCodes.
            List<string> mainCodes = newBomDetaillist.Where(p => p.IS_MAIN_CONPONENT == "Y").Select(x => x.COMPONENT_SKU_ID).ToList();
            //获得主子件编码列表

            string mainSkuIds = string.Join(",", mainCodes.ToArray());

            // A kit without a main component cannot be scanned and is rejected with the kit code
            // in the message.
            if (string.IsNullOrEmpty(mainSkuIds))
            {
                throw new BusinessException(string.Format(C.R("Outbound_001202"), shippingSuitPick.suitCode));
            }
            // Only pick lines of main components of the same owner are returned.
            var curSuitPickList = subCodePickDetailsList.Where(p => mainCodes.Contains(p.SKU_ID) && p.OWNER_ID == shippingSuitPick.randomPickDetail.OWNER_ID).ToList();
            // The first main-component line only supplies the owner and SKU for the serial-rule
            // lookup.
            detailModel = curSuitPickList.First();

            var suitSkuRule = odList.Get<sku_rule>(p => p.OWNER_ID == detailModel.OWNER_ID && p.SKU_ID == detailModel.SKU_ID, false);
            strIsSerial = string.IsNullOrEmpty(suitSkuRule?.IS_SERIAL) ? "N" : suitSkuRule.IS_SERIAL;
            // In the kit path the main component must be serial-controlled; "N" or a missing rule
            // is rejected.
            if (strIsSerial != "Y")
            {
                throw new BusinessException(C.R("Outbound_001201"));
            }

            // Kit result: the kit flag is true and the main components are joined with commas, for
            // example "M1,M2".
            return new Tuple<List<v_shipping_pick_list>, bool, string, string>(curSuitPickList, true, strIsSerial, mainSkuIds);
        }
    }
}
