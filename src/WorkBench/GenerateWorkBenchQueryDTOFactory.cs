/*
 * Maps a WorkBenchModule to its query and edit DTO types: the query type is found by naming
 * convention, and the edit type comes from a fixed switch.
 */
using System;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WorkBench;
using SCM.WMS7.DTO.Other.WorkBench;
using SCM.WMS7.DTO.Other.WorkBench.QueryDTO;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.WorkBench
{
    public class GenerateWorkBenchQueryDTOFactory
    {
        public static Type GetQueryDTOType(WorkBenchModule workBenchModule)
        {
            // The query DTO type is "<module code>WorkBenchConfigDTO" in WorkBenchConfigBaseDTO's
            // namespace.
            return CommonMethod.GetType<WorkBenchConfigBaseDTO>(workBenchModule.Code(), "", "WorkBenchConfigDTO");
        }

        public static Type GetEditDTOType(WorkBenchModule workBenchModule)
        {
            // Only Putaway, Replenishment and Pick have edit types, and Pick uses the sorting DTO.
            // Any other module returns null, which callers must handle.
            switch (workBenchModule)
            {
                case WorkBenchModule.Putaway:
                    return typeof(PutawayWorkBenchConfigEditDTO);
                case WorkBenchModule.Replenishment:
                    return typeof(ReplenishmentWorkBenchConfigEditDTO);
                case WorkBenchModule.Pick:
                    return typeof(SortingWorkBenchConfigEditDTO);
                default:
                    return null;


            }
        }
    }
}
