/*
 * Create, delete, update, search and edit-form lookup for work groups. Created returns a string,
 * Delete takes a list of ids, Search returns query DTOs and GetEditDTO returns one edit DTO.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.IPersonDuty
{
    public interface IWorkGroupService
    {
        string Created(WorkGroupEditDTO eidtDto);

        void Delete(List<string> ids);

        void Update(WorkGroupEditDTO eidtDto);

        List<WorkGroupQueryDTO> Search(SearchParameters search);

        WorkGroupEditDTO GetEditDTO(string id);
    }
}
