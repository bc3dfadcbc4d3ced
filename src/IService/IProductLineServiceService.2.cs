/*
 * Declares production line lookups: a search that returns query DTOs, and Get overloads that
 * return entities for one id or for a sequence of ids.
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
    public interface IProductLineServiceService
    {
        List<ProductionLineQueryDTO> GetProductLine(SearchParameters searchParameters);

        production_line Get(string productionLineId);

        List<production_line> Get(IEnumerable<string> productionLineIds);
    }
}
