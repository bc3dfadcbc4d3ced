namespace SCM.WMS7.Model.WhKPIData
{
    public interface IWhKPIData
    {
    }
}
