/*
 * Carries just a location template ID string and nothing else.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LocationTemplateQueryDTO
    {
        public string LOC_TEMPLATE_ID { get; set; }
    }
}
