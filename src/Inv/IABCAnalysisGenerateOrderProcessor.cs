/*
 * Declares a processor that generates and returns an abc_analysis record.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv
{
    public interface IABCAnalysisGenerateOrderProcessor
    {
        abc_analysis GenerateData();
    }
}
