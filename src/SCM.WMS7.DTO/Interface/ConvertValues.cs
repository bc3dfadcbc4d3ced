namespace SCM.WMS7.DTO.Interface
{
    public static class ConvertValues
    {
    }
}
