/*
 * Handles outbound warehouse operations: cancelling the review of shipping orders, loading
 * shipping containers onto a load order found by id or vehicle number, completing and shipping
 * that load order, reporting its loaded containers in pack units, and sharing a received quantity
 * across shipped order lines of waves. The load methods follow one path: find or create the load
 * order, validate each container's state, add the containers as load details, then update the
 * vehicle number if it differs. The services are built from the shared `unity` container. Received
 * and shipped lines keep running distributed totals as text in RD_UDF5 and SOD_UDF5.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Good;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using WmsAutoMapper;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 取消发货pack
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="cartonno"></param>
        /// <param name="wh"></param>
        /// <param name="ischeckuser"></param>
        /// <returns></returns>
        public string CancelShippingPackage(string shippingorderid, string cartonno, WHConfigQueryDTO wh, string ischeckuser = "N")
        {
            // Resolves a local container from the warehouse configuration, which shadows the
            // class-level `unity` for the rest of this method.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var rep = unity.Resolve<CrudRepository<Model.Models.shipping_order>>();
            ReviewService reviewService = unity.Resolve<ReviewService>();
            List<WebApiResult> languinelist = new List<WebApiResult>();
            if (!string.IsNullOrEmpty(shippingorderid))
            {
                // The ids arrive as one comma-separated string, and empty entries are dropped, so
                // "A,,B" becomes ["A","B"] and "," becomes an empty list.
                List<string> shippingorderidlist = shippingorderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (shippingorderidlist.Count == 0)
                    return JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000180") }, false);
                // A carton number can only be cancelled against a single shipping order, so
                // several ids combined with a carton number are rejected before any cancel runs.
                if (shippingorderidlist.Count > 1 && !string.IsNullOrEmpty(cartonno))
                    return JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000181") }, false);//逐个校验自动装箱的取消发货
                foreach (string spoid in shippingorderidlist)
                {
                    // Each order is cancelled on its own. A failure is recorded and the loop moves
                    // on to the next order, so orders after a failing one are still attempted.
                    try
                    {
                        reviewService.CancleReview(spoid, cartonno, wh, ischeckuser);

                    }
                    catch (Exception ex)
                    {
                        languinelist.Add(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = ex.Message });
                    }
                }
                // Only the first recorded error message is returned, even when several orders
                // failed; the success message is returned only when no cancel threw.
                if (languinelist.FirstOrDefault(f => f.EXEC_RESULT == "N") != null)
                {
                    return JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = languinelist.FirstOrDefault(f => f.EXEC_RESULT == "N").ERROR_MSG }, false);
                }
                return JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("WebApiService_000182") }, false);
            }
            else
            {
                return JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000180") }, false);
            }
        }

        /// <summary>
        /// 卸车扫箱装车
        /// </summary>
        /// <param name="loadOrderId"></param>
        /// <param name="carrierId"></param>
        /// <param name="vinNumber"></param>
        /// <param name="containerId"></param>
        /// <param name="isCompleteLoad"></param>
        /// <returns></returns>
        public int ShippingContainerLoad(string loadOrderId, string carrierId, string vinNumber, string containerId, bool isCompleteLoad = false)
        {
            ShippingContainerService shippingContainerService = new ShippingContainerService(unity);
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            ICarrierService carrierService = unity.Resolve<ICarrierService>();

            //设置数据等共同处理
            shippingContainerService.SetData(containerId, null, ShippingContainerStatus.Load, null, null, null, null);
            // The checks run in a fixed order: the container exists, the container is valid, it
            // can be loaded, and its order status allows loading. Any failing check throws before
            // a load order is looked up or created.
            shippingContainerService.CheckExist();
            shippingContainerService.CheckContainer();
            shippingContainerService.CheckCanLoad(true);
            shippingContainerService.CheckOrderStatus(ShippingContainerStatus.Load, true);

            List<LoadOrderQueryDTO> loadOrderList = null;
            CarrierEditDTO carrierEdit = null;
            bool needSetLoadVinNumber = false;

            // Without an explicit load order id, the load order is searched by vehicle number;
            // otherwise it is searched by LOAD_ID with a page size of 1.
            if (string.IsNullOrEmpty(loadOrderId))
            {
                SearchParameters loadParameters = GenerateLoadOrderSearchParam(vinNumber);
                loadOrderList = loadOrderService.SearchLoadOrder(loadParameters);
            }
            else
            {
                loadOrderList = loadOrderService.SearchLoadOrder(CommonMethod.BuildSearchParameters(1, new ConditionItem { Field = "LOAD_ID", Value = loadOrderId }));
            }

            if (!string.IsNullOrEmpty(carrierId))
            {
                carrierEdit = carrierService.GetCarrierEditDTOById(carrierId);
            }

            // When no load order matches, one is created in shipping-container mode for this
            // vehicle number. A carrier that resolves is required for this, so an empty or unknown
            // carrier id throws here.
            if (loadOrderList == null || loadOrderList.Count == 0)
            {
                if (carrierEdit == null) throw new BusinessException(C.R("VAS_000007") + ":" + carrierId);
                //如果找不到则创建装车单
                LoadOrderEditDTO loadOrderEdit = new LoadOrderEditDTO() { LOAD_MODE = LoadOrderMode.ShippingContainer, VIN_NUMBER = vinNumber };
                if (carrierEdit != null)
                {
                    loadOrderEdit.CARRIER_ID = carrierEdit.CARRIER_ID;
                    loadOrderEdit.CARRIER_NAME = carrierEdit.CARRIER_NAME;
                }
                loadOrderId = loadOrderService.AddLoadOrder(loadOrderEdit);
            }
            else
            {
                // Only the first match is used. It must belong to the given carrier, when one is
                // passed, and must not already be in Load or Shipped status.
                LoadOrderQueryDTO loadOrderByVin = loadOrderList.First();
                if (!string.IsNullOrEmpty(carrierId) && loadOrderByVin.CARRIER_ID != carrierId)
                    throw new BusinessException(C.R("WebApiService_000253"));
                if (loadOrderByVin.LOAD_STATUS == LoadOrderStatus.Load.ToString()) throw new BusinessException(C.R("WebApiService_000254"));
                if (loadOrderByVin.LOAD_STATUS == LoadOrderStatus.Shipped.ToString()) throw new BusinessException(C.R("WebApiService_000255"));

                loadOrderId = loadOrderByVin.LOAD_ID;

                // A vehicle number that differs from the one stored on the load order is
                // remembered and written only after the detail has been added successfully.
                if (loadOrderByVin.VIN_NUMBER != vinNumber) needSetLoadVinNumber = true;
            }

            // The container becomes a single load detail, with the container id stored in PICK_ID.
            var list = new List<LoadOrderDetailQueryDTO>
            {
                new LoadOrderDetailQueryDTO()
                {
                    LOAD_ID = loadOrderId,
                    PICK_ID = containerId
                }
            };
            // Any result row marked "N" aborts with its message, and the vehicle number is then
            // not updated.
            var sr = loadOrderService.AddLoadOrderDetails(list, isCompleteLoad).FirstOrDefault(n => n.IS_OK == "N");
            if (sr != null)
            {
                throw new BusinessException(sr.ERROR_MSG);
            }
            if (needSetLoadVinNumber)
            {
                loadOrderService.UpdateVimNumber(loadOrderId, vinNumber);
            }

            // Returns the number of shipping containers now on the load order.
            return loadOrderService.ShippingContainerCount(loadOrderId);
        }

        /// <summary>
        /// Loads every container matched by container id and/or pallet code (LPN) in one call, then
        /// returns the container count of the load order.
        /// </summary>
        public int ShippingContainerBatchLoad(string loadOrderId, string carrierId, string vinNumber, string containerId, string lpnNo, bool isCompleteLoad = false)
        {
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            IShippingContainerService s = unity.Resolve<IShippingContainerService>();
            var searchPara = new SearchParameters();
            // The large page size is meant to return every matching container in a single page.
            searchPara.PageInfo.PageSize = 99999;
            if (!string.IsNullOrEmpty(containerId))
            {
                searchPara.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "SHIPPING_CONTAINER_ID",
                    Method = QueryMethod.Equal,
                    Value = containerId
                });
            }
            // When loading by pallet code, only containers in Review status are matched.
            if (!string.IsNullOrEmpty(lpnNo))
            {
                searchPara.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "LPN_NO",
                    Method = QueryMethod.Equal,
                    Value = lpnNo
                });
                searchPara.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "STATUS",
                    Method = QueryMethod.Equal,
                    Value = ShippingContainerStatus.Review
                });
            }
            var shippingContainerList = s.Search(searchPara);
            // With a pallet code, an empty result is an error, reported as the pallet having
            // containers that are not in Review status.
            if (!string.IsNullOrEmpty(lpnNo))
            {
                if (shippingContainerList == null || !shippingContainerList.Any())
                {
                    throw new BusinessException(string.Format(C.R("托盘码:{0}对应的容器有非复核状态的数据"), lpnNo));
                }
            }
            BatchShippingContainerLoad(shippingContainerList, loadOrderId, carrierId, vinNumber, isCompleteLoad);
            return loadOrderService.ShippingContainerCount(loadOrderId);
        }


        /// <summary>
        /// Batch version of the single-container load. It finds or creates the load order once,
        /// validates all containers, and adds all of them as details in one call.
        /// </summary>
        private void BatchShippingContainerLoad(List<ShippingContainerQueryDTO> shippingContainerList, string loadOrderId, string carrierId, string vinNumber, bool isCompleteLoad = false)
        {
            var t = DateTime.Now;

            var shippingContainerDao = unity.Resolve<CrudRepositoryBase>();
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            ICarrierService carrierService = unity.Resolve<ICarrierService>();

            List<LoadOrderQueryDTO> loadOrderList = null;
            CarrierEditDTO carrierEdit = null;
            // Holds the load order entity. It is filled from the repository for a new order or
            // mapped from the query result for an existing one, and is handed to the load order
            // service before the vehicle number is updated.
            load_order loadOrder = new load_order();
            bool needSetLoadVinNumber = false;


            // Load order lookup and carrier checks match ShippingContainerLoad: search by vehicle
            // number when no id is given, otherwise by LOAD_ID.
            if (string.IsNullOrEmpty(loadOrderId))
            {
                SearchParameters loadParameters = GenerateLoadOrderSearchParam(vinNumber);
                loadOrderList = loadOrderService.SearchLoadOrder(loadParameters);
            }
            else
            {
                loadOrderList = loadOrderService.SearchLoadOrder(CommonMethod.BuildSearchParameters(1, new ConditionItem { Field = "LOAD_ID", Value = loadOrderId }));
            }

            if (!string.IsNullOrEmpty(carrierId))
            {
                carrierEdit = carrierService.GetCarrierEditDTOById(carrierId);
            }

            // A carrier that resolves is required to create a missing load order; the new row is
            // then read back by its id to fill `loadOrder`.
            if (loadOrderList == null || loadOrderList.Count == 0)
            {
                if (carrierEdit == null) throw new BusinessException(C.R("VAS_000007") + ":" + carrierId);
                //如果找不到则创建装车单
                LoadOrderEditDTO loadOrderEdit = new LoadOrderEditDTO() { LOAD_MODE = LoadOrderMode.ShippingContainer, VIN_NUMBER = vinNumber };
                if (carrierEdit != null)
                {
                    loadOrderEdit.CARRIER_ID = carrierEdit.CARRIER_ID;
                    loadOrderEdit.CARRIER_NAME = carrierEdit.CARRIER_NAME;
                }
                loadOrderId = loadOrderService.AddLoadOrder(loadOrderEdit);
                loadOrder = shippingContainerDao.GetByID<load_order>(loadOrderId);
            }
            else
            {
                // The first matching load order must belong to the carrier, when given, and must
                // not be in Load or Shipped status.
                LoadOrderQueryDTO loadOrderByVin = loadOrderList.First();
                if (!string.IsNullOrEmpty(carrierId) && loadOrderByVin.CARRIER_ID != carrierId)
                    throw new BusinessException(C.R("WebApiService_000253"));
                if (loadOrderByVin.LOAD_STATUS == LoadOrderStatus.Load.ToString()) throw new BusinessException(C.R("WebApiService_000254"));
                if (loadOrderByVin.LOAD_STATUS == LoadOrderStatus.Shipped.ToString()) throw new BusinessException(C.R("WebApiService_000255"));

                loadOrderId = loadOrderByVin.LOAD_ID;

                if (loadOrderByVin.VIN_NUMBER != vinNumber) needSetLoadVinNumber = true;
                Mapper.Map(loadOrderByVin, loadOrder);
            }
            List<LoadOrderDetailQueryDTO> list = new List<LoadOrderDetailQueryDTO>();

            ShippingContainerService s = new ShippingContainerService(unity);
            var containerIds = shippingContainerList.Select(n => n.SHIPPING_CONTAINER_ID).ToList();
            // Process status rows for all containers are fetched once, then filtered per container
            // in the loop below.
            var shippingContainerStatus = s.GetAllProcess(containerIds);

            // Every container is validated before any detail is added, so one container that fails
            // a check throws and leaves no details added by this call.
            foreach (var shippingContainerItem in shippingContainerList)
            {
                var containerId = shippingContainerItem.SHIPPING_CONTAINER_ID;
                //设置数据等共同处理
                s.SetData(containerId, null, ShippingContainerStatus.Load, null, null, null, Mapper.Map(shippingContainerItem, new shipping_container()));
                s.SetContainerStatus(shippingContainerStatus.Where(n => n.ORDER_ID == containerId).ToList());
                s.CheckContainer();
                s.CheckCanLoad(true);
                s.CheckOrderStatus(ShippingContainerStatus.Load, true);
                list.Add(new LoadOrderDetailQueryDTO()
                {
                    LOAD_ID = loadOrderId,
                    PICK_ID = containerId
                });
            }

            // All details are added in one call, and the first result marked "N" is thrown.
            var sr = loadOrderService.AddLoadOrderDetails(list, isCompleteLoad).FirstOrDefault(n => n.IS_OK == "N");
            if (sr != null)
            {
                throw new BusinessException(sr.ERROR_MSG);
            }

            // The load order entity is handed to the service before the vehicle number is changed.
            if (needSetLoadVinNumber)
            {
                loadOrderService.SetLoadOrder(loadOrder);
                loadOrderService.UpdateVimNumber(loadOrderId, vinNumber);
            }
        }

        /// <summary>
        /// 车架号指令装车全部完成
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="vinNumber"></param>
        /// <param name="loadStatus"></param>
        /// <param name="loadOrderCompletedRequest"></param>
        /// <exception cref="BusinessException"></exception>
        public string LoadOrderCompleted(string loadId, string vinNumber, string loadStatus, LoadOrderCompletedRequest loadOrderCompletedRequest = null)
        {
            // Completes loading for one load order, found by id or, when no id is given, by
            // vehicle number, and returns its id.
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            List<LoadOrderQueryDTO> loadOrderList = null;

            if (!string.IsNullOrEmpty(loadId))
            {
                loadOrderList = loadOrderService.SearchLoadOrder(CommonMethod.BuildSearchParameters(1, new ConditionItem { Field = "LOAD_ID", Value = loadId }));
            }
            else
            {
                SearchParameters loadParameters = GenerateLoadOrderSearchParam(vinNumber);
                loadOrderList = loadOrderService.SearchLoadOrder(loadParameters);
            }

            // Exactly one load order must match. Zero or several matches throw.
            if (loadOrderList.Count != 1) throw new BusinessException(C.R("WebApiService_000257"));
            loadId = loadOrderList.First().LOAD_ID;

            var loadOrder = loadOrderService.GetLoadOrderEditDTOById(loadId);
            // An order already in Load status is not completed again; its id is still returned.
            if (loadOrder.LOAD_STATUS != LoadOrderStatus.Load.ToString())
            {
                // Passes the class-level `udf` to the service before completion runs.
                loadOrderService.SetUdf(udf);
                var loadResults = loadOrderService.LoadCompleteById(new List<string>() { loadId }, loadStatus, loadOrderCompletedRequest);
                // Only the first result is checked; an "N" there throws its message.
                if (loadResults.Count > 0 && loadResults[0].IS_OK == "N")
                {
                    throw new BusinessException(loadResults[0].ERROR_MSG);
                }
            }

            return loadId;
        }

        /// <summary>
        /// 装车单发货完成
        /// </summary>
        /// <param name="vinNumber"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<SyncResult> LoadOrderShipped(string vinNumber)
        {
            // Ships the single load order matching the vehicle number and returns the service's
            // sync results. Zero or several matches throw.
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            SearchParameters loadParameters = GenerateLoadOrderSearchParam(vinNumber);
            var loadQueryList = loadOrderService.SearchLoadOrder(loadParameters);
            if (loadQueryList.Count != 1) throw new BusinessException(C.R("WebApiService_000257"));

            return loadOrderService.ShippingByPickId(loadQueryList.Select(n => n.LOAD_ID).ToList(), null);
        }


        /// <summary>
        /// 根据VIN号获取装车容器汇总
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="vinNumber"></param>
        /// <returns></returns>
        public List<LoadOrderDetailQueryDTO> GetLoadOrderDetailsSummary(string loadId, string vinNumber, PageInfo pageInfo)
        {
            // Details come back with LOAD_QTY already converted to pack units by
            // GetLoadOrderDetails.
            var detailList = GetLoadOrderDetails(loadId, vinNumber);

            // Groups the detail lines by container and sums their quantities, for example lines of
            // 2 and 3 for one container give one row of 5. LOAD_ID is taken from the group's first
            // line.
            var result = detailList
                .GroupBy(n => n.SHIPPING_CONTAINER_ID)
                .Select(n => new LoadOrderDetailQueryDTO() { LOAD_ID = n.First().LOAD_ID, SHIPPING_CONTAINER_ID = n.Key, LOAD_QTY = n.Sum(m => m.LOAD_QTY) })
                .ToList();
            // Sorting is applied only when paging information is supplied; otherwise the grouping
            // order is kept.
            if(pageInfo!=null)
                result = CommonMethod.OrderByType(result, pageInfo);


            return result;
        }

        /// <summary>
        /// 根据车架号查询装车容器明细
        /// </summary>
        /// <param name="vinNumber"></param>
        /// <returns></returns>
        public List<LoadOrderDetailQueryDTO> GetLoadOrderDetails(string loadId, string vinNumber)
        {
            LoadOrderService loadOrderService = new LoadOrderService(unity);

            // Without a load id, the vehicle number is used, but only a single unambiguous match
            // supplies the id.
            if (string.IsNullOrEmpty(loadId))
            {
                SearchParameters loadParameters = GenerateLoadOrderSearchParam(vinNumber);
                var loadOrderList = loadOrderService.SearchLoadOrder(loadParameters);
                if (loadOrderList.Count == 1)
                {
                    loadId = loadOrderList.First().LOAD_ID;
                }
            }

            // When no load id was given or resolved, an empty list is returned instead of
            // throwing.
            if (!string.IsNullOrEmpty(loadId))
            {
                var detailQueryDtoList = loadOrderService.GetDetails(loadId);
                ISkuPackService skuPackService = unity.Resolve<ISkuPackService>();
                foreach (var detailQueryDto in detailQueryDtoList)
                {
                    // LOAD_QTY is divided by the case pack quantity, or by the each pack quantity
                    // when the SKU has no case pack; for example 48 with a case pack of 12 becomes
                    // 4.
                    skuPackService.SetData(detailQueryDto.OWNER_ID, detailQueryDto.SKU_ID);
                    detailQueryDto.LOAD_QTY = detailQueryDto.LOAD_QTY / (skuPackService.CasePack == null ? skuPackService.EAPack.PACK_QTY : skuPackService.CasePack.PACK_QTY).GetValueOrDefault();
                }
                return detailQueryDtoList;
            }

            return new List<LoadOrderDetailQueryDTO>();
        }

        /// <summary>
        /// Shares the received quantity of one receipt line (receipt and SKU) across the shipped
        /// detail lines of the given waves. The new totals are written back to RD_UDF5 and
        /// SOD_UDF5.
        /// </summary>
        public void ShippingWavePlanDistribute(List<String> waveIds, String receiptId, String skuId, Boolean isReCalc = false)
        {
            IShippingWaveService waveService = unity.Resolve<IShippingWaveService>();
            IReceiptService receiptService = unity.Resolve<IReceiptService>();
            IShippingService shippingService = unity.Resolve<IShippingService>();
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase BaseRepos = unity.Resolve<CrudRepositoryBase>();

            // The receipt detail is searched by receipt id and SKU, and exactly one line must
            // match, as checked further down.
            List<ReceiptDetailQueryDTO> receiptDetailQueryDTO = receiptService.SearchReceiptDetail(CommonMethod.BuildSearchParameters(2,
                new ConditionItem { Field = "RECEIPT_ID", Value = receiptId },
                new ConditionItem { Field = "SKU_ID", Value = skuId }
                ));
            string distributeRule = string.Empty;
            // Finds the templates of the given waves, then their distinct, non-empty distribute
            // rule ids.
            List<string> waveTempids = BaseRepos.GetByQuery<wave>(s => waveIds.Contains(s.WAVE_ID), true).Select(q => q.WAVE_TEMPLATE_ID).Distinct().ToList();
            var waveDRIdList = BaseRepos.GetByQuery<wave_template>(s => waveTempids.Contains(s.WAVE_TEMPLATE_ID), true).
                Where(w => w.DISTRIBUTE_RULE_ID != String.Empty && w.DISTRIBUTE_RULE_ID != null)
                .Select(q => q.DISTRIBUTE_RULE_ID).Distinct().ToList();
            // At most one distribute rule is allowed across the waves' templates. Several throw,
            // and none leaves the rule empty.
            if (waveDRIdList != null && waveDRIdList.Count > 0)
            {
                if (waveDRIdList.Count() != 1)
                {
                    throw new BusinessException(C.R("WebApiService_000207"));
                }
                distributeRule = waveDRIdList[0];
            }
            if (receiptDetailQueryDTO.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000196") + receiptId + C.R("BillingService_000015") + C.R("VAS_000027") + skuId);
            }
            if (receiptDetailQueryDTO.Count > 1)
            {
                throw new BusinessException(C.R("WebApiService_000196") + receiptId + C.R("VAS_000027") + skuId + C.R("WebApiService_000197"));
            }
            var receiptDetail = receiptDetailQueryDTO.First();
            // The receipt line entity and its UDF row are read here so the running distributed
            // total can be updated later.
            var receiptDetailModel = receiptService.ReceiptDetailData.First();
            var receiptDetailUDFModel = BaseRepos.Get<receipt_detail_udf>(n => n.RECEIPT_ID == receiptDetailModel.RECEIPT_ID && n.LINE_ID == receiptDetailModel.LINE_ID);

            decimal rdUdfDistQty = 0;
            // RD_UDF5 holds the quantity already distributed from this receipt line. When
            // recalculating it is ignored (taken as 0), and text that does not parse also yields
            // 0.
            if (!isReCalc && !string.IsNullOrEmpty(receiptDetailUDFModel.RD_UDF5))
            {
                decimal.TryParse(receiptDetailUDFModel.RD_UDF5, out rdUdfDistQty);
            }

            // Remaining quantity to distribute, for example 100 received minus 30 already
            // distributed gives 70. Zero or less means nothing is left, and the method throws.
            var cRecQty = receiptDetail.RECEIVED_QTY - rdUdfDistQty;
            if (cRecQty <= 0)
            {
                throw new BusinessException(C.R("WebApiService_000203") + "," + C.R("WebApiService_000204") + ":" + receiptDetail.RECEIVED_QTY.ToString()
                                                                            + "," + C.R("WebApiService_000206") + ":" + rdUdfDistQty.ToString());
            }
            var waveDetailList = waveService.GetAllDetails(waveIds);
            if (waveDetailList.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000198"));
            }
            List<string> shippingOrderIds = waveDetailList.Select(n => n.SHIPPING_ORDER_ID).ToList();
            var waveList = waveService.Search(CommonMethod.BuildSearchParameters(9999,
               new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Contains, Value = waveIds }
               ));
            // All waves must belong to one owner, and that owner must be the receipt line's owner.
            if (waveList.Select(n => n.OWNER_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R("WebApiService_000199"));
            }
            if (waveList.First().OWNER_ID != receiptDetail.OWNER_ID)
            {
                throw new BusinessException(C.R("WebApiService_000200"));
            }
            // Only detail lines for this SKU on the waves' shipping orders that are in Shipped
            // status take part.
            var parameters = CommonMethod.BuildSearchParameters(9999,
               new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Contains, Value = shippingOrderIds },
               new ConditionItem { Field = "SKU_ID", Value = skuId },
               new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.Equals, Value = OrderStatus.Shipped }
               );
            var shippingDetailList = shippingService.SearchDetail(parameters);
            if (shippingDetailList.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000201") + skuId);
            }
            // Customers are loaded in one query so each line can take its customer's ORDER_PRIOR
            // for the distribution.
            var customerIds = waveDetailList.Select(n => n.CUSTOMER_ID).ToArray();
            var customerList = BaseRepos.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true);
            var distributeDetailList = WmsAutoMapper.Mapper.Map<List<ShippingOrderDetailQueryDTO>, List<DistributeDetailQueryDTO>>(shippingDetailList);
            foreach (var detail in distributeDetailList)
            {
                var sDetail = shippingDetailList.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                // SOD_UDF5 holds the quantity already distributed to this shipping line, and is
                // taken as 0 on recalculation or when it does not parse.
                decimal sodUdfDistQty = 0;
                if (!isReCalc && !string.IsNullOrEmpty(sDetail.SOD_UDF5))
                {
                    decimal.TryParse(sDetail.SOD_UDF5, out sodUdfDistQty);
                }
                detail.DISTRIBUTED_QTY = sodUdfDistQty;
                var customer = customerList.FirstOrDefault(n => n.CUSTOMER_ID == detail.CUSTOMER_ID);
                // A line whose customer cannot be found stops the whole distribution.
                if (customer == null)
                {
                    throw new BusinessException(C.R("WebApiService_000208:") + detail.CUSTOMER_ID);
                }
                detail.ORDER_PRIOR = customer.ORDER_PRIOR;
            }
            var distributeService = unity.Resolve<DistributeService>();
            // The distribution is set up with the receipt line, the remaining quantity and the
            // single distribute rule, if any.
            distributeService.Init(receiptDetailModel, cRecQty.GetValueOrDefault(), null, false, distributeRule);

            // The calculation sets DISTRIBUTE_QTY on each line and returns the total quantity
            // distributed.
            var distributeQty = distributeService.CalcDistributeQty(distributeDetailList);
            // UDF rows are fetched once for the orders' line-id range. This can include extra
            // rows, so each line is matched exactly by order and line id below.
            var minLineId = shippingDetailList.OrderBy(n => n.LINE_ID).First().LINE_ID;
            var maxLineId = shippingDetailList.OrderBy(n => n.LINE_ID).Last().LINE_ID;
            var sodUdfList = BaseRepos.GetByQuery<shipping_detail_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.LINE_ID >= minLineId && n.LINE_ID <= maxLineId);
            // Automatic change detection is switched off for the batch of updates and restored in
            // the finally block, even when an exception is thrown.
            var autoDetectChanges = uow.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
            // The new receipt total is the old total plus the remaining quantity minus what was
            // distributed; for example 30 + 70 - 50 = 50.
            receiptDetailUDFModel.RD_UDF5 = (rdUdfDistQty + cRecQty - distributeQty).ToString();
            BaseRepos.Update<receipt_detail_udf>(receiptDetailUDFModel);
            foreach (var detail in distributeDetailList)
            {
                var sodUdf = sodUdfList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                // A shipping line without a UDF row throws before the commit, so the changes in
                // this method are not committed.
                if (sodUdf == null)
                {
                    throw new BusinessException(C.R("ReviewService_000002") + ":" + detail.SHIPPING_ORDER_ID + C.R("WebApiService_000202"));
                }
                // The new line total is the earlier distributed quantity plus this run's share,
                // passed through Cutout.
                sodUdf.SOD_UDF5 = CommonMethod.Cutout(detail.DISTRIBUTED_QTY + detail.DISTRIBUTE_QTY).ToString();
                BaseRepos.Update<shipping_detail_udf>(sodUdf);
            }
            uow.Commit(true);
            }
            finally
            {
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = autoDetectChanges;
            }
        }
    }
}
