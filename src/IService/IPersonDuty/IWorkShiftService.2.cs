/*
 * Create, delete, update, search and edit-form lookup for work shifts. Created returns a string,
 * Delete takes a list of ids, Search returns query DTOs and GetEditDTO returns one edit DTO.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.IService.IPersonDuty
{
    public interface IWorkShiftService
    {
        string Created(WorkShiftEditDTO eidtDto);

        void Delete(List<string> ids);

        void Update(WorkShiftEditDTO eidtDto);

        List<WorkShiftQueryDTO> Search(SearchParameters search);

        WorkShiftEditDTO GetEditDTO(string id);
    }
}
