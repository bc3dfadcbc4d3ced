/*
 * Confirms one quality-inspection notice. Init stores the notice id, and ConfirmAsPossible then
 * loads the notice and requires it to be in status "10". It finds inventory rows that match the
 * notice, releases their holds, and reloads those rows. It then moves their available quantity to
 * the opposite SKU property and sets the notice and its details to status "20". The notice,
 * inventory list and details live in fields shared by the steps, so the steps must run in the
 * order shown. The unhold step commits separately, before the transfer-and-status step, which
 * resets pending changes and rethrows on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Workbench;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public class QualityConfirmAppService : AppServiceBase
    {
        #region 构造方法
        public QualityConfirmAppService(IWmsWorkContext unity, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            skuStatue = new List<string>() { "OK", "QC" };
            repo = unity.Resolve<CrudRepositoryBase>();
            this.unity = unity;
            this.unitOfWork = unitOfWork;
        }
        #endregion

        #region 变量和属性

        private List<string> skuStatue;
        DTO_LOGIN_USER_INFO _user;
        private IWmsWorkContext unity;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;
        protected CrudRepositoryBase repo;
        /// <summary>
        /// Inventory rows matched by GetVinv; each call replaces the whole list.
        /// </summary>
        private List<vinventory> invs;
        /// <summary>
        /// Loaded by GetOrder from id; may be null, which CheckOrders rejects.
        /// </summary>
        private tt_dalbedex_quality order;
        private List<tt_dalbedex_quality_detail> details;
        /// <summary>
        /// Set by Init; Init must be called before ConfirmAsPossible, since every lookup uses this
        /// id.
        /// </summary>
        private string id;

        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // The login user is fetched once per service instance and then reused.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();

                }

                return _user;
            }
        }
        #endregion


        public void Init(string id)
        {
            this.id = id;
        }

        /// <summary>
        ///  确认品质质检通知单
        /// </summary>
        public void ConfirmAsPossible()
        {
            // GetOrder must come first because the checks and the inventory query all read order.
            // ResetVinv reloads after UnHold so Transfer reads the quantities as they stand after
            // the release.
            GetOrder();
            CheckOrders();
            GetVinv();
            CheckInvs();
            GetOrderDetails();
            UnHold();
            ResetVinv();
            Confirm();
        }
        protected void UnHold()
        {
            var qService = unity.Resolve<IYLYNQualityService>();
            var invService = unity.Resolve<InvFunction>();
            // Every unhold in the loop runs between ProhibitCommit and ResetCommit, followed by
            // one Commit call.
            UnitOfWorkWrap.ProhibitCommit();
            // One 14-digit timestamp per run is used as HOLD_IDENTITY for every row released in
            // this pass.
            var time = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Only rows with a positive hold are touched, and each one releases its entire
            // HOLD_QTY.
            foreach (var item in invs.Where(a => a.HOLD_QTY > 0).ToList())
            {
                var invHoldString = WmsAutoMapper.Mapper.Map<vinventory, DTO.Edit.InvHoldEditDTO>(item);
                invHoldString.UNHOLD_QTY = item.HOLD_QTY;
                invHoldString.HOLD_IDENTITY = time;
                invService.ExecuteInvUnHold(unity, unitOfWork, invHoldString, LoginUser.UserID,true);
            }
            UnitOfWorkWrap.ResetCommit();
            AppServiceCommon.Commit(this);
        }
        protected void Confirm()
        {
            var qService = unity.Resolve<IYLYNQualityService>();
          
            // On failure, pending changes are reset and the exception is logged and
            // rethrown. The unhold already committed in UnHold stays.
            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                Transfer();
                var editModel = WmsAutoMapper.Mapper.Map<tt_dalbedex_quality, DTO.Edit.QualityEditDTO>(order);
                // Status "20" is written to the notice and to each detail. Because CheckOrders
                // accepts only "10", a confirmed notice cannot be confirmed again.
                editModel.ORDER_STATUS_SC = "20";
                qService.Edit(editModel);
                foreach(var detail in details)
                {
                    var editModel2 = WmsAutoMapper.Mapper.Map<tt_dalbedex_quality_detail, DTO.Edit.QualityDetailEditDTO>(detail);     
                    editModel2.ORDER_STATUS_SC = "20";
                    qService.EditDetail(editModel2);
                }
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
            }
            catch (Exception ex)
            {
                UnitOfWorkWrap.Reset();
                LogEx.LogInfo("QualityAppService.Create:"+ex.JsonSerializer(false));
                throw;
            }
        }
        protected void ResetVinv()
        {
            GetVinv();
        }
        protected void GetVinv()
        {
            // The search property is chosen by quality status: "10" searches OK stock, and any
            // other value searches QC stock. Transfer uses the reverse mapping.
            string skupro = order.QUALITY_STATUS_SC == "10" ? "OK" : "QC";
            List<vinventory> invs = new List<vinventory>();
            //这边查库存
            foreach (var a in repo.GetByQuery<vinventory>(p=>p.SKU_ID==order.SKU_ID&&p.LOT_ATTR01==order.FACTORY&&p.LOT_ATTR02==order.PRODUCTION_TEAM&&p.LOT_ATTR03==order.MACHINE_NUMBER&&p.PRODUCE_DATE==order.PRODUCE_DATE&&(p.AVAILABLE_QTY>0||p.HOLD_QTY>0)&&p.SKU_PROPERTY==skupro,true,true))
            {
                // A row is kept only if LOT_ATTR06 and LOT_ATTR07 both parse as dates and that
                // range overlaps the notice's START_DATE..END_DATE. For example, a lot covering
                // days 3–8 overlaps a notice covering days 5–10. Rows with missing or unparsable
                // dates are dropped without error.
                if (!String.IsNullOrEmpty(a.LOT_ATTR06) && DateTime.TryParse(a.LOT_ATTR06, out var d1) && !String.IsNullOrEmpty(a.LOT_ATTR07) && DateTime.TryParse(a.LOT_ATTR07, out var d2))
                {
                    if (d1<=order.END_DATE && order.START_DATE <= d2)
                    {

                        invs.Add(a);
                    }
                    
                }

            }
            this.invs = invs;
        }
        protected void Transfer()
        {

            // When the status is "10", OK stock found by GetVinv moves to QC. Otherwise, QC stock
            // moves to OK.
            var skupro = order.QUALITY_STATUS_SC == "10" ? "QC" : "OK";

            List<DTO.Edit.InvTransferDetailEditDTO> details = new List<DTO.Edit.InvTransferDetailEditDTO>();
            foreach (var a in invs)
            {
                var fromInv = WmsAutoMapper.Mapper.Map<vinventory, DTO.Query.InvQueryDTO>(a);
                var detail = new DTO.Edit.InvTransferDetailEditDTO();

                // The same mapped row fills the FROM_ fields, then, after its SKU_PROPERTY is
                // switched, the TO_ fields. Source and target therefore differ only in SKU
                // property.
                detail = CommonMethod.MapData(fromInv, detail, null, savetype: "FROM_");
                fromInv.SKU_PROPERTY = skupro;
                detail = CommonMethod.MapData(fromInv, detail, null, savetype: "TO_");
                // Only the available quantity is transferred, read from the rows reloaded after
                // the unhold.
                detail.TRANSFER_QTY = a.AVAILABLE_QTY;
                details.Add(detail);
            }
            var orders = new DTO.Edit.InvTransferEditDTO();
            // The owner ids come from the first row. If the reload found no rows, they are null
            // and the detail list is empty, because CheckInvs ran before the unhold.
            orders.OWNER_ID = invs?.FirstOrDefault()?.OWNER_ID;
            orders.TRANSFER_MODE_SC = "OrderTransfer";
            orders.TRANSFER_TYPE_SC = "QC";
            orders.TRANSFER_REASON_SC = "Normal";
            orders.ORDER_FROM_SC = "FromManual";
            orders.SKU_OWNER_ID = invs?.FirstOrDefault()?.SKU_OWNER_ID;
            orders.InvTransferDetails = details;
            unity.Resolve<InvTransferAppService>().OnekeyConfirm(orders);
        }

        /// <summary>
        /// Maps each inventory row to a detail DTO, numbering LINE_ID from 1 in list order.
        /// </summary>
        protected List<DTO.Edit.QualityDetailEditDTO> GenerateDetails()
        {
            List<DTO.Edit.QualityDetailEditDTO> data = new List<DTO.Edit.QualityDetailEditDTO>();
            int index = 1;
            foreach (var i in invs)
            {
                var item = WmsAutoMapper.Mapper.Map<vinventory, DTO.Edit.QualityDetailEditDTO>(i);
                item.LINE_ID = index++;
                data.Add(item);
            }
            return data;
        }

        protected void GetOrder()
        {
            var qService = unity.Resolve<IYLYNQualityService>();
            var order = qService.Get(id);
            this.order = order;
        }
        protected void GetOrderDetails()
        {
            var qService = unity.Resolve<IYLYNQualityService>();
            // Details are loaded after the inventory checks and are used only by Confirm to set
            // each detail's status.
            var details = qService.GetDetails(id);
            this.details = details;
        }
      protected void CheckOrders()
        {
            if (order == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("质检通知单不存在"));
            }
            // Only notices in status "10" may be confirmed; any other status, including "20", is
            // rejected.
            if (order.ORDER_STATUS_SC != "10")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("质检通知单不是开放状态不能确认"));
            }
        }
        protected void CheckInvs()
        {
            // Picks the property label (qualified or awaiting inspection) for the error text,
            // using the same "10" rule as GetVinv.
            string statue = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            // Stops before any unhold or transfer when no inventory matched, so nothing is
            // committed for such a notice.
            if (invs.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("没有查到货品属性为:" + statue + "且库存可用量或冻结量大于0的库存"));
            }
        }
    }
}
