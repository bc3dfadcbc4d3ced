// Stand-in for the maker's framework (Quantum.USCMService.ServiceContracts), which can't be had: declared from its uses in src/.
namespace Quantum.USCMService.ServiceContracts
{
    public enum FilterDataBaseTableType
    {
        RECEIPT,
        RECEIPT_DETAIL_HISTORY,
        SKU,
    }
}
