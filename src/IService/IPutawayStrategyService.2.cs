/*
 * Declares putaway strategy operations: delete, fetch and save a strategy, and list strategies,
 * their details and their SQL edit DTOs by search parameters.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
   public interface IPutawayStrategyService
    {
        /// <summary>
        /// Keys arrive as object arrays, one per strategy, and the bool gives one overall outcome.
        /// </summary>
        bool DeletePutawayStrategyById(List<object[]> PutawayStrategyIDs);
        PutawayStrategyEditDTO GetPutawayStrategyEditDTOById(string PutawayStrategyId);
        List<PutawayStrategyQueryDTO> GetPutawayStrategyQueryDTOByParam(SearchParameters seachParameters);
        List<PutawayStrategyDetailQueryDTO> GetPutawayStrategyDetailQueryDTOByParam(SearchParameters seachParameters);
        List<PutawayStrategySqlEditDTO> GetPutawayStrategySqlEditDTOByParam(SearchParameters seachParameters);
        bool SavePutawayStrategy(PutawayStrategyEditDTO PutawayStrategyDto);
    }
}
