/*
 * Declares wave creation, logging, lookup and detail deletion. Init and SetRelateData load state
 * into the instance. CreateLog returns a wave_log that Create accepts as an optional argument, so
 * one log can be made first and then passed into creation. SetLogData takes queryCount and
 * genCount as decimals.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 波次服务接口 
    /// </summary>
    public interface IWaveService
    {
        /// <summary>
        /// 获取一个值，该值表示波次状态是否被重新加载
        /// </summary>
        bool IsReloadStatus { get; }

        /// <summary>
        /// 设置波次相关数据对象 
        /// </summary>
        /// <param name="waveRelatedData">波次相关数据对象</param>
        void SetRelateData(IWaveRelatedData waveRelatedData);

        /// <summary>
        /// 创建波次日志 
        /// </summary>
        /// <param name="templateId">波次模板id</param>
        wave_log CreateLog(string templateId);

        void SetLogData(decimal queryCount, decimal genCount);

        /// <summary>
        /// 设置UDF值的类操作实例（临时处理） 
        /// </summary>
        /// <param name="udfValue">UDF值的类操作实例</param>
        void SetWaveUdfValue(wave udfValue);

        /// <summary>
        /// 创建波次及其明细 
        /// </summary>
        /// <param name="templateId">波次模板id</param>
        /// <param name="shippingOrderIds">出库单明细id集合</param>
        /// <param name="log">波次日志</param>
        void Create(string templateId, List<string> shippingOrderIds, wave_log log = null);

        /// <summary>
        /// 获取波次
        /// </summary>
        wave GetOrder();

        /// <summary>
        /// isDeleteWave defaults to true, so a call that gives only a wave id and a shipping order
        /// id passes true.
        /// </summary>
        void DeleteDetail(string waveId, string shippingOrderId, bool isDeleteWave = true);

        void Init(string waveId);

        void CheckExist();

        /// <summary>
        /// Takes a QueryModel and returns only ids, whereas SearchWaves takes SearchParameters plus
        /// a raw sqlWhere string and returns the wave entities.
        /// </summary>
        List<string> SearcWaveIds(QueryModel search);
        List<wave> SearchWaves(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search, string sqlWhere);


        /// <summary>
        /// These two return wave ids from a QueryModel, as SearcWaveIds does, but the search is
        /// over stockup details.
        /// </summary>
        List<string> SearchStockupDetailWaveIds(QueryModel search);
        List<string> SearchVStockupDetailWaveIds(QueryModel search);
    }
}
