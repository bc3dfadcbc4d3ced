using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Remote.Dashboard
{
    /// <summary>
    /// The outbound side of the dashboard service: checks the data the dashboard shows.
    /// </summary>
    public interface IServiceOutBound
    {
        /// <summary>The dashboard data of the owner's bin bound state in the request.</summary>
        object CheckDashboardData(BinBoundRequestDTO request);
    }
}
