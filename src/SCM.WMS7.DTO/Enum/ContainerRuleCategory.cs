/*
 * A three-member enum numbered by position: 货位组 is 0, 客户 is 1, 区域 is 2.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ContainerRuleCategory
    {
        货位组,
        客户,
        区域,
    }
}
