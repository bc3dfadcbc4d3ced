/*
 * Declares generation services, chosen by a factory for each order type. They build work-order
 * query data for an order, search allocated details, and update pick-detail dynamic fields from a
 * launch request.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.CustomsDeclaration.NORVERIA;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf
{
    public interface IGenerateService
    {
        WorkOrderQueryDTO GenerateData(string orderId);

        List<AllocatedDetailQueryDTO> GetAllocatedDetail(SearchParameters search);

        void UpdatePickDetailUdf(LaunchProducePickTaskDTO dto, UDFSettingDTO udfDTO);
    }

    public interface IGenerateServiceFactory
    {
        IGenerateService Create(string orderType);
    }
}
