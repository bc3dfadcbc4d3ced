namespace SCM.WMS7.DTO.ApiDataDTO
{
    public class OpenApiRequest
    {
    }
}
