namespace SCM.WMS7.DTO.ConvertValue.Utility
{
    public class MapField
    {
    }
}
