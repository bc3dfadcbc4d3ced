namespace SCM.WMS7.Service.VAS
{
    public static class VerifyFields
    {
    }
}
