/*
 * Declares passage operations keyed by a decimal id: lookup, search, create and edit from an edit
 * DTO, delete, and status changes through a status DTO.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPassageService
    {
        /// <summary>
        /// Init is overloaded to take either a passage id or a passage entity.
        /// </summary>
        void Init(decimal passageId);

        void Init(passage passage);

        passage Get(decimal passageId);

        List<passage> Search(SearchParameters param);

        void Create(PassageEditDTO editDto);

        void Edit(PassageEditDTO editDto);

        void Delete(decimal passageId);

        void ModifyPassageStatus(PassageStatusDTO editDto); 
    }
}
