/*
 * Pairs any object with a non-nullable decimal value that defaults to 0.
 */
namespace SCM.WMS7.DTO.Api
{
    public class KeepOrgValDTO<T>
    {
        public T Obj { get; set; }
        public decimal OrgVal { get; set; }
    }
}
