/*
 * Create, delete, update, search and edit-form lookup for platforms. Created returns a string,
 * Delete takes a list of ids, and GetEditDTO is keyed by platform id.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.IPersonDuty
{
    public interface IPlatformService
    {
        string Created(PlatformEditDTO eidtDto);

        void Delete(List<string> ids);

        void Update(PlatformEditDTO eidtDto);

        List<PlatformQueryDTO> Search(SearchParameters search);

        PlatformEditDTO GetEditDTO(string platformId);
    }
}
