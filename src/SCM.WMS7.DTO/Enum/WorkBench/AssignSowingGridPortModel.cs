/*
 * Declares a sowing grid port assignment model with the single member ByOrder.
 */
namespace SCM.WMS7.DTO.Enum.WorkBench
{
    public enum AssignSowingGridPortModel
    {
        ByOrder,
    }
}
