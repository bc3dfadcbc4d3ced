/*
 * Reads and updates value-added-service orders. GenerateData builds an order summary with totals,
 * GetAllocatedDetail lists pick lines with their lot attributes, and UpdatePickDetailUdf copies
 * UDF settings onto pick lines. Status codes are turned into Chinese descriptions through the
 * VAS_STATUS code list that the constructor loads once and the first two methods share.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Transactions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf
{
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.DAL;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Helper;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Enum;
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.DTO.CustomsDeclaration.NORVERIA;
    using SCM.WMS7.DTO.Customization.LF;
    using SCM.WMS7.Service.Common.Helper.StrategyEngine;
    using SCM.WMS7.DTO.Api;
    using System.Linq.Expressions;

    public class LfVasOrderService : IGenerateService
    {

        private Quantum.Framework.IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public LfVasOrderService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitOfWork = unitOfWork;
            // Loaded once per instance, so status codes added to the code table later are not seen
            // by this instance.
            this.codeDetails = repo.GetByQuery<sys_code_detail>(x => x.SYS_CODE_TYPE == SysCodeSetting.VAS_STATUS, true, true);
        }
        List<sys_code_detail> codeDetails;

        #region 获取单据列表信息
        public WorkOrderQueryDTO GenerateData(string orderId)
        {
            var orderMaster = _repo.GetByID<vas_order>(orderId);
            var workOrderDetails = _repo.GetByQuery<vas_pick_detail>(x => x.VAS_ORDER_ID == orderId);
            var result = new WorkOrderQueryDTO()
            {
                ORDER_ID = orderId,
                ORDER_TYPE = "增值服务单",
                EXTERNAL_ORDER_ID = orderMaster.EXTERNAL_VAS_ID,
            };

            // The numeric status is matched as a string against SYS_CODE; no match leaves
            // ORDER_STATUS null.
            result.ORDER_STATUS = codeDetails.FirstOrDefault(x => x.SYS_CODE == orderMaster.VAS_STATUS_SC.ToString())?.SYS_CODE_DESCR_CH;
            result.EXPECT_SHIPPED_DATE = orderMaster.VAS_ORDER_DATE.HasValue ? orderMaster.VAS_ORDER_DATE.Value.ToDate() : "";
            result.TOTAL_QTY = orderMaster.TOTAL_VASED_QTY;
            // ALLOCATED_QTY and PICKED_QTY are read with .Value, so every pick line must have both
            // set; a null throws InvalidOperationException.
            result.TOTAL_ALLOCATED_QTY = workOrderDetails.Sum(x => x.ALLOCATED_QTY.Value);
            result.TOTAL_PICKED_QTY = workOrderDetails.Sum(x => x.PICKED_QTY.Value);
            return result;
        }
        #endregion

        #region 获取单据详情分配信息
        public List<AllocatedDetailQueryDTO> GetAllocatedDetail(SearchParameters search)
        {
            var workOrderDetails = _repo.GetQueryableByQuery<vas_pick_detail>(search).ToList();

            var lotIds = workOrderDetails.Select(x => x.LOT).Distinct().ToList();

            // Lot attributes for all lines are fetched in one query and matched in memory below.
            var lotDatas = _repo.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT), true, true);

            return workOrderDetails.Select(item =>
            {
                var dto = new AllocatedDetailQueryDTO();
                dto.Extend(item);
                dto.ORDER_STATUS = item.VAS_STATUS_SC.ToString();
                // The raw status code is replaced by its description, or by null when the code
                // list has no entry.
                dto.ORDER_STATUS = codeDetails.FirstOrDefault(x => x.SYS_CODE == dto.ORDER_STATUS.ToString())?.SYS_CODE_DESCR_CH;

                var lotData = lotDatas.FirstOrDefault(x => x.LOT == item.LOT);
                // Without a matching lot, EXTERNAL_LOT and PRODUCE_DATE keep whatever Extend
                // copied.
                if (lotData != null)
                {
                    dto.EXTERNAL_LOT = lotData.EXTERNAL_LOT;
                    dto.PRODUCE_DATE = lotData.PRODUCE_DATE;
                }

                return dto;
            }).ToList();
        }
        #endregion

        #region 货品下架任务UDF保存
        public void UpdatePickDetailUdf(LaunchProducePickTaskDTO dto, UDFSettingDTO udfDTO)
        {
            var workOrderDetails = _repo.GetByQuery<vas_pick_detail>(x => x.VAS_ORDER_ID == dto.ORDER_ID && string.IsNullOrEmpty(x.VPD_UDF1))
                .OrderBy(c => c.LINE_ID)
                .Take(dto.QTY)
                .ToList();

            workOrderDetails.ForEach(x => { x.ExtendPrefixToOtherPrefix(udfDTO, "", "VPD_"); });
        }
        #endregion
    }
}
