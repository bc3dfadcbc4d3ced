namespace SCM.WMS7.DTO.Other.Interval
{
    public class DecimalInterval
    {
    }
}
