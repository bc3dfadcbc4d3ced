/*
 * Tests whether an object value satisfies a setting given as a string.
 */
namespace SCM.WMS7.Service.Common.ConditionOperate
{
    public interface IConditionOperate
    {
        //是否满足
        bool IsMatch(object val, string setting);
    }
}
