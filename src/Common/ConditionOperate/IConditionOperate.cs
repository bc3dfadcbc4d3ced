/*
 * IsMatch tests an untyped value against a setting string and returns a bool.
 */
namespace SCM.WMS7.Service.Common.ConditionOperate
{
    public interface IConditionOperate
    {
        bool IsMatch(object val,string setting);
    }
}
