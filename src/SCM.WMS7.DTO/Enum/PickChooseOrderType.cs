/*
 * NonCartOrder is 0 and the default; 波次单 is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PickChooseOrderType
    {
        NonCartOrder,
        波次单,
    }
}
