/*
 * Base for status bars: a subclass supplies GetProcess, which loads the status rows for a key, and
 * Build(object), which turns one row into an entry of type T. The public Build reloads the
 * status-code dictionary for the code type given at construction, then maps each row in the order
 * GetProcess returns. GetStatus reads that dictionary, so it works only after the public Build has
 * loaded it.
 */
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.Service.Common;

using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.StatusBarBuilder
{
    public abstract class StatusBarBuilder<T>
    {
        /// <summary>
        /// 状态码
        /// </summary>
        private string _sysCodeType;
        /// <summary>
        /// 仓储
        /// </summary>
        protected CrudRepositoryBase _repo;
        /// <summary>
        /// 获取状态字典
        /// </summary>
        private Dictionary<string, string> _sysCodeDic;

        private IWmsWorkContext _unity;

        /// <summary>
        /// 获取状态进程
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <returns></returns>
        protected abstract IList GetProcess(params object[] keyValue);

        /// <summary>
        /// 构建状态
        /// </summary>
        /// <param name="process">进程</param>
        /// <returns></returns>
        protected abstract T Build(object process);

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="factory">数据库上下文工厂</param>
        /// <param name="unity">上下文</param>
        /// <param name="sysCodeType">状态码</param>
        public StatusBarBuilder(Quantum.FrameWorkCore.EFEx.DbContextFactory<scmwmsContext> factory,
            IWmsWorkContext unity, string sysCodeType)
        {
            _sysCodeType = sysCodeType;
            // Each builder makes its own repository from the factory; subclasses query their
            // status rows through it.
            _repo = new CrudRepositoryBase(factory);
            _unity = unity;
        }

        /// <summary>
        /// 构建StatusBarParaDTO
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public List<T> Build(params object[] keyValue)
        {
            List<T> statusBarList = new List<T>();
            // Reloaded on every call before any row is built, because GetStatus depends on it;
            // this happens even when no key is given.
            _sysCodeDic = GetSysCodeDic();

            // Null or empty keys give an empty list without querying rows, which lets GetProcess
            // read keyValue[0] without a check.
            if (keyValue != null && keyValue.Length > 0)
            {
                IList processList = GetProcess(keyValue);
                foreach (var process in processList)
                {
                    // process is typed object, so this call binds to the abstract per-row Build
                    // rather than to this method.
                    statusBarList.Add(Build(process));
                }
            }
            return statusBarList;
        }

        /// <summary>
        /// 获取status的字面解释
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        protected string GetStatus(string status, string statusName)
        {
            // The dictionary label wins; a code absent from it falls back to the row's own
            // STATUS_NAME, so a status "20" shows its configured label if the dictionary has one
            // and the stored name otherwise.
            if (!_sysCodeDic.ContainsKey(status))
            {
                return statusName;
            }
            return _sysCodeDic[status];
        }



        /// <summary>
        /// 获取状态码字典
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetSysCodeDic()
        {
            return CommonMethod.GetSysCodeDictonary(_sysCodeType, _unity);
        }
    }
}
