/*
 * Runs warehouse queries over transfer orders and confirms container transfers. Query methods get
 * repositories from a work context, which is either built from a WHConfigQueryDTO or the service's
 * own `unity`. They page entities with SearchParameters and map them to DTOs through
 * WmsAutoMapper, and the container variants add up detail quantities per order or per SKU and
 * owner group. ConfirmContainerTransferDetail checks its input and keeps only detail rows with
 * unallocated quantity. It then takes one of two paths: allocate and confirm by quantity, or an
 * RFID path. On the quantity path, allocation is committed before the pick details are read back,
 * confirmed and committed again.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkContext;
using Quantum.FrameWorkCore.WorkContext.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.WebSockets;
using System.Xml.Linq;
using SCM.Contract.Configration;
using SCM.Config.DTO;
using SCM.Config.DTO.Query;
using SCM.WMS7.Common.Utils;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Exp;
using System.Data;
using Quantum.FrameWorkCore.EFEx.Repository.Extensions;
using Quantum.FrameWorkCore.Utility.JsonConverter;
using Quantum.FrameWorkCore.UserSession;
using SCM.CloudPlatform.Contract;
using System.Security.Cryptography.X509Certificates;
using SCM.WMS7.DTO;
using SCM.RoleManage.DTO;
using Castle.Core.Internal;
using Autofac;
using MySqlConnector;
using SCM.WMS7.Common.Enum;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息业務处理类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 拣货作业明细查询
        /// <summary>
        /// 调拨拣货明细查询
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<InvTransferPickDetailQueryDTO> GetInvTransferPickDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<InvTransferPickDetailQueryDTO> otransfers = new List<InvTransferPickDetailQueryDTO>();
            // A null wh selects the default context; otherwise the overload taking wh by reference
            // builds the context, and the repository below is resolved from it.
            IWmsWorkContext unit = wh == null ? UnityTool.GetUnityContainer() : UnityTool.GetUnityContainer(ref wh);
            var _invTransferPickDetailRepos = unit.Resolve<CrudRepository<inv_transfer_pick_detail>>();
            var login = UserContext.GetLoginUser();

            // User-based search conditions are added to queryparameters before paging, so the page
            // query already carries them.
            this.AddLoggerUserSearchParameter(queryparameters, unit);
            var searchData = _invTransferPickDetailRepos.GetByPage(queryparameters).ToList();
            foreach (var item in searchData)
            {
                InvTransferPickDetailQueryDTO otrdto = new InvTransferPickDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(item, otrdto);
                // The numeric status code is copied into the string _SC field before
                // ToConvertValue runs, so the conversion sees the raw code.
                otrdto.TRANSFER_STATUS_SC = otrdto.TRANSFER_STATUS_CODE.ToString();
                otrdto = otrdto.ToConvertValue() as InvTransferPickDetailQueryDTO;
                otransfers.Add(otrdto);
            }
            return otransfers;
        }

        #endregion

        #region 概要信息查询

        /// <summary>
        /// 出库单查询
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<InvOtransferQueryDTO> GetInvOtransferListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<InvOtransferQueryDTO> otransfers = new List<InvOtransferQueryDTO>();
            IWmsWorkContext unit = wh == null ? UnityTool.GetUnityContainer() : UnityTool.GetUnityContainer(ref wh);
            var _outTransferrepos = unit.Resolve<CrudRepository<inv_otransfer>>();
            var login = UserContext.GetLoginUser();
          
            // Authority conditions for the OWNER field are appended to the caller's
            // QueryModel.Items, which changes the passed SearchParameters, and they take effect in
            // the paged query below.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unit, new string[] { "OWNER" }));

            var searchData = _outTransferrepos.GetByPage(queryparameters).ToList();
            foreach (var item in searchData)
            {
                InvOtransferQueryDTO otrdto = new InvOtransferQueryDTO();
                WmsAutoMapper.Mapper.Map(item, otrdto);
                otrdto.OTRANSFER_STATUS_SC = otrdto.OTRANSFER_STATUS_CODE.ToString();
                otrdto = otrdto.ToConvertValue() as InvOtransferQueryDTO;
                otransfers.Add(otrdto);
            }
            return otransfers;

        }

        /// <summary>
        /// 容器移库单列表查询
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<InvOtransferQueryDTO> GetContainerTransferList(SearchParameters queryparameters)
        {
            List<InvOtransferQueryDTO> list = new List<InvOtransferQueryDTO>();

            var _outTransferRepos = unity.Resolve<CrudRepository<inv_otransfer>>();
            var _crudRepos = unity.Resolve<CrudRepository>();
            var query = _crudRepos.GetByPage<inv_otransfer>(queryparameters).ToList();
            // Details for every order on the page are loaded in a single query keyed by these ids
            // and then split per order in memory.
            var ids = query.Select(x => x.OTRANSFER_ID).ToList();

            var details = _crudRepos.GetByQuery<inv_otransfer_detail>(x => ids.Contains(x.OTRANSFER_ID));

            // Maps status codes to display text; a code that is empty or missing from the
            // dictionary is left unchanged.
            var sysCodes = CommonMethod.GetSysCodeDictonary("OTransferStatus", unity);

            foreach (var item in query)
            {
                var model = WmsAutoMapper.Mapper.Map<inv_otransfer, InvOtransferQueryDTO>(item);
                var detailList = details.Where(x => x.OTRANSFER_ID == item.OTRANSFER_ID);
                if (!string.IsNullOrWhiteSpace(model.OTRANSFER_STATUS_SC) && sysCodes.ContainsKey(model.OTRANSFER_STATUS_SC))
                {
                    model.OTRANSFER_STATUS_SC = sysCodes[model.OTRANSFER_STATUS_SC];
                }
                // Null quantities count as zero, so details with OTRANSFER_QTY 5 and null give
                // ORDER_QTY 5. An order with no details gets 0 for both sums.
                model.ORDER_QTY = detailList.Sum(x => x.OTRANSFER_QTY.GetValueOrDefault());
                model.PICKED_QTY = detailList.Sum(x => x.OTRANSFER_CONFIRM_QTY.GetValueOrDefault());
                list.Add(model);
            }

            return list;
        }

        /// <summary>
        /// 查询出库单
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<InvOtransferQueryDTO> SearchInvOTransfers(SearchParameters queryparameters)
        {
            List<InvOtransferQueryDTO> invList = new List<InvOtransferQueryDTO>();
            var _otranferRepos = unity.Resolve<CrudRepository>();
            var otranfers = _otranferRepos.GetByPage<inv_otransfer>(queryparameters).ToList();
            // Maps the whole entity list into the existing invList instance rather than building a
            // new list.
            WmsAutoMapper.Mapper.Map(otranfers, invList);

            return invList;
        }

        /// <summary>
        /// 查询出库单详细信息
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<InvOtransferDetailQueryDTO> SearchInvOTransferDetails(SearchParameters queryparameters)
        {
            List<InvOtransferDetailQueryDTO> list = new List<InvOtransferDetailQueryDTO>();
            var _otranferRepos = unity.Resolve<CrudRepository>();
            // Same paging-and-map pattern as SearchInvOTransfers, applied to detail rows.
            var otranferDetails = _otranferRepos.GetByPage<inv_otransfer_detail>(queryparameters).ToList();
            WmsAutoMapper.Mapper.Map(otranferDetails, list);

            return list;
        }

        /// <summary>
        /// 容器移库单明细列表查询
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<InvOtransferDetailQueryDTO> GetContainerTransferDetailList(SearchParameters queryparameters)
        {
            var list = new List<InvOtransferDetailQueryDTO>();

            var _crudRepos = unity.Resolve<CrudRepository>();
            var query = _crudRepos.GetByPage<inv_otransfer_detail>(queryparameters).ToList();
            // Distinct SKU ids let one v_sku_list query cover every group on the page.
            var skuIds = query.Select(x => x.SKU_ID).Distinct().ToList();

            var skuList = _crudRepos.GetByQuery<v_sku_list>(x => skuIds.Contains(x.SKU_ID));

            // Groups by SKU and effective owner, where a non-empty SKU_OWNER_ID overrides
            // OWNER_ID. Rows (S1, owner A, sku owner empty) and (S1, owner B, sku owner A)
            // therefore fall into one group (S1, A).
            foreach (var item in query.GroupBy(x=> new { x.SKU_ID, OWNER_ID = string.IsNullOrEmpty(x.SKU_OWNER_ID) ? x.OWNER_ID : x.SKU_OWNER_ID }))
            {
                var model = new InvOtransferDetailQueryDTO();
                var itemList = item.ToList();
                // The lines below read sku directly, so each group needs a v_sku_list row with the
                // same SKU_ID and OWNER_ID.
                var sku = skuList.Find(x => x.SKU_ID == item.Key.SKU_ID && x.OWNER_ID == item.Key.OWNER_ID);
                model.SKU_ID = sku.SKU_ID;
                model.SKU_NAME = sku.SKU_NAME;
                model.IS_SERIAL = sku.IS_SERIAL;
                model.ORDER_QTY = itemList.Sum(x => x.OTRANSFER_QTY.GetValueOrDefault());
                // Expected is ordered minus allocated across the group, for example 10 ordered and
                // 4 allocated leave 6.
                model.EXPECTED_QTY = model.ORDER_QTY - itemList.Sum(x => x.OTRANSFER_ALLOCATED_QTY.GetValueOrDefault());
                model.PICKED_QTY = itemList.Sum(x => x.OTRANSFER_CONFIRM_QTY.GetValueOrDefault());
                list.Add(model);
            }

            return list;
        }

        /// <summary>
        /// 确认容器移库单明细 并返回不匹配项
        /// </summary>
        /// <param name="otransferId"></param>
        /// <param name="skuId"></param>
        /// <param name="pickQty"></param>
        /// <param name="rfIds"></param>
        /// <returns></returns>
        public List<SyncResult> ConfirmContainerTransferDetail(string otransferId, string skuId, decimal? pickQty, List<string> rfIds)
        {
            List<SyncResult> list = new List<SyncResult>();

            // Parameters are checked before any repository is read.
            CheckContainerTransferDetailParam(otransferId, skuId, pickQty, rfIds);

            var _crudRepos = unity.Resolve<CrudRepository>();
            // Only rows with ordered minus allocated above zero are kept, so fully allocated lines
            // drop out of both the expected total and the confirmation.
            var otransferDetailList = _crudRepos.GetByQuery<inv_otransfer_detail>(x => 
                    x.OTRANSFER_ID == otransferId
                    && x.SKU_ID == skuId
                ).Where(p=> p.OTRANSFER_QTY.GetValueOrDefault() - p.OTRANSFER_ALLOCATED_QTY.GetValueOrDefault() > 0).ToList();

            // Rows (10 ordered, 4 allocated) and (5, 0) give 15 - 4 = 11.
            decimal expectedQty = otransferDetailList.Sum(x => x.OTRANSFER_QTY.GetValueOrDefault()) - otransferDetailList.Sum(x => x.OTRANSFER_ALLOCATED_QTY.GetValueOrDefault());

            //整托拣货
            if (pickQty > 0)
            {
                // Whole-pallet picking must match the remaining quantity exactly; with 11
                // expected, a pickQty of 10 is rejected.
                if (pickQty != expectedQty)
                {
                    throw new BusinessException(C.R("拣货数量不等于预期量！"));
                }
                ConfirmContainerTransferDetailByPickQty(otransferId, skuId, otransferDetailList);
            }
            //有拆托拣货
            else
            {
                // Duplicate scans are removed first, so scans A, A, B, C count as 3 against the
                // expected quantity.
                rfIds = rfIds.Distinct().ToList();
                if (rfIds.Count != expectedQty)
                {
                    throw new BusinessException(C.R("RFID扫描条码个数与预期量不一致！"));
                }

                // Only this branch fills the returned list; the quantity branch returns it empty.
                list = ConfirmContainerTransferDetailByRFID(otransferId, skuId, rfIds, otransferDetailList);
            }

            return list;
        }


        /// <summary>
        /// Two-stage confirmation on the shared _unitofWork. It allocates each given detail row and
        /// marks the order Allocated, then commits. After that it confirms every pick detail for
        /// this order and SKU still in New status, commits, and sets the order to Confirmed.
        /// </summary>
        private void ConfirmContainerTransferDetailByPickQty(string otransferId, string skuId, List<inv_otransfer_detail> otransferDetailList)
        {
            var _crudRepos = unity.Resolve<CrudRepository>();
            var _invFunction = unity.Resolve<InvFunction>();
            var _login = UserContext.GetLoginUser();

            //分配
            foreach (var otransferDetail in otransferDetailList)
            {
                // Every allocation is queued on the same unit of work and committed together
                // below.
                _invFunction.ExecuteOtransferAllocate(unity, _unitofWork, otransferDetail, _login.UserID);
            }
            // A non-empty string from the status update counts as failure and throws before the
            // allocation commit.
            if (!string.IsNullOrEmpty(_invFunction.UpdateInvOtransferStatus(otransferId, InvOtransferStatus.Allocated)))
            {
                throw new BusinessException(C.R("更新状态失败"));
            }
            // This commit comes before the pick-detail query, which selects rows for this order
            // and SKU in New status.
            _unitofWork.Commit(true);

            //确认
            var otransferOpickDetailList = _crudRepos.GetByQuery<inv_otransfer_opick_detail>(x =>
                    x.OTRANSFER_ID == otransferId
                    && x.SKU_ID == skuId
                    && x.OTRANSFER_STATUS_SC == InvOtransferStatus.New
                );
            foreach (var otransferOpickDetail in otransferOpickDetailList)
            {
                // Confirmation uses the same unit of work and is committed as one batch after the
                // loop.
                _invFunction.ExecuteOtransferConfirm(unity, _unitofWork, otransferOpickDetail, _login.UserID);
            }
            _unitofWork.Commit(true);
            // The Confirmed status is set after the second commit, and its returned string is not
            // inspected here.
            _invFunction.UpdateInvOtransferStatus(otransferId, InvOtransferStatus.Confirmed);
        }
        #endregion
    }
}
