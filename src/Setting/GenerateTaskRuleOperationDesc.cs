/*
 * A public class with no members, so instances carry no data.
 */
namespace SCM.WMS7.Service.Setting
{
    public class GenerateTaskRuleOperationDesc
    {
    }
}
