namespace SCM.WMS7.DTO.Other.Options
{
    public class CustomizedProcOptions
    {
    }
}
