/*
 * Builds work order query data for one order, pages allocated detail rows by search parameters,
 * and updates pick detail Udf from a launch DTO and Udf settings.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.CustomsDeclaration.NORVERIA;
using System.Collections.Generic;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf
{
    public interface IGenerateService
    {
        WorkOrderQueryDTO GenerateData(string orderId);

        List<AllocatedDetailQueryDTO> GetAllocatedDetail(SearchParameters search);

        void UpdatePickDetailUdf(LaunchProducePickTaskDTO dto, UDFSettingDTO udfDTO);

    }
}
