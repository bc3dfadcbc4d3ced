namespace SCM.WMS7.DTO.Other.Billing
{
    public class CalcChargeDetailParamDTO
    {
    }
}
