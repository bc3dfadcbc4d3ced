/*
 * Declares the putaway strategy contract. It searches strategies, their detail rows and their SQL
 * edit rows, reads one strategy for editing, saves it and deletes strategies by key.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public  interface IPutawayStrategyService
    {
        /// <summary>
        /// Keys arrive as a list of object arrays, and the result is a bool flag.
        /// </summary>
        bool DeletePutawayStrategyById(List<object[]> PutawayStrategyIDs);

        PutawayStrategyEditDTO GetPutawayStrategyEditDTOById(string PutawayStrategyId);

        List<PutawayStrategyQueryDTO> GetPutawayStrategyQueryDTOByParam(SearchParameters seachParameters);

        List<PutawayStrategyDetailQueryDTO> GetPutawayStrategyDetailQueryDTOByParam(SearchParameters seachParameters);

        List<PutawayStrategySqlEditDTO> GetPutawayStrategySqlEditDTOByParam(SearchParameters seachParameters);

        bool SavePutawayStrategy(PutawayStrategyEditDTO PutawayStrategyDto);
    }
}
