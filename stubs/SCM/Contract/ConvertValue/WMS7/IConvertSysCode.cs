// Stand-in for another system of the suite (SCM.Contract.ConvertValue.WMS7), which can't be had: declared from its uses in src/.
namespace SCM.Contract.ConvertValue.WMS7
{
    public interface IConvertSysCode
    {
    }
}
