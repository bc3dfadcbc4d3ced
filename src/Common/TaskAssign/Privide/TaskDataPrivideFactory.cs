using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    public partial class TaskDataPrivideFactory : ITaskDataPrivideFactory
    {
        Quantum.Framework.IWmsWorkContext unity;
        public TaskDataPrivideFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public ITaskDataPrivide CreatePrivide(ITaskAssignRuleData taskRuleData)
        {
            // If there is no rule, an empty provider is returned instead of one picked by
            // TASK_ASSIGN_TYPE.
            if (taskRuleData.GetRule() == null)
                return this.CreateEmptyPrivide(unity); ;
            return CreatePrivide(taskRuleData.GetRule().TASK_ASSIGN_TYPE);
        }
    }
}
