namespace SCM.WMS7.DTO.Import
{
    public static class StringField
    {
    }
}
