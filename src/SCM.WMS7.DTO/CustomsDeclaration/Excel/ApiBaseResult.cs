/*
 * Result that holds a bool flag and a message string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Excel
{
    public class ApiBaseResult
    {
        public bool flag { get; set; }
        public string msg { get; set; }
    }
}
