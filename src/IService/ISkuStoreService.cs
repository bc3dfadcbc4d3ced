/*
 * Declares the item-store contract: fetch one record by id, search with dynamic parameters,
 * bulk-import untyped rows, delete by a list of ids, and save one record.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuStoreService
    {
        SkuStoreEditDTO GetSkuStoreInformation(string id);

        List<SkuStoreQueryDTO> GetSkuStoreListByParam(SearchParameters searchParameters);

        List<object> ImportSkuStoreInformation(List<object> datas);

        void DeleteSkuStore(List<string> ids);

        string SaveSkuStore(SkuStoreEditDTO data);
    }
}
