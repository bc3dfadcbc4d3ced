namespace SCM.WMS7.Service.CustomsDeclaration.Tools
{
    public static class UnityTool
    {
    }
}
