/*
 * Workstation assignment in two calls: Init takes a rule id, and Assign takes no arguments.
 */
namespace SCM.WMS7.Service.Common.Workbench.Assign
{
    public interface IAssignWorkbenchProcessor
    {
        void Init(string ruleId);

        void Assign();
    }
}
