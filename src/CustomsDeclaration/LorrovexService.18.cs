/*
 * Holds the state the revoke methods share: cached lists of packing plans, order details and plan
 * and actual details that they search and edit in place, a repository for deletes, and a running
 * quantity.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Core.Utils;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Contract;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.BodyForm;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OmsType;
using SCM.WMS7.DTO.TmsType;
using SCM.WMS7.Model;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        #region 全局变量
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Each revoke method resets this to 0, and only RevokeOrder adds to it: the plan quantity
        /// it hands back to order lines.
        /// </summary>
        private decimal? _processQty;
        #endregion

        public List<tally_work_packing_plan> TallyWorkPackingPlans { get; }
        public List<tally_work_order_detail> TallyWorkOrderDetails { get; }
        public List<tally_packing_actual_detail> TallyPackingActualDetails { get; }
        public List<tally_packing_plan_detail> TallyPackingPlanDetails { get; }
        private List<tally_work_packing_plan> _packingPlans;
    }
}
