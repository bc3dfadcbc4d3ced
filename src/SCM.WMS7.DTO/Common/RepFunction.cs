namespace SCM.WMS7.DTO.Common
{
    public class RepFunction
    {
        /// <summary>
        /// The replenishment type code (ReplenishmentType) for a task function type id (InvInfoService.87). Nothing in
        /// this tree sets TASK_FUNC_TYPE_ID or shows which task function types map to which replenishment type.
        /// </summary>
        public string DefineReplenishType(string taskFuncTypeId)
        {
            throw new System.NotSupportedException("RepFunction.DefineReplenishType is not in this tree.");
        }
    }
}
