/*
 * Holds a user's ID, name and department as plain strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Dorletix
{
    public class EmployDto
    {
        public string DEPARTMENT { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
