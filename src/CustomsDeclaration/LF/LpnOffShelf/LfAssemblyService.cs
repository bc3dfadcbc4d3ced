/*
 * Builds assembly-order views through the IGenerateService interface, in the same shape as the
 * disassembly service. The constructor resolves the repository and unit of work from the context
 * and loads the ASSEMBLY_STATUS code rows once. GenerateData and GetAllocatedDetail both use those
 * rows to turn a raw status into its SYS_CODE_DESCR_CH text. GenerateData totals one order's pick
 * details, and GetAllocatedDetail adds lot attributes to searched pick details.
 * UpdatePickDetailUdf writes UDF values onto pick details whose AMD_UDF1 is still empty.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.CustomsDeclaration.NORVERIA;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf
{
    public class LfAssemblyService : IGenerateService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitOfWork;
        IAssemblyService assemblyService;
        List<sys_code_detail> codeDetails;

        public LfAssemblyService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The codes are cached per service instance, so every later lookup is in memory.
            codeDetails = _repo.GetByQuery<sys_code_detail>(x => x.SYS_CODE_TYPE == SysCodeSetting.ASSEMBLY_STATUS, true, true);
        }
        public WorkOrderQueryDTO GenerateData(string orderId)
        {
            // GetByID's result is used without a check, so a missing order fails when its fields
            // are read.
            var order = _repo.GetByID<assembly_order>(orderId);
            var details = _repo.GetByQuery<assembly_pick_detail>(x => x.ASSEMBLY_ID == orderId);
            // ORDER_STATUS is null when no code matches. The date is empty when ASSEMBLY_DATE is
            // null. The .Value reads throw on a null quantity, and an order without details totals
            // 0.
            WorkOrderQueryDTO dto = new WorkOrderQueryDTO()
            {
                ORDER_ID = orderId,
                ORDER_TYPE = "组装工作单",
                EXTERNAL_ORDER_ID = order.EXTERNAL_ASSEMBLY_ID,
                ORDER_STATUS = codeDetails.FirstOrDefault(x => x.SYS_CODE == order.ASSEMBLY_STATUS.ToString())?.SYS_CODE_DESCR_CH,

                EXPECT_SHIPPED_DATE = order.ASSEMBLY_DATE == null ? "" : order.ASSEMBLY_DATE.Value.ToDate("-"),
                TOTAL_QTY = order.ASSEMBLY_QTY.Value,
                TOTAL_ALLOCATED_QTY = details.Sum(x => x.ALLOCATED_QTY.Value),
                TOTAL_PICKED_QTY = details.Sum(x => x.PICKED_QTY.Value)
            };
            return dto;
        }

        public List<AllocatedDetailQueryDTO> GetAllocatedDetail(SearchParameters search)
        {
            var queryResult = _repo.GetQueryableByQuery<assembly_pick_detail>(search).ToList();
            // Distinct lots let one lot_attribute query serve every detail instead of one query
            // per row.
            var lotIds = queryResult.Select(x => x.LOT).Distinct().ToList();
            var lotDatas = _repo.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT), true, true);
            var taskResult = queryResult.Select(item =>
            {
                var dto = new AllocatedDetailQueryDTO();
                dto.Extend(item);
                dto.ORDER_STATUS = item.ASSEMBLY_STATUS;
                // The raw status copied just above is replaced by its description, or by null if
                // no code row matches.
                dto.ORDER_STATUS = codeDetails.FirstOrDefault(x => x.SYS_CODE == dto.ORDER_STATUS.ToString())?.SYS_CODE_DESCR_CH;
                var lot = lotDatas.FirstOrDefault(x => x.LOT == item.LOT);
                // Without a matching lot, EXTERNAL_LOT and PRODUCE_DATE keep whatever Extend
                // copied from the detail.
                if (lot != null)
                {
                    dto.EXTERNAL_LOT = lot.EXTERNAL_LOT;
                    dto.PRODUCE_DATE = lot.PRODUCE_DATE;
                }
                return dto;
            }).ToList();
            return taskResult;
        }

        public void UpdatePickDetailUdf(LaunchProducePickTaskDTO dto, UDFSettingDTO udfDTO)
        {
            _repo.GetByQuery<assembly_pick_detail>(x => x.ASSEMBLY_ID == dto.ORDER_ID && string.IsNullOrEmpty(x.AMD_UDF1)).OrderBy(c => c.LINE_ID).Take(dto.QTY).ToList().ForEach(x =>
            {
                // Uses an empty source prefix and an "AMD_" target prefix.
                x.ExtendPrefixToOtherPrefix(udfDTO, "", "AMD_");
            });
        }
    }
}
