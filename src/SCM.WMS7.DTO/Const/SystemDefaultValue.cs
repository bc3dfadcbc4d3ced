namespace SCM.WMS7.DTO.Const
{
    public static class SystemDefaultValue
    {
    }
}
