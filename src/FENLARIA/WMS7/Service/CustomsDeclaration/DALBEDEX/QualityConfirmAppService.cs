/*
 * Confirms one DALBEDEX quality notice, identified by the id given to Init. ConfirmAsPossible
 * loads the header and checks that it is open. It collects the matching stock rows into invs and
 * refuses when there are none, then loads the lines. Next it releases any held quantity on those
 * rows and reloads them. Finally it moves their available quantity to the other SKU_PROPERTY and
 * sets the header and lines to "20". The steps share state only through id, order, invs and
 * details, so they must run in that order. The release and the confirm are two separate commits.
 */
using SCM.WMS7.Service.Common.RelatedData;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.ApplicationService;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using FENLARIA.WMS7.DTO.Edit;
using FENLARIA.WMS7.DTO.Query;
using FENLARIA.WMS7.DTOR;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Common;
using FENLARIA.WMS7.Service.Common.ApplicationService;
using FENLARIA.WMS7.Service.TransferOrders.YL;
using FENLARIA.WMS7.ServiceAssis;
using System.Collections.Generic;
using Quantum.FrameWorkCore.UserSession;
using FENLARIA.WMS7.Service.CustomsDeclaration.ZENNETEC;

namespace FENLARIA.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public partial class QualityConfirmAppService : AppServiceBase
    {
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Read from UserContext on first use and cached in _user for the life of this instance, so
        /// every release in one run carries the same user id.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// Container used to resolve every service this class calls.
        /// </summary>
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;

        public QualityConfirmAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            // This field is resolved from the container rather than taken from the constructor
            // argument. It is the unit of work that UnHold passes to ExecuteInvUnHold.
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }
        protected CrudRepositoryBase repo;

        /// <summary>
        /// Each GetVinv call replaces this list as a whole; rows are never appended to it.
        /// </summary>
        private List<vinventory> invs;//库存明细
        private tt_dalbedex_quality order;//订单抬头
        private List<tt_dalbedex_quality_detail> details;//订单明细


        /// <summary>
        /// Set only by Init and read by GetOrder and GetOrderDetails, so Init must run before
        /// ConfirmAsPossible.
        /// </summary>
        private string id;

        // The confirm steps below are those of the SCM copy of this service
        // (src/CustomsDeclaration/DALBEDEX/QualityConfirmAppService.cs).
        protected void UnHold()
        {
            var qService = unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLYNQualityService>();
            var invService = unity.Resolve<SCM.WMS7.Service.Inv.InvFunction>();
            // Commits are held off while each row is released. ResetCommit and the Commit call
            // below then write all the releases together.
            UnitOfWorkWrap.ProhibitCommit();
            // One timestamp per run, at second resolution, is used as HOLD_IDENTITY for every
            // release in this batch.
            var time = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Only rows with held quantity are touched. ToList fixes the selection before any
            // release runs.
            foreach (var item in invs.Where(a => a.HOLD_QTY > 0).ToList())
            {
                var invHoldString = WmsAutoMapper.Mapper.Map<vinventory, SCM.WMS7.DTO.Edit.InvHoldEditDTO>(item);
                // The whole held quantity is released; for example, HOLD_QTY 12 gives UNHOLD_QTY
                // 12.
                invHoldString.UNHOLD_QTY = item.HOLD_QTY;
                invHoldString.HOLD_IDENTITY = time;
                invService.ExecuteInvUnHold(unity, unitOfWork, invHoldString, LoginUser.UserID,true);
            }
            UnitOfWorkWrap.ResetCommit();
            SCM.WMS7.Service.Common.ApplicationService.AppServiceCommon.Commit(this);
        }

        protected void Confirm()
        {
            var qService = unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLYNQualityService>();
          
            // On failure, pending changes are reset and the exception is logged and
            // rethrown. The unhold already committed in UnHold stays.
            try
            {
                // Transfer and the status edits are batched under one commit, so they are written
                // together or not at all.
                UnitOfWorkWrap.ProhibitCommit();
                // Transfer runs before the status edits. It reads invs as reloaded by ResetVinv,
                // after the released quantity has become available.
                Transfer();
                var editModel = WmsAutoMapper.Mapper.Map<tt_dalbedex_quality, SCM.WMS7.DTO.Edit.QualityEditDTO>(order);
                // The header moves from "10", which CheckOrders requires, to "20". A second
                // confirm of the same notice is therefore refused.
                editModel.ORDER_STATUS_SC = "20";
                qService.Edit(editModel);
                // Each line loaded by GetOrderDetails gets the same status as the header.
                foreach(var detail in details)
                {
                    var editModel2 = WmsAutoMapper.Mapper.Map<tt_dalbedex_quality_detail, SCM.WMS7.DTO.Edit.QualityDetailEditDTO>(detail);     
                    editModel2.ORDER_STATUS_SC = "20";
                    qService.EditDetail(editModel2);
                }
                UnitOfWorkWrap.ResetCommit();
                SCM.WMS7.Service.Common.ApplicationService.AppServiceCommon.Commit(this);
            }
            catch (Exception ex)
            {
                UnitOfWorkWrap.Reset();
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("QualityAppService.Create:"+Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                // The bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        protected void GetVinv()
        {
            // Quality status "10" selects stock whose SKU_PROPERTY is "OK"; any other status
            // selects "QC". Transfer uses the opposite mapping, so the stock moves between the
            // two.
            string skupro = order.QUALITY_STATUS_SC == "10" ? "OK" : "QC";
            // This local list shadows the field and is only assigned to it once filtering ends.
            List<vinventory> invs = new List<vinventory>();
            //这边查库存
            foreach (var a in repo.GetByQuery<vinventory>(p=>p.SKU_ID==order.SKU_ID&&p.LOT_ATTR01==order.FACTORY&&p.LOT_ATTR02==order.PRODUCTION_TEAM&&p.LOT_ATTR03==order.MACHINE_NUMBER&&p.PRODUCE_DATE==order.PRODUCE_DATE&&(p.AVAILABLE_QTY>0||p.HOLD_QTY>0)&&p.SKU_PROPERTY==skupro,true,true))
            {
                // Both LOT_ATTR06 and LOT_ATTR07 must be present and parse as dates; a row failing
                // either check is dropped.
                if (!String.IsNullOrEmpty(a.LOT_ATTR06) && DateTime.TryParse(a.LOT_ATTR06, out var d1) && !String.IsNullOrEmpty(a.LOT_ATTR07) && DateTime.TryParse(a.LOT_ATTR07, out var d2))
                {
                    // This keeps rows whose date span overlaps the notice's span. For example, a
                    // row from day 5 to day 10 and a notice from day 8 to day 20 overlap, because
                    // 5 <= 20 and 8 <= 10.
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

            // This is the reverse of GetVinv's mapping. For example, status "10" finds "OK" rows
            // and moves them to "QC".
            var skupro = order.QUALITY_STATUS_SC == "10" ? "QC" : "OK";

            List<SCM.WMS7.DTO.Edit.InvTransferDetailEditDTO> details = new List<SCM.WMS7.DTO.Edit.InvTransferDetailEditDTO>();
            foreach (var a in invs)
            {
                var fromInv = WmsAutoMapper.Mapper.Map<vinventory, SCM.WMS7.DTO.Query.InvQueryDTO>(a);
                var detail = new SCM.WMS7.DTO.Edit.InvTransferDetailEditDTO();

                // The detail is filled twice from the same query DTO: first into its FROM_ fields,
                // then into its TO_ fields. Between the two, only SKU_PROPERTY is changed, so
                // source and target differ only in that property.
                detail = SCM.WMS7.Service.Common.CommonMethod.MapData(fromInv, detail, null, savetype: "FROM_");
                fromInv.SKU_PROPERTY = skupro;
                detail = SCM.WMS7.Service.Common.CommonMethod.MapData(fromInv, detail, null, savetype: "TO_");
                // Only available quantity is moved. Held quantity was released in UnHold before
                // invs was reloaded.
                detail.TRANSFER_QTY = a.AVAILABLE_QTY;
                details.Add(detail);
            }
            var orders = new SCM.WMS7.DTO.Edit.InvTransferEditDTO();
            // Owner and SKU owner are taken from the first row only, and are null when invs is
            // empty.
            orders.OWNER_ID = invs?.FirstOrDefault()?.OWNER_ID;
            orders.TRANSFER_MODE_SC = "OrderTransfer";
            orders.TRANSFER_TYPE_SC = "QC";
            orders.TRANSFER_REASON_SC = "Normal";
            orders.ORDER_FROM_SC = "FromManual";
            orders.SKU_OWNER_ID = invs?.FirstOrDefault()?.SKU_OWNER_ID;
            orders.InvTransferDetails = details;
            // This runs inside Confirm's held-off commit, so the transfer is written together with
            // the status edits.
            unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.InvTransferAppService>().OnekeyConfirm(orders);
        }

        protected void GetOrder()
        {
            var qService = unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLYNQualityService>();
            // CheckOrders rejects a null result.
            var order = qService.Get(id);
            this.order = order;
        }

        protected void GetOrderDetails()
        {
            var qService = unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLYNQualityService>();
            var details = qService.GetDetails(id);
            this.details = details;
        }

        public void Init(string id)
        {
            this.id = id;
        }

        /// <summary>
        /// 确认(若订单数据变更会导致订单数据不正确)
        /// </summary>
        public void ConfirmAsPossible()
        {
            GetOrder();//获取订单抬头数据
            CheckOrders();//检查订单抬头数据
            GetVinv();//获取库存明细数据
            CheckInvs();//检查库存明细数据
            GetOrderDetails();//获取订单明细数据
            UnHold();//冻结数据解冻
            // This reload must follow UnHold so that quantity freed by the release shows as
            // available for Transfer.
            ResetVinv();//仅重置库存明细数据
            Confirm();//确认操作
        }

        protected void ResetVinv()
        {
            GetVinv();
        }

        /// <summary>
        /// 根据库存明细生成订单明细
        /// </summary>
        /// <returns></returns>
        protected List<QualityDetailEditDTO> GenerateDetails()
        {
            // Line numbers start at 1 and follow the order of invs.
            var result = new List<QualityDetailEditDTO>();
            int i = 1;
            foreach (var inv in invs)
            {
                var dto = WmsAutoMapper.Mapper.Map<vinventory, QualityDetailEditDTO>(inv);
                dto.LINE_ID = i++;
                result.Add(dto);
            }
            return result;
        }
        /// <summary>
        /// 检查订单抬头数据
        /// </summary>
        protected void CheckOrders()
        {
            if (order == null)
            {
                throw new BusinessException("质检通知单不存在".R());
            }
            // Only an open notice, status "10", may be confirmed.
            if (order.ORDER_STATUS_SC != "10")
            {
                throw new BusinessException("质检通知单不是开放状态不能确认".R());
            }
        }
        /// <summary>
        /// 检查库存明细数据
        /// </summary>
        protected void CheckInvs()
        {
            // The label follows QUALITY_STATUS_SC the same way GetVinv's filter does, so the
            // message names the property that was searched.
            string text = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            if (invs.Count == 0)
            {
                throw new BusinessException(("没有查到货品属性为:" + text + "且库存可用量或冻结量大于0的库存").R());
            }
        }


    }
}
