/*
 * Holds an apportion id and an apportion status, both strings that default to null.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Sony
{
    public class ApportionManagementQueryDTO
    {
        public string APPORTION_ID { get; set; }
        public string APPORTION_STATUS { get; set; }
    }
}
