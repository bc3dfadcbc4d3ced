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

        /// <summary>The task provider of the task type (the AssignType codes the assignment is started with): wave pick tasks or count tasks; the empty provider for any other type.</summary>
        public ITaskDataPrivide CreatePrivide(string type)
        {
            if (type == SCM.WMS7.DTO.Enum.AssignType.Wave.Code())
            {
                return unity.Resolve<WavePickTaskDataPrivide>();
            }
            if (type == SCM.WMS7.DTO.Enum.AssignType.InvCount.Code())
            {
                return unity.Resolve<InvCountTaskDataPrivide>();
            }
            return CreateEmptyPrivide(unity);
        }

        /// <summary>The provider with no tasks.</summary>
        private ITaskDataPrivide CreateEmptyPrivide(Quantum.Framework.IWmsWorkContext unity)
        {
            return new EmptyTaskDataPrivide();
        }
    }
}
