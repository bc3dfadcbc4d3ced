/*
 * Application service on AppServiceBase that keeps one UDFSettingDTO as per-instance state. The
 * DTO is not a constructor argument. It is injected afterwards through Setudf and remains null
 * until then, so anything reading it must run after the setter or handle null.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.AppService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Json.JsonParser;
using SCM.WMS7.Service.Common.SPResult;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.MainTypeFactory;
using SCM.WMS7.Service.Common.EFEx.EFCrudExpand;
using SCM.WMS7.Service.Common.SPResult.Enum;
using SCM.WMS7.Service.Common.ExceptionHandleHelper;
using SCM.WMS7.Service.Common.BPMNPipePoint;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.Service.Common.WmsMethod;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.Service.Common.SkuAssign.PickLibrary;
using SkuAssign = Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters;
using SCM.WMS7.Service.Common.Mobile.Dtos;
using SCM.WMS7.Service.Common.Mobile.Views;
using SCM.WMS7.DTO.Views;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor.WorkTypeProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.PickAssign;
using SCM.WMS7.Service.Common.Processor.AllocationProcess.Action;
using SCM.WMS7.Service.Common.Processor.AllocationProcess;
using SCM.WMS7.Service.Common.WmsMethod.ValidateShippingAStockup;
namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 附件-应用服务
    /// </summary>
    public class AttachmentAppService : AppServiceBase
    {
        /// <summary>
        /// Settings object supplied through Setudf; null until that call.
        /// </summary>
        private UDFSettingDTO uDFSettingDTO;
        /// <summary>
        /// Passes its three arguments to the base class and leaves uDFSettingDTO unset.
        /// </summary>
        public AttachmentAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Overwrites any earlier value; null is accepted and clears the field.
        /// </summary>
        public void Setudf(UDFSettingDTO uDFSettingDTO)
        {
            this.uDFSettingDTO = uDFSettingDTO;
        }


    }


}
