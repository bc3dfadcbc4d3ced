/*
 * Confirms one SOLTETOR quality notice by id. ConfirmAsPossible loads and checks the header, then
 * selects stock rows of the notice's SKU, factory and lot whose LOT_ATTR07 matches the quality
 * status. It releases held quantity on those rows and selects them again. It then moves each row's
 * available quantity to the other lot status and marks the header and lines "20". The steps share
 * state only through id, order, invs and details, and must run in that order. BuildUnHoldEdit
 * shapes every release request, both the batch in UnHold and the extra release GetVinv makes for
 * fully held rows when the quality status is "20".
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.RelatedData;
using SCM.WMS7.Service;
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
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.UserSession;
using FENLARIA.WMS7.Service.CustomsDeclaration.ZENNETEC;

namespace FENLARIA.WMS7.Service.CustomsDeclaration.SOLTETOR
{
    public partial class QualityConfirmAppService : AppServiceBase
    {
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Read from UserContext on first use and cached. It supplies UNHOLD_BY in BuildUnHoldEdit
        /// and the user id passed to ExecuteInvUnHold.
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

        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;

        public QualityConfirmAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            // This field is resolved from the container rather than taken from the constructor
            // argument, and is the one UnHold passes on.
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }
        protected CrudRepositoryBase repo;

        private List<vinventory> invs;//库存明细
        private tt_soltetor_quality order;//订单抬头
        private List<tt_soltetor_quality_detail> details;//订单明细


        /// <summary>
        /// Set only by Init; GetOrder and GetOrderDetails read it.
        /// </summary>
        private string id;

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
            ResetVinv();//仅重置库存明细数据
            Confirm();//确认操作
        }

        /// <summary>
        /// As the DALBEDEX confirm service: the notice header and its lines by id.
        /// </summary>
        protected void GetOrder()
        {
            // CheckOrders rejects a null result.
            order = unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLLYQualityService>().Get(id);
        }

        protected void GetOrderDetails()
        {
            details = unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLLYQualityService>().GetDetails(id);
        }

        /// <summary>
        /// As the DALBEDEX confirm service: releases the whole held quantity of every matched stock
        /// row (BuildUnHoldEdit with qty 0) under one yyyyMMddHHmmss identity, committed once.
        /// </summary>
        protected void UnHold()
        {
            var invService = unity.Resolve<SCM.WMS7.Service.Inv.InvFunction>();
            UnitOfWorkWrap.ProhibitCommit();
            var time = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            // With a qty of 0, BuildUnHoldEdit never reads or changes this counter.
            decimal oddQty = 0;
            foreach (var item in invs.Where(a => a.HOLD_QTY > 0).ToList())
            {
                var invHold = BuildUnHoldEdit(0, item, ref oddQty);
                invHold.HOLD_IDENTITY = time;
                invService.ExecuteInvUnHold(unity, unitOfWork, invHold, LoginUser.UserID, true);
            }
            UnitOfWorkWrap.ResetCommit();
            SCM.WMS7.Service.Common.ApplicationService.AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// As the DALBEDEX confirm service: moves the matched stock to the other lot status and sets the
        /// notice and its lines to "20", committed once; a failure is reset, logged and rethrown.
        /// </summary>
        protected void Confirm()
        {
            var qService = unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLLYQualityService>();
            try
            {
                // Transfer and the status edits are batched under one commit.
                UnitOfWorkWrap.ProhibitCommit();
                Transfer();
                var editModel = WmsAutoMapper.Mapper.Map<tt_soltetor_quality, LYQualityEditDTO>(order);
                // The status moves from "10", which CheckOrders requires, to "20".
                editModel.ORDER_STATUS_SC = "20";
                qService.Edit(editModel);
                foreach (var detail in details)
                {
                    var editDetail = WmsAutoMapper.Mapper.Map<tt_soltetor_quality_detail, LYQualityDetailEditDTO>(detail);
                    editDetail.ORDER_STATUS_SC = "20";
                    qService.EditDetail(editDetail);
                }
                UnitOfWorkWrap.ResetCommit();
                SCM.WMS7.Service.Common.ApplicationService.AppServiceCommon.Commit(this);
            }
            catch (Exception ex)
            {
                UnitOfWorkWrap.Reset();
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("QualityConfirmAppService.Confirm:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                // The bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// One stock transfer of every matched row's available qty from its lot status (LOT_ATTR07, read
        /// by GetVinv) to the other one, as the DALBEDEX service moves SKU_PROPERTY.
        /// </summary>
        protected void Transfer()
        {
            // This is the reverse of GetVinv's mapping. For example, status "10" finds rows in
            // "合格" and moves them to "待检".
            var skupro = order.QUALITY_STATUS_SC == "10" ? "待检" : "合格";
            var transferDetails = new List<SCM.WMS7.DTO.Edit.InvTransferDetailEditDTO>();
            foreach (var a in invs)
            {
                var fromInv = WmsAutoMapper.Mapper.Map<vinventory, SCM.WMS7.DTO.Query.InvQueryDTO>(a);
                // The detail is filled twice from one DTO: FROM_ fields first, then TO_ fields
                // after only LOT_ATTR07 has been changed.
                var detail = SCM.WMS7.Service.Common.CommonMethod.MapData(fromInv, new SCM.WMS7.DTO.Edit.InvTransferDetailEditDTO(), null, savetype: "FROM_");
                fromInv.LOT_ATTR07 = skupro;
                detail = SCM.WMS7.Service.Common.CommonMethod.MapData(fromInv, detail, null, savetype: "TO_");
                // Only available quantity moves; held quantity was released in UnHold before invs
                // was reloaded.
                detail.TRANSFER_QTY = a.AVAILABLE_QTY;
                transferDetails.Add(detail);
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
            orders.InvTransferDetails = transferDetails;
            unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.InvTransferAppService>().OnekeyConfirm(orders);
        }

        protected void ResetVinv()
        {
            GetVinv();
        }

        protected void GetVinv()
        {
            // Quality status "10" selects lot status "合格"; any other status selects "待检".
            var skupro = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            var invs1 = new List<vinventory>();
            var invs2 = repo.GetByQuery<vinventory>(p => p.SKU_ID == this.order.SKU_ID && p.LOT_ATTR02 == this.order.FACTORY && p.LOT_ATTR04 == this.order.PRODUCT_LOT && (p.AVAILABLE_QTY > 0 || p.HOLD_QTY > 0) && p.LOT_ATTR07 == skupro, true, true);//根据code查询当前可用量大于0或者冻结量大于0的库存
            // These rows are fully held: they have no available quantity but some held quantity.
            var oddInvs = invs2.FindAll(d => d.AVAILABLE_QTY == 0 && d.HOLD_QTY > 0);//可用量为0而冻结量大于0的库存数据
            // This extra release runs only for quality status "20", before the date and team
            // filters, and covers every fully held row of the SKU, factory and lot.
            if (order.QUALITY_STATUS_SC == "20" && oddInvs != null && oddInvs.Count > 0)//若为质检合格的通知单则需要解除库存明细冻结
            {
                var unholds = new List<InvHoldEditDTO>();
                decimal oddQty = 0;
                foreach (var inv in oddInvs)
                {
                    // Passing a qty of 0 releases the whole held quantity of each lot.
                    unholds.Add(BuildUnHoldEdit(0, inv, ref oddQty));
                }
                if (unholds.Count > 0)
                {
                    this.Unity.Resolve<InvInfoService>().ExecuteUnHold(unholds, true);
                }
                // The same query is run again so the released rows come back with their new
                // quantities.
                invs2 = repo.GetByQuery<vinventory>(p => p.SKU_ID == this.order.SKU_ID && p.LOT_ATTR02 == this.order.FACTORY && p.LOT_ATTR04 == this.order.PRODUCT_LOT && (p.AVAILABLE_QTY > 0 || p.HOLD_QTY > 0) && p.LOT_ATTR07 == skupro, true, true);//重新获取库存明细数据
            }
            foreach (var inv in invs2)
            {
                // Receipt and produce dates are compared by day. An empty team or machine on the
                // notice accepts any value.
                if (order.RECEIPT_DATE != null && (order.RECEIPT_DATE.Value.ToString("yyyy-MM-dd") != inv.RECEIPT_DATE.Value.ToString("yyyy-MM-dd")))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(order.PRODUCTION_TEAM) && inv.LOT_ATTR05 != order.PRODUCTION_TEAM)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(order.MACHINE_NUMBER) && inv.LOT_ATTR06 != order.MACHINE_NUMBER)
                {
                    continue;
                }
                if (order.PRODUCE_DATE != null && (order.PRODUCE_DATE.Value.ToString("yyyy-MM-dd") != inv.PRODUCE_DATE?.ToString("yyyy-MM-dd")))
                {
                    continue;
                }
                DateTime start;
                DateTime end;
                // The range check applies only when both notice dates are set and neither is
                // DateTime.MinValue; rows whose lot dates are missing or do not parse are then
                // dropped.
                if (order.START_DATE != null && order.START_DATE.Value != DateTime.MinValue && order.END_DATE != null && order.END_DATE.Value != DateTime.MinValue)
                {
                    if(string.IsNullOrEmpty(inv.LOT_ATTR08) || !DateTime.TryParse(inv.LOT_ATTR08, out start) || string.IsNullOrEmpty(inv.LOT_ATTR09) || !DateTime.TryParse(inv.LOT_ATTR09, out end))
                    {
                        continue;
                    }
                    // A row is kept only if both its dates lie within the notice's range. For
                    // example, with a notice from day 1 to day 20, a row from day 3 to day 18 is
                    // kept and a row from day 0 to day 5 is not.
                    if(start < order.START_DATE)
                    {
                        continue;
                    }
                    if(start > order.END_DATE)
                    {
                        continue;
                    }
                    if(order.START_DATE > end)
                    {
                        continue;
                    }
                    if(end > order.END_DATE)
                    {
                        continue;
                    }
                }
                invs1.Add(inv);
            }
            this.invs = invs1;
        }

        /// <summary>
        /// Maps the stock row into a new release request and stamps the current user, the current
        /// time and CREATE_MODE "EDI". A qty of 0 releases the row's whole held quantity. Any other
        /// qty only selects the shared-budget branch; its value is not read.
        /// </summary>
        private InvHoldEditDTO BuildUnHoldEdit(decimal qty, vinventory inventory, ref decimal oddQty)
        {
            var unHold = new InvHoldEditDTO();
            unHold = WmsAutoMapper.Mapper.Map<vinventory, InvHoldEditDTO>(inventory, unHold);
            unHold.UNHOLD_BY = LoginUser.UserID;
            unHold.UNHOLD_DATE = DateTime.Now;
            unHold.CREATE_MODE = "EDI";
            decimal holdQty = CommonMethod.GetDecValue(inventory.HOLD_QTY);
            if (qty == 0)
            {
                unHold.UNHOLD_QTY = holdQty;
            }
            else
            {
                // Spreads the oddQty budget across successive calls. For example, a budget of 15
                // over holds of 10 and 8 releases 10 (leaving 5), then 5 (leaving 0). A budget
                // equal to the hold is released entirely and the budget is set to 0.
                if (oddQty > holdQty)
                {
                    unHold.UNHOLD_QTY = holdQty;
                    oddQty -= holdQty;
                }
                else
                {
                    unHold.UNHOLD_QTY = oddQty;
                    oddQty = 0;
                }
            }
            return unHold;
        }

        /// <summary>
        /// 根据库存明细生成订单明细
        /// </summary>
        /// <returns></returns>
        protected List<LYQualityDetailEditDTO> GenerateDetails()
        {
            // Line numbers start at 1 and follow the order of invs.
            var result = new List<LYQualityDetailEditDTO>();
            int i = 1;
            foreach (var inv in invs)
            {
                var dto = WmsAutoMapper.Mapper.Map<vinventory, LYQualityDetailEditDTO>(inv);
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
            // Only an open notice, status "10", may be confirmed; a notice already at "20" is
            // refused.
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
            // The label uses the same status mapping as GetVinv's filter.
            string text = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            if (invs.Count == 0)
            {
                throw new BusinessException(("没有查到货品属性为:" + text + "且库存可用量或冻结量大于0的库存").R());
            }
        }

        
    }
}
