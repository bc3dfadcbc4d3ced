using Quantum.Applications;
using SCM.WMS7.DTO.Api;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 入库业务Sql封装
    /// </summary>
    public interface IInboundSql
    {
        /// <summary>
        /// 构建获取收货预分配数据的基础语法
        /// </summary>
        /// <returns></returns>
        string BuildGetDistributeDetailQueryBaseSql();

        /// <summary>
        /// 构建未预分配已收货且未上架查询的基础Sql
        /// </summary>
        /// <returns></returns>
        string BuildNoDistributedBaseSql();

        /// <summary>
        /// 构建预分配数据完整查询Sql
        /// </summary>
        /// <returns></returns>
        string BuildDistributedBaseSql();

        /// <summary>
        /// 新增收货分配明细之后  更改订单头的已分配摘要sql
        /// </summary>
        void UpdateOrderInfoByAddDetail(string id);

        /// <summary>
        /// 更新理货组sql
        /// </summary>
        /// <returns></returns>
        string UpdateTallyGroupSql();

        /// <summary>
        /// 更新收货明细Udf8：发货方名称
        /// </summary>
        /// <returns>更新收货明细Udf8：发货方名称Sql</returns>
        string UpdateReceiptDetailUdf8Sql();

        /// <summary>
        /// 未传入托盘子表的订单，累加收货入库子表已收货完成托盘数sql
        /// </summary>
        /// <returns></returns>
        string UpdateReceiptDetailPalletizedQtySql();

        /// <summary>
        /// Returns SQL text, like the other builders here; it does not run it.
        /// </summary>
        string UpdateReceiptDetailLpnUdf5Sql();
    }
}
