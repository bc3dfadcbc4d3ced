/*
 * Confirms reviewed SKU quantities against a shipping container. It first creates the container
 * order if none is loaded and runs a chain of checks. It then resolves barcodes to SKU IDs, merges
 * duplicate SKUs and hands each SKU to a pick-based or a direct review routine, chosen by the
 * container's creation mode. When every SKU passes, it builds container details from the pick
 * details used and spreads each SKU's quantity over the review details. Inside a ReadCommitted
 * transaction it then saves the changes and updates case count, status and totals, and only after
 * the commit sends messages and writes the operation log. Every failure path calls Rollback with
 * the creation flag and the SKU list before an exception leaves the method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.WebApi.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.WebUI.Outbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.WebUI.Outbound.Diagram;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.Outbound
{
	public partial class ShippingContainerService : BaseService, IShippingContainerService
	{
        //确认
        private void Review(List<ShippingContainerReviewSkuDTO> reviewSkus,string isMix)
		{
            // These shared fields are set before any check or helper below runs.
            _pickStatus = new int[] { OrderStatus.PartPicked, OrderStatus.Picked };
            var needCreate = false;
            _status = ShippingContainerStatus.Review;
			if (_order == null)
			{
				// needCreate is passed to every Rollback call below, so Rollback knows whether the
				// container was created during this call.
				Create(BuildReviewOrder(), true, true, null);
                needCreate = true;
			}
			else
			{
				CheckTS();
			}

            // RFReview and EDI containers make _reviewStatus equal _status, which later makes the
            // status flag true without querying the details.
            if(_order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.RFReview || _order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.EDI)
            {
                _reviewStatus = _status;
                _autoCompleted = true;
            }

            CheckCustomer();

			// Only the PartReview state checks the order against the current status with true;
			// every other state is checked against Load with false.
			if (_reviewStatus == ShippingContainerStatus.PartReview)
                CheckOrderStatus(_status, true);
            else
                CheckOrderStatus(ShippingContainerStatus.Load,false);

            CheckContainerFlag(isMix);

            // Barcodes are resolved before merging, so two barcodes of one SKU collapse into a
            // single entry.
            SetSkuIdByBarcode(reviewSkus);
            reviewSkus = SummaryReviewSkus(reviewSkus);
            // Entries rebuilt by SummaryReviewSkus carry no PickIds, so they get IsAll false here
            // and do not set allAll below.
            var moveSkus = reviewSkus.Select(n => { return new ShippingContainerMoveSkuDTO() { SkuId = n.SkuId, Qty = n.Qty, IsPLU = n.IsPLU, IsAll = n.PickIds != null }; }).ToList();

            CheckSkuExist(moveSkus);
            // The flag is true only for RFPick and Manual containers, the same modes that select
            // PickReview below.
            CheckSkuQuantity(moveSkus, _order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.RFPick || _order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.Manual);
            CheckCaseQuantity(reviewSkus, isMix);


            // With an empty SKU list the loop never runs, isOk stays false and the method ends in
            // the rollback and exception at the bottom.
            var isOk = false;
			Func<ShippingContainerReviewSkuDTO, string, bool> reviewFunc = null;
            if (_order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.RFPick || _order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.Manual)
                reviewFunc = PickReview;
            else
                reviewFunc = DirectReview;
            // allAll latches true once any SKU carries PickIds, and it chooses message
            // Outbound_000346 over Outbound_000347.
            var allAll = false;
			try
			{
                foreach (var skuInfo in reviewSkus)
                {
                    _currentSku = skuInfo.SkuId;
                    if (!allAll)
                        allAll = skuInfo.PickIds != null;
                    // Review stops at the first rejected SKU, and the false result skips all
                    // persistence.
                    isOk = reviewFunc(skuInfo, isMix);
                    if (!isOk)
                        break;
                }
            }
			catch (Exception ex)
			{
				Rollback(needCreate, reviewSkus);
				throw ex;
			}
            if (isOk)
			{
                var allProcess = AllProcess;
                // The caller's flag is reused when present, otherwise a new GUID is made; either
                // way, all mixed details written in this call share it.
                var containerFlag = !string.IsNullOrEmpty(_containerFlag) ? _containerFlag : CommonMethod.GenerateGUID();
                foreach (var skuInfo in reviewSkus)
                {
                    var qty = skuInfo.Qty;
                    _currentSku = skuInfo.SkuId;

                    //如果走拣货
                    if (UsedPickDetails.Count > 0)
                    {
                        //根据使用拣货生成货柜明细
                        var cDetails = new List<shipping_container_detail>();
                        // Pick details are grouped by shipping order so each order's header and
                        // line details are looked up once per group.
                        var groups = UsedPickDetails.GroupBy(n => n.SHIPPING_ORDER_ID);
                        foreach (var pickDetails in groups)
                        {
                            // First throws if a pick detail's order is missing from
                            // PickShippingOrders; the same holds for the line lookup below.
                            var so = PickShippingOrders.First(n => n.SHIPPING_ORDER_ID == pickDetails.Key);
                            //批处理最大限制是 2000,现在有需求使用数据里已经有 2100+
                            var sods = GetUsedPickShippingOrderDetails(pickDetails.Key);
                            foreach (var pickDetail in pickDetails)
                            {
                                // The line is matched on both line ID and SKU. Totals are picked
                                // quantity times the unit value, with a missing value counted as
                                // zero, e.g. 3 picked at volume 0.5 gives 1.5.
                                var sod = sods.First(n => n.LINE_ID == pickDetail.ORDER_LINE_ID && n.SKU_ID == pickDetail.SKU_ID);    //GetUsedPickShippingOrderDetails相当于是订单关联的明细数据

                                var container = new shipping_container_detail()
                                {
                                    SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID, LOT = pickDetail.LOT, LINE_ID = GetMaxLineId(), OWNER_ID = pickDetail.OWNER_ID, SKU_ID = pickDetail.SKU_ID, SKU_NAME = pickDetail.SKU_NAME, SHIPPING_ORDER_ID = pickDetail.SHIPPING_ORDER_ID,
                                    SCONTAINER_QTY = pickDetail.PICKED_QTY, PICK_ID = pickDetail.PICK_ID, EXTERNAL_ORDER_ID = so.EXTERNAL_ORDER_ID,
                                    TOTAL_VOLUME = pickDetail.PICKED_QTY * (sod.VOLUME ?? 0), TOTAL_GROSS_WGT = pickDetail.PICKED_QTY * (sod.GROSS_WGT ?? 0), TOTAL_NET_WGT = pickDetail.PICKED_QTY * (sod.NET_WGT ?? 0)
                                };

                                _repo.Insert(container);
                                cDetails.Add(container);
                            }
                        }
                        // Puts the created rows back into UsedPickDetails order by matching
                        // PICK_ID.
                        var containerDetails = new List<shipping_container_detail>();
                        foreach (var pickDetail in UsedPickDetails)
                        {
                            containerDetails.Add(cDetails.First(n => n.PICK_ID == pickDetail.PICK_ID));
                        }
                        if (_otherDetailTempDic != null && _otherDetailTempDic.Count > 0)
                        {
                            //先把容器明细插入,下面再处理非拣货的部分
                            var index = 0;
                            // Finds the first review detail held in _otherDetailTempDic; the
                            // pick-based rows are inserted before it, so the quantity loop fills
                            // them first. With no match, index equals the count and the rows go to
                            // the end.
                            foreach (var item in ReviewDetails)
                            {
                                if (_otherDetailTempDic.ContainsKey(item))
                                    break;
                                index++;
                            }
                            ReviewDetails.InsertRange(index, containerDetails);
                        }
                        else
                            ReviewDetails.AddRange(containerDetails); //先把容器明细插入,下面再处理非拣货的部分
                    }

                    // Spreads qty in order. E.g. qty 5 over details with 3 and 4 open: the first
                    // is filled to its container quantity, leaving 2, the second gets +2, and
                    // later details get +0.
                    foreach (var detail in ReviewDetails)
                    {
                        if (detail.SCONTAINER_QTY == null)
                            detail.SCONTAINER_QTY = 0;
                        if (detail.REVIEW_QTY == null)
                            detail.REVIEW_QTY = 0;

                        var detail_unReviewQty = detail.SCONTAINER_QTY - detail.REVIEW_QTY;
                        // When qty equals the open amount, the else branch adds all of it and sets
                        // qty to zero.
                        if (qty > detail_unReviewQty)
                        {
                            detail.REVIEW_QTY = detail.SCONTAINER_QTY;
                            qty -= detail_unReviewQty.Value;
                        }
                        else
                        {
                            detail.REVIEW_QTY = detail.REVIEW_QTY + qty;
                            qty = 0;
                        }
                        detail.IS_MIX_CONTAINER = isMix;
                        if(isMix == "Y")
                            detail.MIX_CONTAINER_FLAG = containerFlag;
                        
                        // Details in _otherDetailTempDic take their container quantity from the
                        // dictionary after REVIEW_QTY was computed, and are then inserted as new
                        // rows.
                        if(_otherDetailTempDic != null && _otherDetailTempDic.ContainsKey(detail))
                        {
                            detail.SCONTAINER_QTY = _otherDetailTempDic[detail];
                            _repo.Insert(detail);
                        }
                        CommonMethod.AutoFillModelData(detail, _unity, true, true);
                    }
                }

				//更新订单 
				{
					var soIds = new List<string>() { _order.SHIPPING_CONTAINER_ID };
                    // Null case quantities count as zero, and the sum is cast to int for
                    // IncreaseOrderCase.
                    var caseCount = reviewSkus.Sum(n => n.CaseQty ?? 0);
					using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
					{
						try
						{
                            // Saving first lets the open-detail query below read the rows written
                            // above, since EF Core queries go to the database.
                            _unitofWork.Commit();
                            IncreaseOrderCase(isMix, (int)caseCount);

                            CommonMethod.AutoFillModelData(_order, _unity, true, true);

                            // status is true when _reviewStatus equals _status. Otherwise, with
                            // _autoCompleted, it is true only if no detail of this container has
                            // SCONTAINER_QTY above REVIEW_QTY; in any other case it stays false.
                            var status = false;
                            if (_reviewStatus == _status)
                                status = true;
                            else if(_autoCompleted)
                                status = _repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == _order.SHIPPING_CONTAINER_ID && n.SCONTAINER_QTY > n.REVIEW_QTY, false).Count() == 0;

                            UpdateOrderStatus(ShippingContainerStatus.Review, status);
                            CommonMethod.AutoFillModelData(CurrentProcess, _unity, true, true);

                            _unitofWork.Commit();

                            // Looks at the same customer's containers below Review and their
                            // partly reviewed details that share a PICK_ID. E.g. rows with
                            // container quantity 10 reviewed 6 and 4 sum to 10, so the rows become
                            // 6 and 4 and their containers join soIds.
                            if(_order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.RFReview)  //合流后把同一个SKU已完成时，补偿全部完成的SKU至已完成（不计极差）
                            {
                                var shippingIds = _repo.GetByQuery<shipping_container>(n => n.CUSTOMER_ID == _order.CUSTOMER_ID && n.STATUS < ShippingContainerStatus.Review, true, false).Select(n => n.SHIPPING_CONTAINER_ID).ToList();
                                var groups = _repo.GetByQuery<shipping_container_detail>(n => shippingIds.Contains(n.SHIPPING_CONTAINER_ID) && n.REVIEW_QTY.HasValue && n.REVIEW_QTY < n.SCONTAINER_QTY && n.REVIEW_QTY > 0, true, false).GroupBy(n => n.PICK_ID).Where(n => n.Count() > 1);
                                foreach (var item in groups)
                                {
                                    var needQty = item.First().SCONTAINER_QTY;
                                    var reviewQty = item.Sum(n => n.REVIEW_QTY);
                                    if (needQty <= reviewQty && needQty != null && reviewQty != null)
                                    {
                                        foreach (var detail in item)
                                            detail.SCONTAINER_QTY = detail.REVIEW_QTY;
                                        soIds.AddRange(item.Select(n => n.SHIPPING_CONTAINER_ID));  //强制组波合流，确认时同一出库单下的同SKU如果一部分有多拣为出库确认导致拆分数据时，当确认其中一个时会把没有多拣的订单数据拆一部分到新建的出库单上，得把关联的出库单也更新了
                                    }
                                }
                                _unitofWork.Commit();
                            }

                            // Duplicates are removed so each container's totals are updated once.
                            if (soIds.Count > 1)
                                soIds = soIds.Distinct().ToList();
                            UpdateOrderTotalQty(soIds);

							_unitofWork.Commit();
							trans.Commit();

                            // Messages and the log run only after the transaction has committed.
                            var list = GetContainers(soIds);
                            SendReviewMessage(list);

                            OperationLog(soIds, isMix == "Y" ? "OutboundInfoService_000423" : "OutboundInfoService_000424", "SHIPPING_CONTAINER");

                            return;
						}
						catch (Exception ex)
						{
							// Both the Rollback helper and the database transaction are rolled
							// back before the exception is rethrown.
							Rollback(needCreate, reviewSkus);
							trans.Rollback();
							throw ex;
						}
						finally
						{
							if (trans != null)
							{
								trans.Dispose();
							}
						}
					}
				}
            }
			// Reached only when a SKU was rejected or the SKU list was empty.
			Rollback(needCreate, reviewSkus);
			throw new BusinessException(allAll ? C.R("Outbound_000346") : C.R("Outbound_000347"));
		}

		//检查货柜标识
		private void CheckContainerFlag(string isMix)
		{
			//判断货柜明细
			if (isMix == "Y" && !string.IsNullOrEmpty(_containerFlag) && GetDetailsById(_order.SHIPPING_CONTAINER_ID).Any(n => n.MIX_CONTAINER_FLAG == _containerFlag))
				throw new BusinessException(string.Format(C.R("Outbound_000348"), C.R("MIX_CONTAINER_FLAG"), _containerFlag));
		}

		/// <summary>
		/// The dictionary caches the lookup per distinct input, so repeated barcodes are resolved
		/// once; each entry's SkuId is overwritten in place.
		/// </summary>
		private void SetSkuIdByBarcode(List<ShippingContainerReviewSkuDTO> reviewSkus)
		{
			var skuIdDic = new Dictionary<string, string>();
			foreach (var item in reviewSkus)
			{
				if (!skuIdDic.ContainsKey(item.SkuId))
					skuIdDic.Add(item.SkuId, CommonMethod.GetSkuIDBySkuBarcode("CONTAINER",this._shippingContainerId, null, item.SkuId, this._unity));
				item.SkuId = skuIdDic[item.SkuId];
			}
		}

		//汇总相同的SKUID
		private static List<ShippingContainerReviewSkuDTO> SummaryReviewSkus(List<ShippingContainerReviewSkuDTO> reviewSkus)
		{
			// When every SkuId is distinct, the same list is returned unchanged.
			var groups = reviewSkus.GroupBy(n => n.SkuId);
			if (groups.Count() != reviewSkus.Count)
			{
				var skuList = new List<ShippingContainerReviewSkuDTO>();
				foreach (var item in groups)
				{
					ShippingContainerReviewSkuDTO sku = null;
					foreach (var subItem in item)
					{
						// The first entry's IsPLU is kept. E.g. Qty 2 with CaseQty null plus Qty 3
						// with CaseQty 1 gives Qty 5 and CaseQty 1; with both CaseQty null it
						// stays null.
						if (sku == null)
							sku = new ShippingContainerReviewSkuDTO() { SkuId = subItem.SkuId, IsPLU = subItem.IsPLU, Qty = subItem.Qty, CaseQty = subItem.CaseQty };
						else
						{
							sku.Qty += subItem.Qty;
							if (subItem.CaseQty != null)
								sku.CaseQty = (sku.CaseQty ?? 0) + subItem.CaseQty;
						}
					}
					skuList.Add(sku);
				}
				reviewSkus = skuList;
			}
			return reviewSkus;
		}

		/// <summary>
		/// The body is empty, so calling it has no effect.
		/// </summary>
		private void CheckTS()
		{
		}

		/// <summary>
		/// A mixed container requires at least two entries in the list.
		/// </summary>
		private void CheckSkuKind(List<ShippingContainerReviewSkuDTO> reviewSkus, string isMix)
		{
			if (isMix == "Y" && reviewSkus.Count <= 1)
				throw new BusinessException(C.R("Outbound_000349"));
		}
	}
}
