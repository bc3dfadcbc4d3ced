/*
 * Declares ReplenishmentTaskGroupDTO with no members, so an instance carries no data.
 */
namespace SCM.WMS7.DTO.Query.lppicking
{
    public class ReplenishmentTaskGroupDTO
    {
    }
}
