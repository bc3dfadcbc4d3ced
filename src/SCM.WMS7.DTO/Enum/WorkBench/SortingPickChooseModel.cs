/*
 * Names sorting pick modes: by order, pick only, or pick combined with sowing.
 */
namespace SCM.WMS7.DTO.Enum.WorkBench
{
    public enum SortingPickChooseModel
    {
        Order,
        PickAndSowing,
        PickOnly,
        PickThenSowing,
    }
}
