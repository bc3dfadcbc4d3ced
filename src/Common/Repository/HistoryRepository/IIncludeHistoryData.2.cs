/*
 * Switches between history data and hot data through two parameterless calls.
 */
namespace SCM.WMS7.Service.Common.Repository.HistoryRepository
{
    public interface IIncludeHistoryData
    {
        void SwitchToHistory();
        void SwitchHotData();
    }
}
