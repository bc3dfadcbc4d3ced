namespace SCM.WMS7.DTO.CustomsDeclaration.QUALADOR
{
    public static class YOrN
    {
    }
}
