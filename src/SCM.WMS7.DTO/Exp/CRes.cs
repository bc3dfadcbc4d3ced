namespace SCM.WMS7.DTO.Exp
{
    public static class CRes
    {
    }
}
