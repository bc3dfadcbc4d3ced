/*
 * Nests flag constants under UIConst, read as UIConst.YnYesOrNo.Y and UIConst.YnYesOrNo.N.
 */
namespace SCM.WMS7.DTO.Views
{
    public static class UIConst
    {
        /// <summary>The Y/N flag values.</summary>
        public static class YnYesOrNo
        {
            public const string Y = "Y";
            public const string N = "N";
        }
    }
}
