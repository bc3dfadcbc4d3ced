namespace SCM.WMS7.DTO.InternalCall.Parameter
{
    public static class CalculatorStockupInfo
    {
    }
}
