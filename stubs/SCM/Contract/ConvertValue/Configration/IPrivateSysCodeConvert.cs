// Stand-in for another system of the suite (SCM.Contract.ConvertValue.Configration), which can't be had: declared from its uses in src/.
namespace SCM.Contract.ConvertValue.Configration
{
    public interface IPrivateSysCodeConvert
    {
    }
}
