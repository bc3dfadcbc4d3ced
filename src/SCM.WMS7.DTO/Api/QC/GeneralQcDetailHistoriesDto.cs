namespace SCM.WMS7.DTO.Api.QC
{
    public class GeneralQcDetailHistoriesDto
    {
    }
}
