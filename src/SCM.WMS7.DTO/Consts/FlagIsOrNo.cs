namespace SCM.WMS7.DTO.Consts
{
    public static class FlagIsOrNo
    {
    }
}
