namespace SCM.WMS7.DTO.Views
{
    public static class UIConst
    {
    }
}
