using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.DTO.Other.WorkBench.Extensions
{
    public static class ModuleExtensions
    {
        /// <summary>The workbench module of the same name (Putaway, Replenishment, Pick); null for any other module.</summary>
        public static WorkBenchModule? ToWorkBenName(this Module module)
        {
            return System.Enum.TryParse<WorkBenchModule>(module.ToString(), false, out var workBench) ? workBench : (WorkBenchModule?)null;
        }
    }
}
