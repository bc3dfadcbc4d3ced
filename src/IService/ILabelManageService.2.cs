/*
 * Declares CRUD for label_manage records: search, get by id, create and edit from an edit DTO, and
 * delete by id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ILabelManageService
    {
        List<label_manage> Search(SearchParameters searchParameters);
        label_manage Get(string id);
        void Create(LabelManageEditDTO entity);
        void Edit(LabelManageEditDTO entity);
        void Delete(string id);
    }
}
