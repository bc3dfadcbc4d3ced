/*
 * Values follow declaration order, so Greater is 0 and the default, and Range is 4.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum CalculationOperator
    {
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Range,
    }
}
