/*
 * Declares an empty partial section of the transfer service class and a plain settings class for
 * inventory transfers. The settings only carry values, so any effect they have depends on the code
 * that reads them.
 */
using Quantum.Framework.DTO.CommonDTO;
using Quantum.Framework.DTO.DataSource;
using Quantum.Framework.Infrastructure.Language;
using Quantum.Service;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferService : IIInvOtransferService
    {
    }

    /// <summary>
    /// If a caller sets nothing, both flags start false and AssignInvs starts null rather than as
    /// an empty list.
    /// </summary>
    public class InvOTransferOptions
    {
        /// <summary>
        /// 是否不检查保存后的库存数据
        /// </summary>
        public bool IsNotCheckSaveOwnerSku { get; set; }

        /// <summary>
        /// 指定所分配的库存对象
        /// </summary>
        /// <value>The assign invs.</value>
        public List<vinventory> AssignInvs { get; set; }
        /// <summary>
        /// 是否按整单分配
        /// </summary>
        /// <value>The is whole order allocated.</value>
        public bool IsWholeOrderAllocated { get; set; }
    }
}
