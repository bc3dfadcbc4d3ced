namespace SCM.WMS7.DTO.Other
{
    /// <summary>A field that failed validation and why.</summary>
    public class FieldValidator
    {
        public string Field { get; set; }
        public string ErrorMessage { get; set; }
    }
}
