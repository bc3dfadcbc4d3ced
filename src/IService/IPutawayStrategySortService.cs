/*
 * Declares search, lookup, create, edit and delete for putaway strategy sort rows, keyed by a
 * strategy id plus a decimal line id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPutawayStrategySortService
    {
        List<putaway_strategy_sort> Search(SearchParameters searchParameters);
        PutawayStrategySortEditDTO GetEditDtoById(string putawayStrategyId, decimal lineId);
        void Create(PutawayStrategySortEditDTO editDto);
        void Edit(PutawayStrategySortEditDTO editDto);
        /// <summary>
        /// Takes one strategy id and several line ids, so it removes lines of a single strategy in
        /// one call.
        /// </summary>
        void Delete(string putawayStrategyId, List<decimal> lineIds);
    }
}
