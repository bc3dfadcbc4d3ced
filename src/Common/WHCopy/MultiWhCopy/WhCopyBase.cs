/*
 * Holds the state shared by the multi-warehouse copiers: the source warehouse ID, the target
 * warehouse IDs, a work context for the source warehouse and the configurations of the target
 * warehouses. The constructor resolves the context and configurations from the IDs given, so
 * derived classes can use fromUnity and whList at once. LoginUser reads and sets the user held in
 * the user session.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using System.Linq;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using System.Reflection;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 交接数据到其他仓库
    /// </summary>
    public class WhCopyBase
    {
        #region 内部變量
        /// <summary>
        /// Set in the constructor from the source warehouse ID.
        /// </summary>
        protected IWmsWorkContext fromUnity;
        protected IWmsWorkContext toUnity;
        protected string cuttentWhGid;
        protected List<string> toWhIdsList;
        /// <summary>
        /// Repository for the source warehouse.
        /// </summary>
        protected CrudRepositoryBase crudFrom;
        protected List<WHConfigQueryDTO> whList;
        #endregion

        public WhCopyBase(string fromWhGid, List<string> toWhGids)
        {
            this.cuttentWhGid = fromWhGid;
            this.toWhIdsList = toWhGids;

            this.fromUnity = UnityTool.GetUnityContainer(this.cuttentWhGid);
            whList = this.GetWhConfigList(toWhGids);
        }

        public void SetIsForceCopy(bool isForceCopy)
        {
        }

        public Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            }

            set
            {
                Quantum.FrameWorkCore.UserSession.UserContext.SetLogicalLoginUser(value, "");
            }
        }
        protected PropertyInfo GetPrpertyInfo<T>(string name)
        {
            return typeof(T).GetProperty(name);
        }

        /// <summary>
        /// 获得交接仓库信息
        /// </summary>
        public List<WHConfigQueryDTO> GetWhConfigList(List<string> whIdList)
        {
            // A target may be given by WH_ID or WH_GID; a configuration matching either is kept,
            // so one list may mix both kinds. An empty list yields no configurations.
            return CommonMethod.GetWhconfigs().Where(n => (whIdList).Contains(n.WH_ID) || (whIdList).Contains(n.WH_GID)).ToList();
        }

    }
}
