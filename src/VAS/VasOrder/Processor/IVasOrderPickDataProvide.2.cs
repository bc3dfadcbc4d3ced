/*
 * Receives the vas pick detail rows for a pick, passed in as a list through SetProcessData.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderPickDataProvide
    {
        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="picks"></param>
        void SetProcessData(List<vas_pick_detail> picks);
    }
}
