namespace SCM.WMS7.DTO.Common
{
    public class RepFunction
    {
        /// <summary>
        /// The replenishment type code (ReplenishmentType) for a task function type id (InvInfoService.87). A
        /// replenishment made for no task function (a template's or a location's replenishment: nothing in this tree
        /// sets TASK_FUNC_TYPE_ID) is none of the putaway types and is stored without one. Which task function types
        /// make a putaway or re-putaway replenishment is shown nowhere in this tree: such an id is refused.
        /// </summary>
        public string DefineReplenishType(string taskFuncTypeId)
        {
            if (string.IsNullOrEmpty(taskFuncTypeId))
            {
                return null;
            }
            throw new System.NotSupportedException("RepFunction.DefineReplenishType is not in this tree.");
        }
    }
}
