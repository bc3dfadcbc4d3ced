/*
 * Bundles values that are passed along together: the work context, the warehouse being operated,
 * the user and session, step codes, status code entries and a target status. It holds no logic,
 * and each property is a public auto-property with no default, so the reference-typed ones stay
 * null until a caller assigns them.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using SCM.WMS7.DAO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Dictionary;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage.DTO;
using System.Data.SqlClient;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public class ShippingOrderExecuteInfo
    {
        public IWmsWorkContext UnityContainer
        {
            get;
            set;
        }

        /// <summary>
        /// 当前操作的仓库信息
        /// </summary>
        public WHConfigQueryDTO CurrentWareHouse
        {
            get;
            set;
        }

        public DTO_LOGIN_USER_INFO User
        {
            get;
            set;
        }

        public string UserSessionID
        {
            get;
            set;
        }

        /// <summary>
        /// 执行完后还需要用到的操作步骤编码
        /// </summary>
        public Dictionary<string, string> ExecuteOpStepCode
        {
            get;
            set;
        }

        public List<sys_code_detail> ShippingOrderStatusCode
        {
            get;
            set;
        }

        /// <summary>
        /// 更新的出库单状态
        /// </summary>
        public int UpdatedShippingOrderStatus
        {
            get;
            set;
        }
    }
}
