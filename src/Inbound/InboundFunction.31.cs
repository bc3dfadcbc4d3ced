/*
 * Declares, inside the partial InboundFunction service, a delegate type for putaway location
 * checks and a nested enum of putaway limit dimensions. The delegate takes a location code, the
 * putaway detail, the matching rule detail, the SKU, the generated task list, the login user and a
 * session value, and returns a PutawayLocValid result. Any method with that exact signature can be
 * held and invoked through it.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Inbound.IService;
using Quantum.FrameWorkCore.Logger;
using SCM.WMS7.DTO.OutBoundPara;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using Dapper;
using SCM.Contract.Common.AnalysisExpression;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Para;
using SCM.WMS7.Service.WarningInfo.IService;
using SCM.WMS7.DTO.WarningInfo;
using SCM.WMS7.DTO.WebApi.Para;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.QueryPara;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.WebApi.Para.Request;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService, IInboundFunction
    {
        #region 上架方法
        /// <summary>
        /// 上架方法接口
        /// </summary>
        /// <param name="loc">库位</param>
        /// <param name="putawaydetail">上架实体</param>
        /// <param name="item">上架规则实体</param>
        /// <param name="skumodel">sku信息</param>
        /// <param name="generatetaskList">任务列表</param>
        /// <param name="loginUser">当前登录用户</param>
        /// <param name="userssid">session的值</param>
        /// <returns>返回值</returns>
        public delegate PutawayLocValid LocValidateDelegate(string loc, putaway_detail putawaydetail, putaway_rule_detail item, sku skumodel, List<putaway_task_detail> generatetaskList, DTO_LOGIN_USER_INFO loginUser, string userssid);

        /// <summary>
        /// With no access modifier, this nested enum is private to InboundFunction. With no
        /// explicit values, its members take 0 to 3 in declared order, so Size is 0 and Count is 3.
        /// </summary>
        enum PutawayLimitDim
        {
            Size,
            Volume,
            Weight,
            Count
        }
        #endregion
    }
}
