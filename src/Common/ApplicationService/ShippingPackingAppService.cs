/*
 * Writes a new length, width and height onto the carton rows matched by a carton type. The service
 * is built only from the work context and units of work it hands to its base class.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ShippingPackingAppService : AppServiceBase
    {
        public ShippingPackingAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }
        private void UpdateCarton(string cartonType, WeighingVolumeDTO weighingVolumeDTO)
        {
            var dto = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            dto.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "CARTON_TYPE", Value = cartonType });
            // The query model holds one condition, CARTON_TYPE set to cartonType, and every carton
            // it matches gets all three sizes from the DTO in one batch update.
            UnitOfWorkWrap.BatchUpdate<carton>(dto, x => new carton { LENGTH = weighingVolumeDTO.LENGTH, WIDTH = weighingVolumeDTO.WIDTH, HEIGHT = weighingVolumeDTO.HEIGHT });
        }
    }
}
