/*
 * Names five wave-template filter operators, valued zero through four by declaration order.
 */
namespace SCM.WMS7.DTO.Query.WMS
{
    public enum Enum_WaveTemplateFilterOperator
    {
        sdiff,
        ediff,
        plus,
        reduce,
        infewminute,
    }
}
