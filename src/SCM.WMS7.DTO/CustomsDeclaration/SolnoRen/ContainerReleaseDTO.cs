/*
 * Two container UDF values plus the from and to load status codes.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class ContainerReleaseDTO
    {
        public string CONTAINER_UDF1 { get; set; }
        public string CONTAINER_UDF2 { get; set; }
        public string FROM_CONTAINER_LOAD_STATUS_SC { get; set; }
        public string TO_CONTAINER_LOAD_STATUS_SC { get; set; }
    }
}
