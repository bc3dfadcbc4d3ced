namespace SCM.WMS7.DTO.Api.MaterialCalling
{
    public class MaterialCallingDTO
    {
    }
}
