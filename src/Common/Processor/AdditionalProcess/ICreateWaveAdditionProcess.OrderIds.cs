using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// 创建波次处理类
    /// </summary>
    public interface ICreateWaveAdditionProcess : ICancelProcessor
    {
        /// <summary>
        /// 模板Id
        /// </summary>
        wave_template Template { get; set; }

        /// <summary>
        /// 订单Id
        /// </summary>
        /// <param name="orderIds"></param>
        void SetOrderIds(List<string> orderIds);

        /// <summary>
        /// 订单id集合
        /// </summary>
        /// <returns></returns>
        List<string> GetProcessOrderIds();
    }
}
