using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 工作波次
    /// </summary>
    public interface IWaveService
    {
        /// <summary>
        /// 重载工作波次
        /// </summary>
        bool IsReloadStatus { get; }
        /// <summary>
        /// 创建日志
        /// </summary>
        /// <param name="templateId">工作波次模板id</param>
        /// <returns>波次日志</returns>
        wave_log CreateLog(string templateId);
        /// <summary>
        /// 设置关联数据
        /// </summary>
        /// <param name="waveRelatedData">聚合根</param>
        void SetRelateData(IWaveRelatedData waveRelatedData);
        /// <summary>
        /// 设置日志数据
        /// </summary>
        /// <param name="queryCount">查询数量</param>
        /// <param name="genCount">创建数量</param>
        void SetLogData(decimal queryCount, decimal genCount);
        /// <summary>
        /// 更新工作波次至新值
        /// </summary>
        /// <param name="udfValue">新值</param>
        void SetWaveUdfValue(wave udfValue);
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="templateId">模板ID</param>
        /// <param name="shippingOrderIds">待添加的出库订单ID列表</param>
        string Create(string templateId, List<string> shippingOrderIds,wave_log log=null);
        /// <summary>
        /// 获取聚合根
        /// </summary>
        /// <returns>工作波次</returns>
        wave GetOrder();
        /// <summary>
        /// 只删除明细
        /// </summary>
        /// <param name="waveId">工作波次ID</param>
        /// <param name="shippingOrderId">出库订单ID</param>
        /// <param name="isDeleteWave">是否删除工作波次，true时删除主表，false不删除主表</param>
        void DeleteDetail(string waveId, string shippingOrderId,bool isDeleteWave=true);
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="waveId">工作波次ID</param>
        void Init(string waveId);
        /// <summary>
        /// 工作波次检查
        /// </summary>
        void CheckExist();
        /// <summary>
        /// 查询工作波次id
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearcWaveIds(QueryModel search);
        /// <summary>
        /// 查询工作波次
        /// </summary>
        /// <param name="search"></param>
        /// <param name="sqlWhere"></param>
        /// <returns></returns>
        List<wave> SearchWaves(SearchParameters search, string sqlWhere);
        /// <summary>
        /// 查询vas需求备货波次ids
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchStockupDetailWaveIds(QueryModel search);
        /// <summary>
        /// 查询vas需求备货波次ids
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchVStockupDetailWaveIds(QueryModel search);
    }
}
