/*
 * Defines the location template service, which lists templates as query DTOs, loads one as an edit
 * DTO, saves it, and deletes template details in batches.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 库位设施服务接口
    /// </summary>
    public interface ILocationTemplateService
    {
        List<LocationTemplateQueryDTO> GetLocationTemplateQueryDtoList(SearchParameters searchParameters);
        bool DeleteLocationTemplateDetail(List<string> listKey);
        LocationTemplateEditDTO GetLocationTemplateEditDto(string locationTemplateId);
        /// <summary>
        /// The same method handles both saving and editing and returns a bool result.
        /// </summary>
        bool SaveLocationTemplate(LocationTemplateEditDTO model);
    }
}
