/*
 * Saves a batch of review (packing) results for shipping orders: each DTO describes one order's
 * cartons and the SKU quantities packed into each. The method first loads every related order,
 * trade partner, packing, order detail, pick detail and SKU row in bulk, then checks every packed
 * SKU against the pick details before any write. Inside one ReadCommitted transaction it rebuilds
 * each order's packing header, carton rows and per-SKU rows, resets and recomputes reviewed
 * quantities, and hands the reviewed pack counts to UpdatePickDetialStatusAsync. After commit it
 * may trigger a wave status update. Any failure is logged and returned as a FAIL WebApiResult
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Data;

using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.Xml;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.CommonEnum;
using Quantum.FrameWorkCore.Process;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;


using SCM.WMS7.Model;
using SCM.WMS7.DTO;

using SCM.WMS7.Model.Models;



using SCM.WMS7.Service.Process.WcsInterface;
using System.Linq.Expressions;

using Quantum.FrameWorkCore.WebUI;

using Panda.DynamicWebApi.Attributes;



using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.RoleManage.DTO;


namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 保存装箱信息
        /// </summary>
        /// <param name="packingDtoList"></param>
        public WebApiResult SaveShippingPackageBatch(List<ShippingPackingEditDTO> packingDtoList, WHConfigQueryDTO wh)
        {
            // Added to TOTAL_CARTON_COUNT once per packingdetail entry, so each carton in the DTO
            // counts as exactly one carton.
            const int QTY_ZERO = 1;
            // The outer try turns every exception, including BusinessException from the validation
            // pass and anything rethrown from the transaction block, into a FAIL result carrying
            // the exception message.
            try
            {


                // Distinct order IDs drive one query per table; each later lookup for a DTO is
                // done in memory against these lists instead of hitting the database per order.
                var shippingOrderIdList = packingDtoList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();

                var shippingOrderModelList = _repo.GetByQuery<shipping_order>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));

                var tradePartnerModelList =
                                        _repo.GetByQuery<shipping_trade_partner>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));

                ///获取装箱信息
                var packingModelList = _repo.GetByQuery<shipping_packing>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));

                var orderDetailModelList =
                     _repo.GetByQuery<shipping_order_detail>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));
                var pickDetailModelList =
                     _repo.GetByQuery<shipping_pick_detail>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));

                // SKU IDs are gathered from all three nesting levels (order, carton, item) so a
                // single SKU query covers the whole batch.
                var skuIdList = packingDtoList.SelectMany(p => p.packingdetail.SelectMany(s => s.packingdetaillist.Select(i => i.SKU_ID))).Distinct().ToList();
                ///处理检查
                ///
                var ownerIdList = shippingOrderModelList.Select(p => p.OWNER_ID).Distinct().ToList();


                ///根据复核的数量，检查复核前检查人员扫描的商品和数量是否相等
                var skuBasicList = _repo.GetByQuery<Model.Models.sku>(x => skuIdList.Contains(x.SKU_ID) && ownerIdList.Contains(x.OWNER_ID));

                // Validation pass: it runs before the transaction opens, so a bad SKU or quantity
                // aborts the batch with nothing written.
                foreach (var packingDto in packingDtoList) ///单据循环
                {
                    var shippingCheckOrderModel = shippingOrderModelList.FirstOrDefault(p => p.SHIPPING_ORDER_ID == packingDto.SHIPPING_ORDER_ID);
                    CheckShippingOrder(shippingCheckOrderModel);
                    foreach (var packingDetail in packingDto.packingdetail)  ///单据中裹包循环
                    {
                        foreach (var packingSkuItem in packingDetail.packingdetaillist) ///裹包明细中商品循环
                        {
                            //检查商品是否存在
                            if (skuBasicList.FirstOrDefault(x =>x.SKU_ID == packingSkuItem.SKU_ID && x.OWNER_ID== shippingCheckOrderModel.OWNER_ID) == null)
                            {
                                // Thrown to the outer catch, which returns FAIL with this text as
                                // ERROR_MSG.
                                throw new BusinessException("货主:"+shippingCheckOrderModel.OWNER_ID + "货品:"+ packingSkuItem.SKU_ID+ "不存在");
                            }
                            //复核需要
                            var pickDetailListTemp = pickDetailModelList.Where(f => f.SKU_ID == packingSkuItem.SKU_ID
                                                                        && f.SHIPPING_ORDER_ID == shippingCheckOrderModel.SHIPPING_ORDER_ID).ToList();

                           
                            ///检查复核数量正确性
                            CheckReviewSkuQty(packingSkuItem, pickDetailListTemp);

                        }
                    }
                }///结束检查




                // Every delete, reset, insert and pick update for the whole batch shares this
                // transaction, so a failure on any order rolls back all orders.
                var dbTransaction = _punitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);

                try
                {
                    // Counter used only to tag the step log lines with the DTO's position in the
                    // batch.
                    var iPackageNo = 0;
                    foreach (var packingDto in packingDtoList)
                    {
                        iPackageNo++;

                        LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221|+ {0}  +  {1}", iPackageNo, "01"));

                        var shippingOrderModel = shippingOrderModelList.FirstOrDefault(p => p.SHIPPING_ORDER_ID == packingDto.SHIPPING_ORDER_ID);
                        var shippingOrderEdit = new ShippingOrderEditDTO();
                        WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrderModel, shippingOrderEdit);

                        var tradePartnerModel = tradePartnerModelList.FirstOrDefault(p => p.SHIPPING_ORDER_ID == packingDto.SHIPPING_ORDER_ID);
                        if (tradePartnerModel != null)
                        {
                            WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(tradePartnerModel, shippingOrderEdit);
                        }

                        // An existing packing header for the order is reused, so saving the same
                        // order again replaces its previous packing instead of adding a second
                        // header.
                        var packingModel = packingModelList.FirstOrDefault(q => q.SHIPPING_ORDER_ID == packingDto.SHIPPING_ORDER_ID);
                        var insertPack = false;
                        if (packingModel == null)
                        {
                            packingModel = new shipping_packing();
                            // A new header gets its ID from NextNumGenService keyed by
                            // "SHIPPING_PACKING" and the warehouse config; insertPack later
                            // chooses Insert over Update.
                            packingModel.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING", wh);
                            packingModel.PACKING_STATUS_SC = OrderStatus.New;
                            packingModel.PACKING_TYPE_SC = "";
                            insertPack = true;
                        }

                            // Order and trade partner fields are copied onto the header, then
                            // totals are zeroed so they can be rebuilt from this DTO alone; the
                            // final status is decided after all cartons are summed.
                            WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_packing>(shippingOrderEdit, packingModel);
                            packingModel.TOTAL_PACKING_QTY = 0;
                            packingModel.TOTAL_CARTON_COUNT = 0;
                            packingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                            AutoFillModelData(packingModel);

                            var shippingPackingDetailList = new List<shipping_packing_detail>();
                            var shippingPackingDetailListList = new List<shipping_packing_detail_list>();
                            var shippingOrderDetailListData = orderDetailModelList.Where(q => q.SHIPPING_ORDER_ID == packingDto.SHIPPING_ORDER_ID).ToList();
                            var shippingPickDetailListData = pickDetailModelList.Where(q => q.SHIPPING_ORDER_ID == packingDto.SHIPPING_ORDER_ID).ToList();

                            LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221|+ {0}  +  {1}", iPackageNo, "02"));

                            ///清空原来装箱信息
                            _repo.BatchDelete<shipping_packing_detail_list>(s => s.SHIPPING_PACKING_ID == packingModel.SHIPPING_PACKING_ID);
                            _repo.BatchDelete<shipping_packing_detail>(s => s.SHIPPING_PACKING_ID == packingModel.SHIPPING_PACKING_ID);

                            LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221|+ {0}  +  {1}", iPackageNo, "03"));

                            // Reviewed quantities on the order and pick details are reset so the
                            // review is recomputed from scratch; the pick-detail loop below relies
                            // on these zeroed in-memory values when it filters on PICKED_QTY -
                            // REVIEWED_QTY.
                            shippingOrderDetailListData.ForEach(p =>
                            {
                                p.REVIEWED_QTY = 0;

                                _repo.Update(p);
                            });

                            shippingPickDetailListData.ForEach(p =>
                            {
                                p.REVIEWED_QTY = 0;
                                _repo.Update(p);
                            });

                            shippingOrderModel.TOTAL_REVIEWED_QTY = 0;

                            _repo.Update(shippingOrderModel);

                            LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221|+ {0} Count + {1} ", iPackageNo, packingDto.packingdetail.Count));


                            foreach (var packingDetail in packingDto.packingdetail)
                            {

                                //按照装箱信息保存装箱详单数据
                                var packingModelDetail =
                                    OrginazationShippingPackingDetailModel(packingModel, packingDetail);



                                foreach (var packingSkuItem in packingDetail.packingdetaillist)
                                {
                                    var pickDetailListTemp = shippingPickDetailListData.Where(f => f.SKU_ID == packingSkuItem.SKU_ID).ToList();




                                    ///复核信息单独存放，去掉装箱的限制
                                    var shippingPackingDetailListModel =
                                                                new shipping_packing_detail_list();
                                    // The item row copies its fields, including PACK_QTY used
                                    // later for unit conversion, from the first pick detail for
                                    // the SKU, then gets its own GUID, carton, packing ID and
                                    // packed quantity.
                                    WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_packing_detail_list>(
                                                                            pickDetailListTemp.First(),
                                                                            shippingPackingDetailListModel);

                                    shippingPackingDetailListModel.GUID = Guid.NewGuid().ToString("N");

                                    shippingPackingDetailListModel.CARTON_NO = packingModelDetail.CARTON_NO;
                                    shippingPackingDetailListModel.SHIPPING_PACKING_ID
                                                    = packingModel.SHIPPING_PACKING_ID;
                                    shippingPackingDetailListModel.PACKING_QTY
                                                    = packingSkuItem.PACKING_QTY;

                                    AutoFillModelData(shippingPackingDetailListModel);
                                    shippingPackingDetailListList.Add(shippingPackingDetailListModel);

                                    ///根据商品列表实际装箱商品统计重量

                                    var skuModelTemp = skuBasicList.FirstOrDefault(x => x.SKU_ID == packingSkuItem.SKU_ID
                                                                          && x.OWNER_ID == shippingOrderModel.OWNER_ID);

                                    // Theory weight accumulates GROSS_WGT times PACKING_QTY over
                                    // the carton's items; for example two items of 3 and 2 units
                                    // at gross weight 0.5 give 1.5 + 1.0 = 2.5.
                                    packingModelDetail.THEORY_WEIGHT =
                                        Common.CommonMethod.GetDecPlus(new decimal?[] { packingModelDetail.THEORY_WEIGHT, skuModelTemp.GROSS_WGT * packingSkuItem.PACKING_QTY });
                                    // The header's packed total sums item quantities across all
                                    // cartons and is compared with TOTAL_ORDER_QTY after the loop.
                                    packingModel.TOTAL_PACKING_QTY = Common.CommonMethod.GetDecPlus(new decimal?[] { packingModel.TOTAL_PACKING_QTY, packingSkuItem.PACKING_QTY });
                                }



                                ////按配置使用传入的箱理论重量和箱重量
                                if (_reviewOptions != null)
                                {
                                    // When this option is on, the weights sent in the DTO
                                    // overwrite the carton weight computed from SKU gross weights
                                    // above.
                                    if (_reviewOptions.IsUpdateCaseDetailTheoryWeight)
                                    {
                                        packingModelDetail.THEORY_WEIGHT = Common.CommonMethod.GetDecValue(packingDetail.THEORY_WEIGHT);
                                        packingModelDetail.CARTON_WEIGHT = Common.CommonMethod.GetDecValue(packingDetail.CARTON_WEIGHT);
                                    }
                                }
                            shippingPackingDetailList.Add(packingModelDetail);
                        
                            packingModel.TOTAL_CARTON_COUNT = packingModel.TOTAL_CARTON_COUNT + QTY_ZERO;
                        }

                        LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221|+ {0} + {1}", iPackageNo, "2"));

                        // Only an exact match between the ordered and packed totals marks the
                        // packing Reviewed; any shortfall or excess leaves it PartReviewed.
                        if (shippingOrderModel.TOTAL_ORDER_QTY == packingModel.TOTAL_PACKING_QTY)
                        {
                            packingModel.PACKING_STATUS_SC = OrderStatus.Reviewed;
                        }
                        else
                        {
                            packingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                        }
                        if (insertPack)
                        {
                            _repo.Insert(packingModel);
                        }
                        else
                        {
                            _repo.Update(packingModel);
                        }




                        LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221|+ {0} + {1}", iPackageNo, "3"));


                        if (shippingPackingDetailList.Count > 0)
                        {

                            // Carton and item rows are only added to the context here; they are
                            // written when the unit of work commits at the end of the batch.
                            _punitOfWork.DataContext.shipping_packing_detail.AddRange(shippingPackingDetailList);
                        }



                        if (shippingPackingDetailListList.Count > 0)
                        {

                            _punitOfWork.DataContext.shipping_packing_detail_list.AddRange(shippingPackingDetailListList);
                        }


                        LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221|+ {0} + {1}", iPackageNo, "4"));

                        #region 更新拣选单的复核数量 
                        ///更新拣选的复核数量 
                        ///
                        if (shippingPackingDetailListList.Count > 0)
                        {
                            // With IsPopularSkuProcess enabled, pick details are not updated here;
                            // the same option also suppresses the wave status update after commit.
                            if (_reviewOptions == null || !_reviewOptions.IsPopularSkuProcess)
                            { 
                                foreach (var item in shippingPackingDetailListList)
                                {
                                    ///复核的数量要进行包装单位的转单位
                                    ///
                                    var pickDetailListTemp = shippingPickDetailListData.Where(w => w.SKU_ID == item.SKU_ID &&
                                                                                            w.PICKED_QTY - w.REVIEWED_QTY > 0).ToList();
                                    // Packed units are converted to packs with the item's
                                    // PACK_QTY, and the result falls back to 0 when either value
                                    // is null; for example 12 units at PACK_QTY 6 give 2 packs.
                                    var skuReviewerQty = (item.PACKING_QTY / item.PACK_QTY).GetValueOrDefault(); ///复核的数量

                                    // Packs are spread over the SKU's open pick details in order:
                                    // each one takes up to its picked packs minus reviewed packs
                                    // until the reviewed count is used up.
                                    foreach (var pickDetailQty in pickDetailListTemp)
                                    {
                                        ///计算出复核转换出来的数量
                                        var reviewedPackQty = pickDetailQty.REVIEWED_QTY / pickDetailQty.PACK_QTY;

                                        ///将拣货数量转成复核包装
                                        var pickedPackQty = pickDetailQty.PICKED_QTY / pickDetailQty.PACK_QTY;

                                        // Example: 2 packs to assign, first pick detail has 1 pack
                                        // picked and 0 reviewed, so it takes 1 in the else branch
                                        // and 1 remains; a second detail with 2 open packs takes
                                        // that 1 here and the loop stops.
                                        if (CommonMethod.GetDecReduce(pickedPackQty, reviewedPackQty) >= skuReviewerQty)
                                        {
                                            UpdatePickDetialStatusAsync
                                                (pickDetailQty.SHIPPING_ORDER_ID, pickDetailQty.PICK_ID, skuReviewerQty, LoginUser,
                                                            UserSSID, _unity, OrderStatus.Reviewed, null, 0, false, true);
                                            break;
                                        }
                                        else
                                        {
                                            skuReviewerQty = CommonMethod.GetDecReduce(skuReviewerQty, CommonMethod.GetDecReduce(pickedPackQty,
                                                                                         reviewedPackQty));

                                            UpdatePickDetialStatusAsync(pickDetailQty.SHIPPING_ORDER_ID, pickDetailQty.PICK_ID, CommonMethod.GetDecReduce(pickedPackQty,
                                                                                         reviewedPackQty), LoginUser, UserSSID, _unity, OrderStatus.Reviewed, null, 0, false, true);
                                            // Marking the detail fully reviewed in memory makes
                                            // the filter above skip it for any later item of the
                                            // same SKU in this order.
                                            pickDetailQty.REVIEWED_QTY = pickDetailQty.PICKED_QTY;
                                        }
                                    }
                                }

                            }
                        }
                        #endregion

                        LogEx.LogInfo(string.Format("SaveShippingPackageBatch1221| + {0} + {1}", iPackageNo, "5"));
                    }

                    LogEx.LogInfo("SaveShippingPackageBatch1221| + end");
                    // The unit of work flushes the tracked inserts, updates and added ranges
                    // first, then the database transaction that wraps them is committed.
                    _punitOfWork.Commit();
                        dbTransaction.Commit();


                        if (_reviewOptions == null || !_reviewOptions.IsPopularSkuProcess)
                        {
                            // The wave update runs after commit and uses only the first DTO's
                            // WAYBILL_NO; with an empty packingDtoList, First() throws here and
                            // the outer catch reports FAIL.
                            _oudboundCommonMethod.AsyncUpdateWaveStatus(packingDtoList.First().WAYBILL_NO, _wh);
                        }  ////更新波次状态

                        // On success ERROR_MSG still carries the text resolved for the resource
                        // key.
                        var webApiRst = new WebApiResult
                        {
                            EXEC_RESULT = "SUCCESS",
                            ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000002"),
                        };

                        return webApiRst;
                    }
                    catch (Exception e)
                    {
                        // The rollback undoes every order in the batch, then the exception is
                        // rethrown so the outer catch can log it and build the FAIL result.
                        dbTransaction.Rollback();
                        throw e;
                    }
                    finally
                    {
                        // Runs on both success and failure, so the transaction is always released.
                        dbTransaction.Dispose();
                    }


                }
                catch (Exception e)
                {
                    // The full exception is serialized to the log because the caller only receives
                    // its message.
                    LogEx.LogInfo("SaveShippingPackageBatch:" + e.Message + JsonConvert.JsonSerializer(e));
                    var webApiRst = new WebApiResult
                    {
                        EXEC_RESULT = "FAIL",
                        ERROR_MSG = e.Message ?? "",
                    };
                    return webApiRst;
                }
        }

    }
}
