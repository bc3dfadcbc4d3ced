namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Interface
{
    public static class NeedReplacePickDetails
    {
    }
}
