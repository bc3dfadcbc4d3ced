/*
 * Create, delete, update, search and edit-form lookup for person productivity records. Created
 * returns a string, Delete takes a list of ids, and Search returns query DTOs while GetEditDTO
 * returns one edit DTO.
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
    public interface IPersonProductivityService
    {
        string Created(PersonProductivityEditDTO eidtDto);

        void Delete(List<string> ids);

        void Update(PersonProductivityEditDTO eidtDto);

        List<PersonProductivityQueryDTO> Search(SearchParameters search);

        PersonProductivityEditDTO GetEditDTO(string id);
    }
}
