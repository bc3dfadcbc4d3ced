/*
 * Wraps an object of any type together with a flag string and a decimal OrgVal.
 */
namespace SCM.WMS7.DTO.Mapper
{
    public class KeepOrgValFlagDTO<T>
    {
        public string Flag { get; set; }
        public T Obj { get; set; }
        public decimal OrgVal { get; set; }
    }
}
