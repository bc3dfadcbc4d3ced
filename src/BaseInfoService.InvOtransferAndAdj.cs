/*
 * Part of BaseInfoService that serves ownership-transfer and inventory-adjustment screens: paged
 * lookups of transfer headers, details, pick details, status records, adjustment orders and
 * contracts, plus transfer allocation, charging and confirmation. Most public methods resolve a
 * per-warehouse work context with UnityTool.GetUnityContainer(ref wh), resolve a repository or
 * InvInfoService from it, page with the caller's SearchParameters and map entities to DTOs through
 * WmsAutoMapper. Allocation and confirmation are handed to InvInfoService, and its result list is
 * collapsed into one SyncResult where the first failure wins. Two private helpers split a transfer
 * detail into single-unit rows and validate pick arguments.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 接口业务层
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 私有方法

        #region 货权转移明细分托
        /// <summary>
        /// Builds single-unit copies of a transfer detail and returns them without the source
        /// detail, which is left unchanged. The row count is OTRANSFER_QTY - 1 when the detail is
        /// still New, otherwise OTRANSFER_QTY - OTRANSFER_ALLOCATED_QTY, with nulls read as 0.
        /// Example: qty 5 in New gives 4 rows; qty 5 with 2 allocated in another status gives 3
        /// rows. A count of zero or less gives an empty list.
        /// </summary>
        private List<inv_otransfer_detail> SplitContainerTransferDetail(inv_otransfer_detail detail)
        {
            var list = new List<inv_otransfer_detail>();

            #region 新托盘明细信息

            // Same-type mapping creates a new object, so resetting quantities and status below
            // does not touch the caller's detail.
            var newDetail = WmsAutoMapper.Mapper.Map<inv_otransfer_detail, inv_otransfer_detail>(detail);
            newDetail.ORIGINAL_QTY = 1;
            newDetail.OTRANSFER_QTY = 1;
            newDetail.TO_OTRANSFER_QTY = 1;
            newDetail.OTRANSFER_ALLOCATED_QTY = 0;
            newDetail.OTRANSFER_CONFIRM_QTY = 0;
            newDetail.OTRANSFER_STATUS_SC = InvOtransferStatus.New;

            #endregion 新托盘明细信息

            decimal pickQty = 0;
            // Only New details keep one unit back; in any other status the rows cover what is not
            // yet allocated.
            if (detail.OTRANSFER_STATUS_SC == InvOtransferStatus.New)
            {
                pickQty = detail.OTRANSFER_QTY.GetValueOrDefault() - 1;
            }
            else
            {
                //已分配数量
                pickQty = detail.OTRANSFER_QTY.GetValueOrDefault() - detail.OTRANSFER_ALLOCATED_QTY.GetValueOrDefault();
            }

            // Convert.ToInt32 rounds a fractional quantity to the nearest integer, with halves
            // going to the even value (2.5 gives 2, 3.5 gives 4), so this decides how many rows
            // are built.
            var pickQtyToInt = Convert.ToInt32(pickQty);
            for (int i = 0; i < pickQtyToInt; i++)
            {
                // Each row is mapped again from the template so every list entry is a separate
                // object; adding newDetail repeatedly would put one shared instance in the list
                // several times.
                var newDetailTemp = WmsAutoMapper.Mapper.Map<inv_otransfer_detail, inv_otransfer_detail>(newDetail);
                list.Add(newDetailTemp);
            }

            return list;
        }
        #endregion 货权转移明细分托


        /// <summary>
        /// 检查检查货权转移数据拣货参数是否正确
        /// </summary>
        private void CheckContainerTransferDetailParam(string otransferId, string skuId, decimal? pickQty, List<string> rfIds)
        {
            // The transfer number and SKU are required whatever the quantity is.
            if (string.IsNullOrWhiteSpace(otransferId)) { throw new BusinessException(C.R("货权转移单号不能为空！")); }
            if (string.IsNullOrWhiteSpace(skuId)) { throw new BusinessException(C.R("货品代码不能为空！")); }
            // A null, zero or negative pick quantity is accepted only when at least one RFID code
            // is supplied. For example, pickQty null with an empty or null rfIds list throws,
            // while pickQty 0 with one RFID passes.
            if (pickQty.GetValueOrDefault() <= 0)
            {
                if (rfIds == null || !rfIds.Any()) { throw new BusinessException(C.R("拣货数量必须大于0或者RFID条码不能为空！")); }//当数量等于0的时候，必须选择rifd码
            }
        }
        #endregion 私有方法

        #region 货权转移
        /// <summary>
        /// 获取货权转移以及货权转移明细集合
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<InvOtransferQuery> GetInvOtransferAndDetail(SearchParameters queryparameters)
        {
            // Resolves repositories from the service's own unity container rather than from a
            // per-warehouse context. For each header on the page it runs two more queries, one for
            // details and one for pick details, and both are keyed on OTRANSFER_ID.
            var resultlist = new List<InvOtransferQuery>();
            //使用unity的实例方式
            CrudRepository<inv_otransfer> otransferRepository = unity.Resolve<CrudRepository<inv_otransfer>>();
            CrudRepository<inv_otransfer_opick_detail> otransferpickRepository = unity.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            CrudRepository<inv_otransfer_detail> otransderRepository = unity.Resolve<CrudRepository<inv_otransfer_detail>>();

            var otransferList = otransferRepository.GetByPage(queryparameters, "").ToList();
            foreach (var otransfer in otransferList)
            {
                var item = new InvOtransferQuery();
                WmsAutoMapper.Mapper.Map(otransfer, item);
                var otransferdetaillist = otransderRepository.GetByQuery(p => p.OTRANSFER_ID == otransfer.OTRANSFER_ID).ToList();
                // The DTO lists are created before mapping so that Map fills these instances
                // instead of leaving the properties null.
                item.InvOtransferDetailQuery = new List<InvOtransferDetailQueryDTO>();
                WmsAutoMapper.Mapper.Map(otransferdetaillist, item.InvOtransferDetailQuery);

                var otransferpickdetaillist = otransferpickRepository.GetByQuery(p => p.OTRANSFER_ID == otransfer.OTRANSFER_ID).ToList();
                item.InvOtransferPickDetailQuery = new List<InvOtransferOpickDetailQueryDTO>();
                WmsAutoMapper.Mapper.Map(otransferpickdetaillist, item.InvOtransferPickDetailQuery);

                resultlist.Add(item);
            }
            return resultlist;
        }

        /// <summary>
        /// 获取货权转移状态变更记录集合
        /// </summary>
        /// <param name="queryparameters">查询条件对象</param>
        /// <returns>集合</returns>
        public List<InvOtransferStatusQueryDTO> GetInvOtransferStatusByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string logUserCode = string.Empty;

            var list = new List<InvOtransferStatusQueryDTO>();

            // wh is passed by ref, so GetUnityContainer can replace the caller's warehouse config
            // object; any later use of wh sees that value.
            IWmsWorkContext invOwnerUnitey = UnityTool.GetUnityContainer(ref wh);


            CrudRepository<inv_otransfer_status> invOwnerInfo = invOwnerUnitey.Resolve<CrudRepository<inv_otransfer_status>>();

            List<inv_otransfer_status> query = invOwnerInfo.GetByPage(queryparameters).ToList();

            return WmsAutoMapper.Mapper.Map<List<inv_otransfer_status>, List<InvOtransferStatusQueryDTO>>(query);
        }

        /// <summary>
        /// 获取货权转移明细列表
        /// </summary>
        /// <param name="queryparameters">查询条件对象</param>
        /// <returns>集合</returns>
        public List<InvOtransferDetailQueryDTO> GetInvOtransferDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string logUserCode = string.Empty;

            List<InvOtransferDetailQueryDTO> list = new List<InvOtransferDetailQueryDTO>();

            IWmsWorkContext invOwnerUnitey = UnityTool.GetUnityContainer(ref wh);


            CrudRepository<inv_otransfer_detail> invOwnerInfo = invOwnerUnitey.Resolve<CrudRepository<inv_otransfer_detail>>();
            var userInfo = UserContext.GetLoginUser();
            // Runs before GetByPage, so whatever it adds to queryparameters also applies to this
            // page query.
            AddLoggerUserSearchParameter(queryparameters, invOwnerUnitey);

            var query = invOwnerInfo.GetByPage(queryparameters).ToList();

            foreach (var detail in query)
            {
                var dto = new InvOtransferDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(detail, dto);

                // Set after Map so the status text always comes from the mapped status code and
                // replaces whatever the mapper wrote into OTRANSFER_STATUS_SC.
                dto.OTRANSFER_STATUS_SC = dto.OTRANSFER_STATUS_CODE.ToString();

                // The result is reassigned, so the list holds the object ToConvertValue returns
                // and not the mapped instance.
                dto = dto.ToConvertValue<InvOtransferDetailQueryDTO>(true, 5);

                list.Add(dto);
            }

            return list;
        }

        /// <summary>
        /// 获取货权转移拣货明细列表
        /// </summary>
        /// <param name="queryparameters">查询条件对象</param>
        /// <returns>集合</returns>
        public List<InvOtransferOpickDetailQueryDTO> GetInvOtransferPickDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string logUserCode = string.Empty;

            List<InvOtransferOpickDetailQueryDTO> list = new List<InvOtransferOpickDetailQueryDTO>();

            IWmsWorkContext invOwnerUnitey = UnityTool.GetUnityContainer(ref wh);


            CrudRepository<inv_otransfer_opick_detail> invOwnerInfo = invOwnerUnitey.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var userInfo = UserContext.GetLoginUser();
            // Same filter step as the detail query, again applied before paging.
            AddLoggerUserSearchParameter(queryparameters, invOwnerUnitey);

            var query = invOwnerInfo.GetByPage(queryparameters).ToList();

            foreach (var detail in query)
            {
                var dto = new InvOtransferOpickDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(detail, dto);

                // As in the detail list, the status text is taken from the mapped code.
                dto.OTRANSFER_STATUS_SC = dto.OTRANSFER_STATUS_CODE.ToString();

                dto = dto.ToConvertValue<InvOtransferOpickDetailQueryDTO>(true, 5);

                list.Add(dto);
            }

            return list;
        }
        /// <summary>
        /// 货权转移单分配
        /// </summary>
        /// <param name="FromList"></param>
        /// <param name="ToList"></param>
        /// <param name="allocateQty"></param>
        /// <param name="surplusQty"></param>
        /// <param name="toQty"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> SaveInvOtransferAllocate(List<InvOtransferDetailFromData> FromList, List<InvOtransferDetailToData> ToList, string allocateQty, string surplusQty, string toQty, WHConfigQueryDTO wh)
        {
            var invAdjWorkUnity = UnityTool.GetUnityContainer(ref wh);
            var list = new List<SyncResult>();
            // Forwards to the InvInfoService overload that takes from/to data, passing fixed
            // values for its remaining parameters. The returned list is passed back unchanged.
            return invAdjWorkUnity.Resolve<InvInfoService>().SaveInvOtransferAllocate(FromList, ToList, allocateQty,surplusQty,toQty, wh, null, null, false, "", false, "", "");
        }

        /// <summary>
        /// 货权转移单分配
        /// </summary>
        /// <param name="invOtransferDetailList"></param>
        /// <param name="whInfo"></param>
        /// <returns></returns>
        public List<SyncResult> SaveInvOtransferAllocate2(List<InvOtransferDetailEditDTO> invOtransferDetailList, WHConfigQueryDTO whInfo)
        {
            var invInfoUnity = UnityTool.GetUnityContainer(ref whInfo);

            // Uses the InvInfoService overload that takes edit DTOs, and returns its per-row
            // results as they are.
            return invInfoUnity.Resolve<InvInfoService>().SaveInvOtransferAllocate(invOtransferDetailList, whInfo);
        }

        /// <summary>
        /// 货权转移单分配
        /// </summary>
        /// <param name="otransferid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public SyncResult OtransferAllocate(string otransferid, WHConfigQueryDTO wh)
        {
            var invInfoUnity = UnityTool.GetUnityContainer(ref wh);

            List<SyncResult> syncResult = invInfoUnity.Resolve<InvInfoService>().OtransferAllocate(otransferid, wh);
            // Returns the first result marked "N". If there is none, or the list is empty, it
            // returns a new "Y" result, so the fields of successful entries are not passed on.
            // Example: [Y, N(msg A), N(msg B)] returns the entry with msg A.
            if (syncResult.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                return syncResult.FirstOrDefault(f => f.IS_OK == "N");
            }

            return new SyncResult()
            {
                IS_OK = "Y",
            };
        }

        /// <summary>
        /// 货权转移单收费-确认
        /// </summary>
        /// <param name="otransferid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public SyncResult OTransferChargeCostAndConfirm(string otransferid, WHConfigQueryDTO wh)
        {
            var invInfoUnity = UnityTool.GetUnityContainer(ref wh);

            var serviceInfoService = invInfoUnity.Resolve<InvInfoService>();
            // Any exception from computing or saving the charge becomes an "N" result carrying
            // ex.Message instead of being rethrown; OtransferAllocate and OtransferConfirm have no
            // such catch.
            try
            {
                CostInfoEditDTO costInfoEditDTO = serviceInfoService.OTransferChargeCost(otransferid, wh);
                // A null cost means there is nothing to save, and the method still reports "Y".
                if (costInfoEditDTO != null)
                {
                    // The save gets an empty list as its third argument, so only the computed cost
                    // DTO is passed in.
                    serviceInfoService.SaveChargeCost(otransferid, costInfoEditDTO, new List<CostInfoQueryDTO>(),wh);
                }
            }
            catch (Exception ex)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                };
            }
            return new SyncResult()
            {
                IS_OK = "Y",
            };
        }

        /// <summary>
        /// 货权转移确认
        /// </summary>
        /// <param name="otransferid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public SyncResult OtransferConfirm(string otransferid, WHConfigQueryDTO wh)
        {
            var invInfoUnity = UnityTool.GetUnityContainer(ref wh);

            // Same collapse as allocation: the first "N" entry is returned, otherwise a new "Y"
            // result.
            var syncResult = invInfoUnity.Resolve<InvInfoService>().OtransferConfirm(otransferid, wh);
            if (syncResult.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                return syncResult.FirstOrDefault(f => f.IS_OK == "N");
            }
            
            return new SyncResult()
            {
                IS_OK = "Y",
            };
        }

        #endregion 货权转移

        #region 调整
        /// <summary>
        /// 获取库存调整单集合
        /// </summary>
        /// <param name="queryparameters">查询条件对象</param>
        /// <returns>集合</returns>
        public List<InvAdjQueryDTO> GetInvAdjListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string logUserCode = string.Empty;

            List<InvAdjQueryDTO> list = new List<InvAdjQueryDTO>();

            IWmsWorkContext invOwnerUnitey = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_adj> invOwnerInfo = invOwnerUnitey.Resolve<CrudRepository<inv_adj>>();
            var userInfo = UserContext.GetLoginUser();
            // Applied before paging, as in the transfer detail queries.
            AddLoggerUserSearchParameter(queryparameters, invOwnerUnitey);

            var query = invOwnerInfo.GetByPage(queryparameters).ToList();

            foreach (var detail in query)
            {
                var dto = new InvAdjQueryDTO();
                WmsAutoMapper.Mapper.Map(detail, dto);

                // Unlike the transfer detail lists, no status text is derived here; only the
                // ToConvertValue step is applied.
                dto = dto.ToConvertValue<InvAdjQueryDTO>(true, 5);

                list.Add(dto);
            }

            return list;
        }

        /// <summary>
        /// 获取库存调整单明细列表
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<InvAdjDetailQueryDTO> GetInvAdjDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string logUserCode = string.Empty;

            List<InvAdjDetailQueryDTO> list = new List<InvAdjDetailQueryDTO>();

            IWmsWorkContext invOwnerUnitey = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_adj_detail> invOwnerInfo = invOwnerUnitey.Resolve<CrudRepository<inv_adj_detail>>();
            var userInfo = UserContext.GetLoginUser();
            AddLoggerUserSearchParameter(queryparameters, invOwnerUnitey);

            var query = invOwnerInfo.GetByPage(queryparameters).ToList();

            foreach (var detail in query)
            {
                var dto = new InvAdjDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(detail, dto);

                // Each adjustment detail is mapped and converted one by one, in page order.
                dto = dto.ToConvertValue<InvAdjDetailQueryDTO>(true, 5);

                list.Add(dto);
            }

            return list;
        }
        #endregion 调整

        /// <summary>
        /// 取得所在仓的合同
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<BillingContractQueryDTO> GetContractByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            // Uses the generic CrudRepositoryBase with an entity type argument instead of a typed
            // CrudRepository, and maps the whole page in a single call.
            List<billing_contract> query = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepositoryBase>().GetByPage<billing_contract>(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<billing_contract>, List<BillingContractQueryDTO>>(query);
        }
    }

}
