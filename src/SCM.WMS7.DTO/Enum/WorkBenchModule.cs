/*
 * Names the workbench modules Putaway, Replenishment and Pick, numbered zero to two.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum WorkBenchModule
    {
        Putaway,
        Replenishment,
        Pick,
    }
}
