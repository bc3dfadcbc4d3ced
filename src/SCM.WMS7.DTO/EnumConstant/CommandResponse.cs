namespace SCM.WMS7.DTO.EnumConstant
{
    public class CommandResponse
    {
        public int ReturnCode { get; set; }
    }
}
