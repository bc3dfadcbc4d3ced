/*
 * Carries only the PERSON_PRODUCTIVITY_ID key, as text, for a lookup.
 */
namespace SCM.WMS7.DTO.Query
{
    public class PersonProductivityQueryDTO
    {
        public string PERSON_PRODUCTIVITY_ID { get; set; }
    }
}
