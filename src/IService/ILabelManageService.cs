/*
 * Declares search, get, create, edit and delete for managed labels, each acting on one entity or
 * one id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.ServiceModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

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
