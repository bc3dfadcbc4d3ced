/*
 * Declares one method that returns a tip string for a tip data source.
 */
namespace SCM.WMS7.Service.ModuleTip
{
    public interface ITip
    {
        string GetTip(TipDataSource data);
    }

}
