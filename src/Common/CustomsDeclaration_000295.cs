namespace SCM.WMS7.Service.Common
{
    public static class CustomsDeclaration_000295
    {
    }
}
