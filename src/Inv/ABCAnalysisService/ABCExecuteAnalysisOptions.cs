namespace SCM.WMS7.Service.Inv.ABCAnalysisService
{
    public class ABCExecuteAnalysisOptions
    {
    }
}
