/*
 * Pairs two binding-container DTOs, one with values to save and one with search criteria.
 */
using SCM.WMS7.DTO.Edit;
namespace SCM.WMS7.DTO.Api
{
    public class BatchShippingPickBindingContainerDTO
    {
        public ShippingPickBindingContainerDTO SaveDto { get; set; }
        public ShippingPickBindingContainerDTO SearchDto { get; set; }
    }
}
