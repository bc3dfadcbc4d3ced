/*
 * Nests the Y and N flag strings under DictionaryKey.Ynyn.
 */
namespace SCM.WMS7.DTO.UI.Basic
{
    public static class DictionaryKey
    {
        public static class Ynyn
        {
            public const string NO = "N";
            public const string YES = "Y";
        }
    }
}
