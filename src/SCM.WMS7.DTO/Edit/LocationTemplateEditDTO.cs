/*
 * Holds only a location template id.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LocationTemplateEditDTO
    {
        public string LOC_TEMPLATE_ID { get; set; }
    }
}
