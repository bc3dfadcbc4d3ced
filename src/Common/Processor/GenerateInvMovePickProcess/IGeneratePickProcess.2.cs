/*
 * Returns processed inv_move_pick_detail records, each keyed to a decimal, from a single
 * parameterless call.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess
{
    public interface IGeneratePickProcess
    {
        /// <summary>
        /// 获取处理后数据
        /// </summary>
        /// <returns></returns>
        Dictionary<inv_move_pick_detail, decimal> GetProcessData();
    }
}
