namespace SCM.WMS7.DTO.Inv
{
    public static class CommonGlobalConstant
    {
    }
}
