/*
 * Drives the review of one shipping order by passing every setting to a ReviewProcessor and a
 * ShippingPackingServiceNew, so both work on the same options, related data, data provider, carton
 * number and pick quantities. Exceute then runs the review and the packing one after the other.
 * Callers set the options, related data and carton number, call Init with an OrderReviewInfo, then
 * call Exceute.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.WaveReview
{
    public class WaveReviewProvideFactory : IWaveReviewProvideFactory
    {
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.ReviewProcessor _processor;
        private ShippingPackingServiceNew _packingService;
        private DTO.Other.ShippingOrderRelatedData _relatedData;

        public WaveReviewProvideFactory(SCM.WMS7.Service.Common.Processor.OrderProcessor.ReviewProcessor processor, ShippingPackingServiceNew packingService)
        {
            _processor = processor;
            _packingService = packingService;
            InitProcess();
        }
        
        private void InitProcess()
        {
            // This runs in the constructor, before any option or data reaches the processor, so
            // every later call uses it with auto-commit off and the new order update switched on.
            _processor.DisabledAutoCommit();
            _processor.IsUsedNewUpdateOrder = true;
        }

        public void SetOptions(ShippingOrderReviewOptions reviewOptions)
        {
            _processor.SetOptions(reviewOptions);
            _packingService.SetOptions(reviewOptions);
        }

        public void SetRelatedData(DTO.Other.ShippingOrderRelatedData relatedData)
        {
            _relatedData = relatedData;
            _processor.SetRelatedData(relatedData);
            _packingService.SetRelatedData(relatedData);
        }

        public void SetLoadDataProvide(SCM.WMS7.Service.Outbound.Review.ILoadDataProvide dataProvide)
        {
            // A null provider is ignored, so both services keep whatever provider they already
            // had.
            if (dataProvide == null)
            {
                return;
            }
            _processor.SetLoadDataProvide(dataProvide);
            _packingService.SetLoadDataProvide(dataProvide);

        }

        public void Init(DTO.Other.OrderReviewInfo orderReviewInfo)
        {
            // The packing service is bound to the order's packing id, and the same
            // pick-to-quantity map then goes to both services through SetProcessData.
            _packingService.Init(orderReviewInfo.ShippingPackingId);
            SetProcessData(orderReviewInfo.ReviewData);
        }

        public void SetCartonNo(string cartonNo)
        {
            _packingService.SetCartonNo(cartonNo);
            _processor.SetCartonNo(cartonNo);
        }

        public void SetProcessData(Dictionary<Model.Models.shipping_pick_detail, decimal> processData)
        {
            _processor.SetProcessData(processData);
            _packingService.SetProcessData(processData);
        }

        public void Exceute()
        {
            // SetRelatedData must have been called first, since the order id is read from
            // _relatedData. The processor runs before the packing.
            _processor.Exceute(_relatedData.OrderId);
            _packingService.Packing();
        }
    }
}
