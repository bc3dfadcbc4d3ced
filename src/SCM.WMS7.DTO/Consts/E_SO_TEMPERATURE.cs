namespace SCM.WMS7.DTO.Consts
{
    public static class E_SO_TEMPERATURE
    {
    }
}
