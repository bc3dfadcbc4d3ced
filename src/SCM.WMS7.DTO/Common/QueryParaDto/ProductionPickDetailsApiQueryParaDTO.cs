namespace SCM.WMS7.DTO.Common.QueryParaDto
{
    public class ProductionPickDetailsApiQueryParaDTO
    {
    }
}
