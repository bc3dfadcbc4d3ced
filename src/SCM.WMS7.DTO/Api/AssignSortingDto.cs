/*
 * Sorting assignment: a flag, the shipping container and its sorting port.
 */
namespace SCM.WMS7.DTO.Api
{
    public class AssignSortingDto
    {
        public string Flag { get; set; }
        public string ShippingContainerId { get; set; }
        public string SortingPort { get; set; }
    }
}
