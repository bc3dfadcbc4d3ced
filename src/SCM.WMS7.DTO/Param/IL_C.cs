namespace SCM.WMS7.DTO.Param
{
    public static class IL_C
    {
    }
}
