namespace SCM.WMS7.DTO.AutoMapper
{
    public static class ConRegister
    {
    }
}
