/*
 * Fifteen naming styles numbered 0 to 14 by position: PascalCase 5, Pascal 11, Snake 12, 驼峰 14.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum NamedMethod
    {
        ToSlave,
        ToMaster,
        From,
        To,
        Title,
        PascalCase,
        Underscore,
        Captain1,
        Captain2,
        OrdinalCode,
        Description,
        Pascal,
        Snake,
        蛇形,
        驼峰,
    }
}
