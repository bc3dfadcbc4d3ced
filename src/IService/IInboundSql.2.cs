/*
 * Declares builders that return SQL text as strings for inbound distribute detail queries and
 * receipt-detail updates. It also declares one void method that updates order info by an id.
 */
namespace SCM.WMS7.Service.IService
{
    public interface IInboundSql
    {
        string BuildGetDistributeDetailQueryBaseSql();

        string BuildNoDistributedBaseSql();

        string BuildDistributedBaseSql();

        void UpdateOrderInfoByAddDetail(string id);

        string UpdateTallyGroupSql();

        string UpdateReceiptDetailUdf8Sql();

        string UpdateReceiptDetailPalletizedQtySql();

        string UpdateReceiptDetailLpnUdf5Sql();
    }
}
