/*
 * Reviews and packs a wave's shipping orders as one batch. Register loads the wave, and OrderIds
 * and the cached ShippingPackings then depend on it. For a review, SetOptions, an optional
 * SetCartonNo and SetReviewInfo load the inputs. WaveReview then spreads the requested quantity
 * over the chosen pick lines, rejects any excess, groups the lines by shipping order and hands
 * them to ShippingOrderReviewAppService.WavePacking under one carton number. CancelWaveReview
 * checks the wave and unpacks all of its orders. GetWaveShippingPackDetails builds per-carton,
 * per-SKU rows for display.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound.WaveReview
{
    public class WaveReviewService : AppServiceBase
    {
        private CrudRepositoryBase _repo;
        private IWaveRelatedData _waveRelatedData;

        /// <summary>
        /// 出库单复核的服务
        /// </summary>
        private ShippingOrderReviewAppService _shippingOrderReviewAppService;

        /// <summary>
        /// 装箱单号（复核装箱按钮的输入）
        /// </summary>
        private string _cartonNo;

        /// <summary>
        /// 出库装箱信息
        /// </summary>
        private List<shipping_packing> _shippingPackings;

        /// <summary>
        /// This is read again from _waveRelatedData on every access, so it is only filled after
        /// Register.
        /// </summary>
        List<string> OrderIds => _waveRelatedData.GetOrderIds();
        private ShippingOrderReviewOptions _options;

        private List<WaveReviewConfirmDTO> _reviewInfos;
        /// <summary>
        /// 拣货任务
        /// </summary>
        private List<shipping_pick_detail> _picks;
        private Dictionary<shipping_pick_detail, decimal> _processDataDic;
        /// <summary>
        /// This holds the quantity still to be given out. GenerateProcessData uses it up, and
        /// CheckReviewQty reads what is left.
        /// </summary>
        private decimal _reviewQty;

        /// <summary>
        /// 系统自动生成的装箱单号（复核装箱按钮的输入）
        /// </summary>
        private string CartonNo
        {
            get
            {
                // A carton number is generated for the warehouse only when SetCartonNo supplied
                // none. After that it is reused for the rest of this instance.
                if (_cartonNo.IsNullOrEmpty())
                {
                    _cartonNo = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING_DETAIL", CommonMethod.GetWh(Unity));
                }
                return _cartonNo;
            }
        }

        /// <summary>
        /// 出库装箱信息
        /// </summary>
        private List<shipping_packing> ShippingPackings
        {
            get
            {
                // This is loaded once for the orders of the registered wave, so later changes to
                // OrderIds do not refresh it.
                if (_shippingPackings == null)
                {
                    _shippingPackings = _repo.GetByQuery<shipping_packing>(x => OrderIds.Contains(x.SHIPPING_ORDER_ID), true, true);
                }
                return _shippingPackings;
            }
        }

        public WaveReviewService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo, IWaveRelatedData waveRelatedData, ShippingOrderReviewAppService shippingOrderReviewAppService) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = repo;
            _waveRelatedData = waveRelatedData;
            _shippingOrderReviewAppService = shippingOrderReviewAppService;
        }

        public void Register(string waveId)
        {
            _waveRelatedData.Register(waveId);
        }


        private string GetCantonNoWithPackingDetails(List<string> shippingPackIds)
        {
            // With no packing ids, null is returned and no query is run.
            if (StringHelper.IsEmpty(shippingPackIds))
            {
                return null;
            }
            // This returns the carton number of the first detail whose carton is still New or
            // Processing.
            int[] uncompleteStatus = new[]
            {
                CartonStatus.New, CartonStatus.Processing
            };
            return _repo.GetQueryableByQuery<shipping_packing_detail>(x => shippingPackIds.Contains(x.SHIPPING_PACKING_ID) && uncompleteStatus.Contains(x.CARTON_STATUS), true).Select(x => x.CARTON_NO).FirstOrDefault();
        }


        /// <summary>
        /// 获取是否可复核状态
        /// </summary>
        /// <returns></returns>
        private int GetReviewStatus(WavePickTaskSummaryDTO pickInfo)
        {
            // The expected quantity is allocated plus picked plus shipped. For example, picked 10
            // with reviewed 4 gives Reviewing, while reviewed 10 gives Reviewed.
            if(pickInfo.REVIEWED_QTY== 0)
            {
                return ReviewStatus.UnReview;
            }
            else if(CommonMethod.GetDecPlus(pickInfo.ALLOCATED_QTY, pickInfo.PICKED_QTY, pickInfo.SHIPPED_QTY) >pickInfo.REVIEWED_QTY)
            {
                return ReviewStatus.Reviewing;
            }
            else
            {
                return ReviewStatus.Reviewed;
            }
        }

        /// <summary>
        /// 开始复核的校验
        /// </summary>
        private void CheckData()
        {
            // A missing wave, a shipped wave, or a wave with no orders is rejected before any
            // process row is checked.
            if (_waveRelatedData.GetOrder() == null)
            {
                throw new BusinessException(C.R("波次单") + "[" + _waveRelatedData.WaveId + "]" + C.R("不存在或已删除"));
            }
            if (_waveRelatedData.GetOrder().WAVE_STATUS_SC == WaveStatus.Shipped.ToString())
            {
                throw new BusinessException(C.R("波次单") + "[" + _waveRelatedData.WaveId + "]" + C.R("已发货"));
            }
            if (StringHelper.IsEmpty(OrderIds))
            {
                throw new BusinessException(C.R("波次单") + "[" + _waveRelatedData.WaveId + "]" + C.R("未查找到对应的出库单"));
            }

            //校验出库单对应的流程是否已复核
            var hasOrderSkipReview = _repo.GetQueryableByQuery<shipping_process>(x => _waveRelatedData.GetOrderIds().Contains(x.ORDER_ID) && x.IS_ORDER_REVIEW != "Y", true).Any();
            // The cancel is refused if any order's process row has IS_ORDER_REVIEW other than "Y".
            if (hasOrderSkipReview)
            {
                throw new BusinessException(C.R("波次单") + "[" + _waveRelatedData.WaveId + "]存在没有复核装箱流程的出库单");
            }
        }

        public void SetCartonNo(string cartonNo)
        {
            _cartonNo = cartonNo;
        }

        public void SetOptions(ShippingOrderReviewOptions options)
        {
            _options = options;
        }

        public void SetReviewInfo(List<WaveReviewConfirmDTO> reviewInfos, decimal reviewQty)
        {
            _reviewInfos = reviewInfos;
            // Picks are loaded by the ids of all confirm rows, in the order the repository returns
            // them. That order decides which lines receive quantity first.
            var pickIds = _reviewInfos.SelectMany(x => x.PickIds).ToList();
            _picks = _repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, pickIds, false);
            _reviewQty = reviewQty;

        }

        private void GenerateProcessData()
        {
            _processDataDic = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var item in _picks)
            {
                // A quantity of zero or less leaves the map empty.
                if (_reviewQty <= 0)
                {
                    return;
                }
                // The open quantity is allocated plus picked plus shipped, minus reviewed. Lines
                // with nothing open are skipped.
                var reviewQty = CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(item.ALLOCATED_QTY,item.PICKED_QTY,item.SHIPPED_QTY), item.REVIEWED_QTY);
                if (reviewQty > 0)
                {
                    var processQty =Math.Min(_reviewQty, reviewQty);
                    _processDataDic.Add(item, processQty);
                    // The full open quantity is subtracted, not processQty. For example, a request
                    // of 10 over open lines of 8 and 5 gives 8 and then 2, which leaves -3 and
                    // stops the loop. A request of 15 gives 8 and 5 and leaves 2, which
                    // CheckReviewQty rejects.
                    _reviewQty -= reviewQty;
                }
            }
        }

        private void CheckReviewQty()
        {
            // Anything left means the request was larger than the open quantity of the chosen
            // lines.
            if (_reviewQty > 0)
            {
                throw new BusinessException("复核量大于未复核量");
            }
        }

        private List<OrderReviewInfo> BuildOrderReviewInfo()
        {
            // From here on only the lines that received a quantity are kept.
            _picks = _processDataDic.Select(x => x.Key).ToList();
            List<OrderReviewInfo> orderReviewInfos = new List<OrderReviewInfo>();
            foreach (var group in _picks.GroupBy(x=>x.SHIPPING_ORDER_ID))
            {
                var pickIds = group.Select(x => x.PICK_ID).ToList();
                // The packing id is taken from this order's own shipping_packing. Failing that, it
                // comes from a shipping_packing_order_list row matched against any of the wave's
                // orders, and may end up null.
                orderReviewInfos.Add(new OrderReviewInfo { ShippingOrderId = group.Key, ShippingPackingId= ShippingPackings.FirstOrDefault(x => x.SHIPPING_ORDER_ID == group.Key)?.SHIPPING_PACKING_ID ??  _repo.Get<shipping_packing_order_list>(x => OrderIds.Contains(x.SHIPPING_ORDER_ID),true)?.SHIPPING_PACKING_ID, ReviewData = _processDataDic.Where(x => pickIds.Contains(x.Key.PICK_ID)).ToDictionary(x => x.Key, y => y.Value)});
            }
            return orderReviewInfos;
        }
        
        public void WaveReview()
        {
            GenerateProcessData();
            CheckReviewQty();
            // CartonNo is read here, so a generated number only exists once a review reaches this
            // point.
            _shippingOrderReviewAppService.WavePacking(BuildOrderReviewInfo(), CartonNo,_waveRelatedData.WaveId, _options);
        }

        public void CancelWaveReview()
        {
            // The wave checks run only on cancel, and the whole of every order is unpacked.
            CheckData();
            _shippingOrderReviewAppService.CancelWholeOrderPacking(OrderIds);
        }

        public List<DTO.Other.WavePackageDetailQueryDTO> GetWaveShippingPackDetails(SearchParameters search)
        {
            var queryList = _repo.GetByPage<v_shipping_packing_detail_list>(search,"" ,true).ToList();
            // Carton totals are summed over this page's rows for all SKUs, before the rows are
            // grouped per SKU.
            var totalCartonQtyDic = queryList.GroupBy(x => x.CARTON_NO).ToDictionary(x => x.Key, y => y.Sum(x => x.PACKING_QTY));
            var result = queryList.GroupBy(x => new { x.CARTON_NO, x.OWNER_ID, x.SKU_ID, x.SKU_NAME, x.CARTON_STATUS }).Select(x => new DTO.Other.WavePackageDetailQueryDTO()
            {
                SHIPPING_OREDER_IDS = x.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList(),
                SHIPPING_PACK_IDS = x.Select(d => d.SHIPPING_PACKING_ID).Distinct().ToList(),
                CARTON_NO = x.Key.CARTON_NO,
                SKU_ID = x.Key.SKU_ID,
                SKU_NAME = x.Key.SKU_NAME,
                CARTON_STATUS = x.Key.CARTON_STATUS.ToString(),
                CARTON_QTY = x.Sum(y => y.PACKING_QTY.Value),
                CARTON_WEIGHT = x.Sum(f => f.CARTON_WEIGHT.Value),
                TOTAL_CARTON_QTY = totalCartonQtyDic[x.Key.CARTON_NO].Value,
                OWNER_ID = x.Key.OWNER_ID
            }).ToList().ToConvertValue<List<DTO.Other.WavePackageDetailQueryDTO>>();
            // The result goes through the "PackDetailQueryDTO" extensions before it is returned.
            this.AddExtension("PackDetailQueryDTO", result);
            return result;
        }

        /// <summary>
        /// Runs the DTO extensions named over the rows (as the other services' AddExtension do).
        /// </summary>
        private void AddExtension<T>(string extension, List<T> data)
        {
            // An empty extension name leaves the data unchanged.
            if (!string.IsNullOrEmpty(extension))
            {
                foreach (var soe in new SCM.WMS7.Service.Common.DTOExtenstion.DTOExtensionDefaultFactory().CreateInstance<T>(extension))
                {
                    soe.Extend(_repo, data);
                }
            }
        }
        
    }
}
