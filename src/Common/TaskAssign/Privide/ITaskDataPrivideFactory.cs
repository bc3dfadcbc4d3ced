/*
 * Creates an ITaskDataPrivide either from ITaskAssignRuleData or from a type string.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    /// <summary>
    /// 作业数据提供工厂
    /// </summary>
    public interface ITaskDataPrivideFactory
    {
        ITaskDataPrivide CreatePrivide(ITaskAssignRuleData taskRuleData);

        ITaskDataPrivide CreatePrivide(string type);
    }
}
