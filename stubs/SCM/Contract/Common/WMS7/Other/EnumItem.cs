// Stand-in for another system of the suite (SCM.Contract.Common.WMS7.Other), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Common.WMS7.Other
{
    public class EnumItem
    {
        public string Code { get; set; }
        public int Value { get; set; }
        public string Descprtion { get; set; }
    }
}
