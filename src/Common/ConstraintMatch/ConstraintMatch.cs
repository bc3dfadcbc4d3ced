/*
 * Declares two constraint matchers. IConstraintMatch takes a list of constraint details and then
 * either filters a list of objects against them or tests a single object. IConstraintMatchManager
 * loads details by constraint id or from a list, optionally limited to named tables, and tests a
 * single object.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConditionOperate;

namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    public interface IConstraintMatch
    {
        //设置明细数据
        void SetDetails(List<constraints_detail> details);

        //匹配数据
        List<T> Match<T>(List<T> data) where T : class;

        //是否匹配
        bool IsMatch<T>(T data) where T : class;
    }

    public interface IConstraintMatchManager
    {
        //设置缓存数据
        void SetDetails(string constraintId, IEnumerable<string> limitTables = null);

        //设置缓存数据
        void SetDetails(List<constraints_detail> details, IEnumerable<string> limitTables = null);

        //是否符合
        bool IsMatch<T>(T data) where T : class;
    }
}
