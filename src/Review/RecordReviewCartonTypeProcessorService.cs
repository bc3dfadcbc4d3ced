/*
 * Records how each packed carton's actual carton type compares with its advised carton, once a
 * packing's review is complete. A carton that matches raises the advised carton record's used
 * count. A carton that differs gets a detail record with the carton's size and limits, plus the
 * largest SKU dimensions, total volume and gross weight of its items. Callers run Init with the
 * order and packing ids, then Process, which reads order and packing data lazily from the two
 * registered caches. New records are queued on the unit of work, and Process commits them after
 * its loop.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Review
{
    /// <summary>
    /// 复核时处理耗材类型
    /// </summary>
    public class RecordReviewCartonTypeProcessorService
    {
        private string cartonNo;
        /// <summary>
        /// Advised carton of the packing detail being handled in the loop; set by the private Init
        /// before the Generate methods read it.
        /// </summary>
        private string adviseCarton;
        /// <summary>
        /// Backing fields for the lazy properties below; null means not loaded yet, and Reset
        /// clears them.
        /// </summary>
        private shipping_order order;
        private BaseService fillService;
        private CrudRepositoryBase repo;
        private CacheOwnerInfo cacheOwnerInfo;
        private shipping_packing shippingPacking;
        private shipping_trade_partner orderParter;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private List<shipping_packing_detail> shippingPackingDetails;
        private CacheShippingPackingRelatedData cacheShippingPackingRelated;
        private CacheShippingOrderRelatedData cacheShippingOrderRelatedData;
        private List<shipping_packing_detail_list> shippingPackingDetailLists;
        private ShippingPackingServiceNew packingService;
        /// <summary>
        /// Review records queued for insertion but not yet found by the repository; the lookups
        /// search them when the repository has no match.
        /// </summary>
        private ITemporaryInsertData<review_carton_type> temporaryInsertData;
        private ITemporaryInsertData<review_carton_type_detail> temporaryInsertDetailData;

        public RecordReviewCartonTypeProcessorService(CrudRepositoryBase repo, CacheShippingPackingRelatedData cacheShippingPackingRelated, CacheShippingOrderRelatedData cacheShippingOrderRelatedData, CacheOwnerInfo cacheOwnerInfo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, BaseService fillService, ShippingPackingServiceNew packingService, ITemporaryInsertData<review_carton_type> temporaryInsertData, ITemporaryInsertData<review_carton_type_detail> temporaryInsertDetailData)
        {
            this.repo = repo;
            this.cacheShippingPackingRelated = cacheShippingPackingRelated;
            this.cacheShippingOrderRelatedData = cacheShippingOrderRelatedData;
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.fillService = fillService;
            this.packingService = packingService;
            this.temporaryInsertData = temporaryInsertData;
            this.temporaryInsertDetailData = temporaryInsertDetailData;
        }

        /// <summary>
        /// Must run before Process so the lazy properties read the data of these ids from the
        /// caches.
        /// </summary>
        public void Init(string orderId, string packingId, string cartonNo)
        {
            this.cacheShippingPackingRelated.Register(packingId);
            this.cacheShippingOrderRelatedData.Register(orderId, null);
            this.cartonNo = cartonNo;
            // Clears the lazily cached order and packing data so a reused instance reloads it for
            // the newly registered ids; the order partner is cleared as well.
            Reset();
        }

        private void Reset()
        {
            this.order = null;
            this.orderParter = null;
            this.shippingPacking = null;
            this.shippingPackingDetails = null;
            this.shippingPackingDetailLists = null;
        }

        /// <summary>
        /// Only stores the advised carton for the current detail; unlike the public Init it leaves
        /// the cached data alone.
        /// </summary>
        private void Init(string adviseCarton)
        {
            this.adviseCarton = adviseCarton;
        }

        /// <summary>
        /// Each property asks its cache on first read and keeps the result until Reset; a null
        /// result is not kept, so the next read asks the cache again.
        /// </summary>
        private List<shipping_packing_detail> ShippingPackingDetails => shippingPackingDetails ?? (shippingPackingDetails = this.cacheShippingPackingRelated.GetDetails());
        private List<shipping_packing_detail_list> ShippingPackingDetailLists => shippingPackingDetailLists ?? (shippingPackingDetailLists = this.cacheShippingPackingRelated.GetDetailList().ToList());
        private shipping_packing ShippingPacking => shippingPacking ?? (shippingPacking = this.cacheShippingPackingRelated.GetOrder());
        private shipping_order Order => order ?? (order = this.cacheShippingOrderRelatedData.GetOrder());
        private shipping_trade_partner OrderParter => orderParter ?? (orderParter = this.cacheShippingOrderRelatedData.GetParter());

        /// <summary>
        /// Tries the repository by key first, then the pending inserts; returns null when neither
        /// has it, and Process then creates a record.
        /// </summary>
        private review_carton_type GetReviewCartonType(string adviseCarton)
        {
            var reviewCartonType = repo.GetByID<review_carton_type>(adviseCarton);
            if (reviewCartonType == null)
            {
                reviewCartonType = temporaryInsertData.Query(a => a.ADVISE_CARTON == adviseCarton).FirstOrDefault();
            }
            return reviewCartonType;
        }

        /// <summary>
        /// Same two-step lookup for a difference detail, matched on both advised carton and carton
        /// number.
        /// </summary>
        private review_carton_type_detail GetReviewCartonTypeDetail(string adviseCarton, string cartonNo)
        {
            var reviewCartonTypeDetail = repo.Get<review_carton_type_detail>(a => a.ADVISE_CARTON == adviseCarton && a.CARTON_NO == cartonNo, false);
            if (reviewCartonTypeDetail == null)
            {
                reviewCartonTypeDetail = temporaryInsertDetailData.Query(a => a.ADVISE_CARTON == adviseCarton && a.CARTON_NO == cartonNo).FirstOrDefault();
            }
            return reviewCartonTypeDetail;
        }

        public void Process()
        {
            // A missing order or packing record returns before the packing service is initialised.
            if (Order == null || ShippingPacking == null)
            {
                return;
            }
            // Points the packing service at this packing so IsReviewedCompleted refers to it;
            // nothing is recorded before review is complete.
            packingService.Init(ShippingPacking.SHIPPING_PACKING_ID);
            if (!packingService.IsReviewedCompleted)
            {
                return;
            }
            // Only details with a used carton type are considered; those without an advised carton
            // are skipped inside the loop.
            var details = ShippingPackingDetails.Where(w => !string.IsNullOrEmpty(w.CARTON_TYPE)).ToList();
            foreach (var detail in details)
            {
                if (!string.IsNullOrEmpty(detail.ADVISE_CARTON))
                {
                    // Has to come before GetReviewCartonType, since GenerateReviewCartonType reads
                    // the stored advised carton.
                    Init(detail.ADVISE_CARTON);
                    var reviewCartonType = GetReviewCartonType(detail.ADVISE_CARTON);
                    if (reviewCartonType == null)
                    {
                        reviewCartonType = GenerateReviewCartonType();
                        unitOfWorkWrap.Insert(reviewCartonType, null);
                    }
                    // Only one of these two calls acts: with advised carton A, a detail packed in
                    // A raises USED_QTY, while one packed in B gets a difference detail.
                    RecordDifferenceCartonType(detail, reviewCartonType);
                    CalculateUsedQty(detail, reviewCartonType);
                    fillService.AutoFillModelData(reviewCartonType);
                }
            }
            // Commits once after the loop; the early returns above skip the commit entirely.
            unitOfWorkWrap.Commit();
        }
        /// <summary>
        /// 计算建议箱型的使用数量
        /// </summary>
        private void CalculateUsedQty(shipping_packing_detail shippingPackingDetail, review_carton_type reviewCartonType)
        {
            if (reviewCartonType.ADVISE_CARTON != shippingPackingDetail.CARTON_TYPE)
            {
                return;
            }
            // One increment per matching carton, so a record at 2 becomes 3 when one more carton
            // uses the advised type.
            reviewCartonType.USED_QTY = reviewCartonType.USED_QTY + 1;
        }
        /// <summary>
        /// 记录差异的箱型
        /// </summary>
        private void RecordDifferenceCartonType(shipping_packing_detail shippingPackingDetail, review_carton_type reviewCartonType)
        {
            if (reviewCartonType.ADVISE_CARTON == shippingPackingDetail.CARTON_TYPE)
            {
                return;
            }
            // An existing difference row for this carton is reused, so processing the same carton
            // again updates it instead of adding a second row.
            var reviewCartonTypeDetail = GetReviewCartonTypeDetail(reviewCartonType.ADVISE_CARTON, shippingPackingDetail.CARTON_NO);
            if (reviewCartonTypeDetail == null)
            {
                reviewCartonTypeDetail = GenerateReviewCartonTypeDetail(shippingPackingDetail);
                unitOfWorkWrap.Insert(reviewCartonTypeDetail, null);
            }
            // Runs for both new and reused rows, so the size data reflects the current item lines.
            CalculateCartonInfo(reviewCartonTypeDetail);
            fillService.AutoFillModelData(reviewCartonTypeDetail);
        }
        
        /// <summary>
        /// 计算箱子的体积 重量 最大长宽高
        /// </summary>
        private void CalculateCartonInfo(review_carton_type_detail reviewCartonTypeDetail)
        {
            // With no item lines the row keeps its stored maxima and totals unchanged.
            if (ShippingPackingDetailLists.IsEmpty())
            {
                return;
            }
            // Distinct SKU ids of this carton only; item quantities are not used in the maxima or
            // totals.
            var skuIds = this.ShippingPackingDetailLists.Where(w => w.CARTON_NO == reviewCartonTypeDetail.CARTON_NO).Select(s => s.SKU_ID).Distinct().ToArray();
            List<sku> skus = cacheOwnerInfo.GetSkus(Order.OWNER_ID, skuIds);
            foreach (sku sku in skus)
            {
                // Each maximum only grows, and a null counts as 0, so each dimension may come from
                // a different SKU: stored length 30 with SKUs of 20 and 40 gives 40.
                if ((sku.LENGTH ?? 0) > (reviewCartonTypeDetail.MAX_LENGTH ?? 0))
                {
                    reviewCartonTypeDetail.MAX_LENGTH = sku.LENGTH ?? 0;
                }
                if ((sku.HEIGHT ?? 0) > (reviewCartonTypeDetail.MAX_HEIGHT ?? 0))
                {
                    reviewCartonTypeDetail.MAX_HEIGHT = sku.HEIGHT ?? 0;
                }
                if ((sku.WIDTH ?? 0) > (reviewCartonTypeDetail.MAX_WIDTH ?? 0))
                {
                    reviewCartonTypeDetail.MAX_WIDTH = sku.WIDTH ?? 0;
                }
            }
            // Totals are overwritten on each call, whereas the maxima keep the larger of their
            // stored and new values.
            reviewCartonTypeDetail.TOTAL_VOLUME = skus.Sum(s => s.VOLUME);
            reviewCartonTypeDetail.TOTAL_GROSS_WGT = skus.Sum(s => s.GROSS_WGT);
        }
        
        /// <summary>
        /// 生成复核差异耗材明细
        /// </summary>
        private review_carton_type_detail GenerateReviewCartonTypeDetail(shipping_packing_detail detail)
        {
            // CARTON_TYPE records the carton actually used, while ADVISE_CARTON comes from the
            // field set by the private Init.
            var carton = GetCarton(detail.CARTON_TYPE);
            // IS_VIRTUAL_CARTON is Y when the packing has any item lines and N when it has none.
            var result = new review_carton_type_detail
            {
                GUID = CommonMethod.GenerateGUID(),
                CARTON_NO = detail.CARTON_NO,
                CARTON_TYPE = detail.CARTON_TYPE,
                SHIPPING_ORDER_ID = Order.SHIPPING_ORDER_ID,
                ADVISE_CARTON = this.adviseCarton,
                THEORY_WEIGHT = detail.THEORY_WEIGHT,
                CARTON_WEIGHT = detail.CARTON_WEIGHT,
                IS_VIRTUAL_CARTON = ShippingPackingDetailLists.IsEmpty() ? "N" : "Y",
                CARTON_RULE_ID = this.cacheOwnerInfo.GetOwner(Order.OWNER_ID, false)?.CARTON_RULE_ID
            };
            // An unknown carton type leaves the limits and dimensions unset.
            if (carton == null)
            {
                return result;
            }
            // Applies carrier overrides to the carton before its values are copied.
            CarrierCarton(carton);
            result.VOLUME_LIMIT = carton.VOLUME_LIMIT;
            result.WEIGHT_LIMIT = carton.WEIGHT_LIMIT;
            // The detail's own value wins when nonzero; zero or null falls back to the carton, so
            // detail length 0 with a carton length of 50 gives 50.
            result.LENGTH = (detail.LENGTH ?? 0) == 0 ? carton.LENGTH : detail.LENGTH;
            result.HEIGHT = (detail.HEIGHT ?? 0) == 0 ? carton.HEIGHT : detail.HEIGHT;
            result.WIDTH = (detail.WIDTH ?? 0) == 0 ? carton.WIDTH : detail.WIDTH;
            result.VOLUME = (detail.VOLUME ?? 0) == 0 ? carton.VOLUME : detail.VOLUME;
            return result;
        }
        
        /// <summary>
        /// 生成复核差异耗材
        /// </summary>
        private review_carton_type GenerateReviewCartonType()
        {
            // Sizes here come only from the advised carton and its carrier constraint, never from
            // a packing detail.
            var carton = GetCarton(this.adviseCarton);
            var result = new review_carton_type
            {
                ADVISE_CARTON = adviseCarton
            };
            if (carton == null)
            {
                return result;
            }
            CarrierCarton(carton);
            result.VOLUME_LIMIT = carton.VOLUME_LIMIT;
            result.WEIGHT_LIMIT = carton.WEIGHT_LIMIT;
            result.LENGTH = carton.LENGTH;
            result.HEIGHT = carton.HEIGHT;
            result.WIDTH = carton.WIDTH;
            result.VOLUME = carton.VOLUME;
            return result;
        }
        
        /// <summary>
        /// 承运商定制箱子约束
        /// </summary>
        private void CarrierCarton(carton carton)
        {
            // The packing's carrier takes priority; the order partner's carrier is used only when
            // the packing has none.
            var carrierId = string.IsNullOrEmpty(ShippingPacking.CARRIER_ID)
                ? OrderParter.CARRIER_ID
                : ShippingPacking.CARRIER_ID;
            // Without a carrier the carton keeps its own values.
            if (string.IsNullOrEmpty(carrierId))
            {
                return;
            }
            var cartonConstraint = GetCartonConstraint(carton.CARTON_ID, carrierId);
            if (cartonConstraint == null)
            {
                return;
            }
            // Each constraint field replaces the carton's only when nonzero: a constraint
            // WEIGHT_LIMIT of 0 keeps the carton's 20, while 15 replaces it. The passed carton
            // object is changed in place.
            carton.VOLUME_LIMIT = (cartonConstraint.VOLUME_LIMIT ?? 0) == 0 ? carton.VOLUME_LIMIT : cartonConstraint.VOLUME_LIMIT;
            carton.WEIGHT_LIMIT = (cartonConstraint.WEIGHT_LIMIT ?? 0) == 0 ? carton.WEIGHT_LIMIT : cartonConstraint.WEIGHT_LIMIT;
            carton.LENGTH = (cartonConstraint.LENGTH ?? 0) == 0 ? carton.LENGTH : cartonConstraint.LENGTH;
            carton.HEIGHT = (cartonConstraint.HEIGHT ?? 0) == 0 ? carton.HEIGHT : cartonConstraint.HEIGHT;
            carton.WIDTH = (cartonConstraint.WIDTH ?? 0) == 0 ? carton.WIDTH : cartonConstraint.WIDTH;
            carton.VOLUME = (cartonConstraint.VOLUME ?? 0) == 0 ? carton.VOLUME : cartonConstraint.VOLUME;
        }
        
        /// <summary>
        /// Finds the carton by its type code, which is what packing details and review records
        /// store.
        /// </summary>
        public carton GetCarton(string cartonType)
        {
            return repo.Get<carton>(n => n.CARTON_TYPE == cartonType, true);
        }
        /// <summary>
        /// A constraint belongs to one carton and one carrier, so both ids must match.
        /// </summary>
        private carton_constraint GetCartonConstraint(string cartonId, string carrierId)
        {
            return repo.Get<carton_constraint>(n => n.CARTON_ID == cartonId && n.CARRIER_ID == carrierId, true);
        }
    }
}
