/*
 * Shipping order application service that takes the same dependencies as the common
 * ShippingOrderAppService and adds two members. One is a slot for an extra command processor, set
 * through SetAdditionalProcess. The other is a read-only view of a list of seal carton numbers.
 * Everything else, including the shipping flow, is inherited unchanged from the base service.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.MasterData;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.LoadProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.ShippingOrderRelatedProcessor;
using SCM.WMS7.Service.Inbound.CollectMeasurement;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.LoadView;
using SCM.WMS7.Service.Outbound.Packing;
using SCM.WMS7.Service.Outbound.Review;
using SCM.WMS7.Service.Outbound.Shipping;
using SCM.WMS7.Service.Quality;
using System.Collections.Generic;
using static SCM.WMS7.Service.Common.Processor.DetailProcess.GenerateShippingHistoryDetailProcessor;
using static SCM.WMS7.Service.Common.Processor.ShippingOrderRelatedProcess.FinishShippingOrderReleteProcessor;
using static SCM.WMS7.Service.Common.Processor.ShippingOrderRelatedProcess.FinishShippingOrderReleteProcessor.UpdateShippingHistoryOrderProcessor;
using SKU = SCM.WMS7.Model.Models.sku;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class AlreLiaShippingOrderAppService : SCM.WMS7.Service.Common.ApplicationService.ShippingOrderAppService
    {
        private List<string> sealCartonNos;
        /// <summary>
        /// Hands out the field's own list instance, so callers can read and change its contents but
        /// cannot replace the list itself.
        /// </summary>
        public List<string> SealCartonNos => sealCartonNos;

        /// <summary>
        /// Stays null until SetAdditionalProcess is called.
        /// </summary>
        private ICommandProcessor preProcess;

        /// <summary>
        /// Passes all three dependencies straight to the base class and does no setup of its own.
        /// </summary>
        public AlreLiaShippingOrderAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Each call replaces the processor stored before; passing null clears it.
        /// </summary>
        public void SetAdditionalProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }
    }
}
