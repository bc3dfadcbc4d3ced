namespace SCM.WMS7.DTO.UI.Basic
{
    public static class DictionaryKey
    {
    }
}
