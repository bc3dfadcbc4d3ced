/*
 * Contract for an extra step in wave creation. Callers set Template and pass order ids through
 * SetOrderIds, then read back the ids to be processed from GetProcessOrderIds. Cancellation comes
 * from ICancelProcessor.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public interface ICreateWaveAdditionProcess : ICancelProcessor
    {
        /// <summary>
        /// 生产订单模板
        /// </summary>
        wave_template Template { get; set; }

        /// <summary>
        /// 设置波次订单
        /// </summary>
        void SetOrderIds(List<string> orderIds);

        /// <summary>
        /// 获取实际处理的订单（过滤了一些不满足条件的订单）
        /// </summary>
        List<string> GetProcessOrderIds();
    }
}
