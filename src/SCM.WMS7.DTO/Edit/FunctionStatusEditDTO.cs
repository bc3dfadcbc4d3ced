namespace SCM.WMS7.DTO.Edit
{
    public class FunctionStatusEditDTO
    {
        public string FUNCTION_ID { get; set; }
    }
}
