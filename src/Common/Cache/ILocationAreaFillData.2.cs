/*
 * Loads area records for a batch of area ids. By the parameter comment, a non-empty areas list is
 * used in place of a database query.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocationAreaFillData
    {
        /// <summary>
        /// 填充库区数据
        /// </summary>
        /// <param name="areaIds">库区ID的集合</param>
        /// <param name="areas">若有库区数据，且不为空则不重复查询数据库</param>
        void Fill(List<string> areaIds, List<area> areas = null);
    }
}
