namespace SCM.WMS7.DTO.Operation.Wave.Enum
{
    public class OmsTransDataDTO
    {
    }
}
