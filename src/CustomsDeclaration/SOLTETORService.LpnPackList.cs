/*
 * Merges the queued LPN packing queries into one statement, runs it, and appends the pack_detail
 * rows to listlpnpack, so lpnpacksqls must be filled first.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        /// <summary>
        /// LPN装箱
        /// </summary>
        public void excuteSQLLPNPackList()
        {
            // UNION ALL keeps duplicate rows, and every fragment must return matching columns.
            string sql = string.Join(" UNION ALL ", lpnpacksqls);
            LogEx.LogInfo("执行SQL:" + sql);
            var lstdata = _repo.SqlQuery<pack_detail>(sql, null);
            // Rows are appended, not replaced, so a repeat call adds them again.
            listlpnpack.AddRange(lstdata);
        }
    }
}
