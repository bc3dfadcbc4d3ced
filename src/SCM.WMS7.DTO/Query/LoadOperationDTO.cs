/*
 * Carries only an owner ID for a load operation.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LoadOperationDTO
    {
        public string OWNER_ID { get; set; }
    }
}
