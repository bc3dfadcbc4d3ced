/*
 * One constraint column: its name, type and value, all held as strings.
 */
namespace SCM.WMS7.DTO.InvEx
{
    public class ConstraintField
    {
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public string FieldValue { get; set; }
    }
}
