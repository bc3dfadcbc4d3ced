/*
 * Init takes a rule ID and Assign performs the workbench assignment.
 */
namespace SCM.WMS7.Service.Common.Workbench.Assign
{
    /// <summary>
    /// 工作台作业指派执行器
    /// </summary>
    public interface IAssignWorkbenchProcessor
    {
        void Init(string ruleId);
        void Assign();
    }
}
