namespace SCM.WMS7.Service.WebUI.Input
{
    public static class UdfDisplayForEditSet
    {
    }
}
