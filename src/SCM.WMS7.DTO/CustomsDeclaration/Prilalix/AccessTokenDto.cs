/*
 * Holds one access_token string with a snake_case name.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Prilalix
{
    public class AccessTokenDto
    {
        public string access_token { get; set; }
    }
}
