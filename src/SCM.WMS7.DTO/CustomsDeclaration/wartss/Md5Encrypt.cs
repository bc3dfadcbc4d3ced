namespace SCM.WMS7.DTO.CustomsDeclaration.wartss
{
    public static class Md5Encrypt
    {
    }
}
