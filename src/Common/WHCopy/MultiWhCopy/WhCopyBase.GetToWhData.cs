/*
 * Holds the state and helpers shared by warehouse-to-warehouse copies. The constructor stores the
 * source gid and target ids, resolves the source container, and loads the target warehouse configs
 * that match. Subclasses therefore check whList before doing any work. GetToWhData reads target
 * rows by key in batches of 200, or by any expression, through a given target context. LoginUser
 * reads and writes the current user through UserContext, and the copy classes use it for audit
 * stamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 表数据复制抽象类
    /// </summary>
    public class WhCopyBase
    {
        #region 
        protected IWmsWorkContext fromUnity;
        protected IWmsWorkContext toUnity;
        //来源WHGid
        protected string cuttentWhGid;
        //目标WHGid
        protected List<string> toWhIdsList;
        //来源CrudRepositoryBase对象
        protected CrudRepositoryBase crudFrom;
        //所有合法性验证通过的ToWH
        protected List<WHConfigQueryDTO> whList;
        #endregion

        #region 构造函数

        public WhCopyBase(string fromWhGid, List<string> toWhGids)
        {
            cuttentWhGid = fromWhGid;
            toWhIdsList = toWhGids;
            fromUnity = UnityTool.GetUnityContainer(cuttentWhGid);
            // whList can hold fewer entries than toWhGids, since ids with no matching config are
            // dropped.
            whList = GetWhConfigList(toWhGids);
        }

        #region 设置为强制复制
        /// <summary>
        /// 设置为强制复制
        /// </summary>
        public void SetIsForceCopy(bool isForceCopy)
        {
        }
        #endregion

        #endregion

        /// <summary>
        /// 登录用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return UserContext.GetLoginUser();
            }
            set
            {
                UserContext.SetLogicalLoginUser(value, "");
            }
        }

        #region 公共、通用方法


        #region 获取Ioc对象

        /// <summary>
        /// 获取CrudRepository对象(来源)
        /// </summary>
        /// <returns></returns>
        public CrudRepository<T> GetFromCrud<T>() where T : class, new()
        {
            return fromUnity.Resolve<CrudRepository<T>>();
        }
        #endregion

        /// <summary>
        /// 获取目标单据数据
        /// </summary>
        /// <returns></returns>
        protected List<T> GetToWhData<T>(IWmsWorkContext unity, string[] keys, PropertyInfo prop) where T : class, new()
        {
            var result = new List<T>();

            // Null or empty keys return an empty list without resolving a repository.
            if (keys == null || keys.Length == 0)
            {
                return result;
            }
            // One expression builder is reused and reset before each batch.
            var expression = new DefaultLambdaExpression<T>();

            var crud = unity.Resolve<CrudRepository<T>>();

            //keys每次处理200条，最终将数据合并起来
            int itemSize = 200;
            int step = 0;
            while (step < keys.Length)
            {
                // Worked example: 450 keys give sizes 200, 200, 50 while step moves 0→200→400→450
                // and the loop ends.
                int size = (step + itemSize > keys.Length ? keys.Length - step : itemSize);
                var newKeys = new string[size];
                Array.Copy(keys, step, newKeys, 0, size);

                step += size;
                expression.Reset();
                expression.Contains(prop, newKeys);
                // Batch results are appended in order; keys repeated across batches could return a
                // row twice, which callers avoid by passing distinct keys.
                result.AddRange(crud.GetByQuery(expression.GetExpression(), true, false));
            }
            return result;
        }

        /// <summary>
        /// 获取目标单据数据
        /// </summary>
        /// <returns></returns>
        protected List<T> GetToWhData<T>(IWmsWorkContext unity, Expression<Func<T, bool>> exp) where T : class, new()
        {
            var crud = unity.Resolve<CrudRepository<T>>();
            return crud.GetByQuery(exp, true, false);
        }

        /// <summary>
        /// 获取属性
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <returns></returns>
        protected PropertyInfo GetPrpertyInfo<T>(string name)
        {
            // Type.GetProperty matches a public property by exact case and returns null when none
            // exists.
            var prop = typeof(T).GetProperty(name);

            return prop;
        }
        #endregion

        #region 基础数据操作方法
        /// <summary>
        /// 查询WH
        /// </summary>
        public List<WHConfigQueryDTO> GetWhConfigList(List<string> whIdList)
        {
            // All warehouse configs are loaded and then filtered in memory; a config is kept if
            // either its WH_ID or its WH_GID appears in whIdList.
            var whList = CommonMethod.GetWhconfigs().Where(n => whIdList.Contains(n.WH_ID) || whIdList.Contains(n.WH_GID)).ToList();
            return whList;
        }
        #endregion
    }
}
