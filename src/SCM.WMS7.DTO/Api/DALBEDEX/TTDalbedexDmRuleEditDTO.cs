namespace SCM.WMS7.DTO.Api.DALBEDEX
{
    public class TTDalbedexDmRuleEditDTO
    {
    }
}
