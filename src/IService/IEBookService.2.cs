/*
 * Declares electronic book search, import, save, lookup and delete. Books can be found by
 * parameters, or by an owner id together with a list of sku ids. SaveElectronicBook is overloaded:
 * the list form returns a list of object, and the single-DTO form returns one SyncResult.
 */
using System.Collections.Generic;
using System.Transactions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using Models = SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IEBookService
    {
        List<ElectronicBookQueryDTO> GetElectronicBook(SearchParameters searchParameters);
        List<ElectronicBookQueryDTO> GetEBooks(string ownerid, List<string> skuids);
        List<object> SaveImportElectronicBook(List<object> electronicBook);
        List<object> SaveElectronicBook(List<ElectronicBookEditDTO> eBookDtoList);
        List<SyncResult> Delete(List<string> ids);
        ElectronicBookEditDTO GetElectronicBookById(string id);
        SyncResult SaveElectronicBook(ElectronicBookEditDTO eBookEditDto);
    }
}
