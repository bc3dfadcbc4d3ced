/*
 * Turns serial numbers supplied per assembly pick detail into assembly_serial_detail rows for one
 * assembly order and queues them for insert. Init registers the order id with the related-data
 * source and caches the order. The DTO overload of SetProcessData stores the pick-detail-to-DTO
 * map. CreateSerials then checks the order, the map and serial uniqueness, maps and stamps the
 * rows, and hands them to the unit of work. Init and that SetProcessData overload must both run
 * before CreateSerials, since its checks read the cached order and map.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public class AssemblySerialProcessor : IAssemblySerialProcessor
    {
        private IAssemblyOrderRelatedData relatedData;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Pick detail mapped to the serial DTOs entered for it; only the value lists are turned
        /// into rows.
        /// </summary>
        private Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> processData;
        private InvSerialService serialService;
        private BaseService fillService;
        private assembly_order order;

        public AssemblySerialProcessor(IAssemblyOrderRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWork, InvSerialService serialService
            , BaseService fillService)
        {
            this.relatedData = relatedData;
            this.unitOfWork = unitOfWork;
            this.serialService = serialService;
            this.fillService = fillService;
        }

        public assembly_order Order {
            get { return order; }
        }

        public void Init(string assemblyId)
        {
            this.relatedData.Register(assemblyId);
            // May be null; CreateSerials checks for that before anything else reads it.
            this.order = this.relatedData.GetOrder();
        }

        /// <summary>
        /// 生成序列号至组装单
        /// </summary>
        public List<assembly_serial_detail> CreateSerials()
        {
            // The order of the checks matters: CheckHasProcessData reads Order.ASSEMBLY_ID for its
            // message, so the null-order check has to come first.
            this.CheckExist();
            this.CheckHasProcessData();
            this.CheckSerialsIsRepeat();
            List<assembly_serial_detail> serials = this.BuildSerials();
            SetDefault(serials);
            // The rows are only passed to the unit of work here, and the same stamped instances
            // are returned to the caller.
            unitOfWork.Insert(serials);
            return serials;
        }

        private void SetDefault(List<assembly_serial_detail> serials)
        {
            foreach (var item in serials)
            {
                // Each row gets a new GUID and the SerialCreated status ordinal before the fill
                // service runs on it.
                item.GUID = CommonMethod.GenerateGUID();
                item.SERIAL_STATUS = AssemblySerialDetailStatus.SerialCreated.Ordinal();
                fillService.AutoFillModelData(item);
            }
        }

        private List<assembly_serial_detail> BuildSerials()
        {
            var serials = new List<assembly_serial_detail>();
            foreach (var item in this.processData)
            {
                // Each DTO list is mapped into a new entity list; the pick detail key is not read,
                // so each row carries only what its DTO holds.
                var itemSerials = AutoMapperTool.Map<List<AssemblySerialDetailEditDTO>, List<assembly_serial_detail>>(item.Value, new List<assembly_serial_detail>());
                serials.AddRange(itemSerials);
            }
            return serials;
        }

        private void CheckExist()
        {
            if (this.order == null)
            {
                throw new BusinessException($"组装单【{relatedData.OrderId}】不存在或已删除");
            }
        }

        private void CheckSerialsIsRepeat()
        {
            var serials = this.processData.Values
                .SelectMany(s => s.Select(a => a.SERIAL_NO)).ToList();
            // Duplicates are counted across all pick details together: serials A, B, A give 2
            // distinct values against 3 entries, so the whole batch is rejected and nothing is
            // built.
            if (serials.Distinct().Count() != serials.Count)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]序列号数据重复"),
                               "SERIAL_NO".R(), serials.Plain()));
            }
        }

        private void CheckHasProcessData()
        {
            if (this.processData.IsEmpty())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有序列号数据"),
                               "ASSEMBLY_ID".R(), this.Order.ASSEMBLY_ID));
            }

        }

        public void SetProcessData(Dictionary<assembly_pick_detail, List<string>> serials)
        {
        }

        public void SetProcessData(Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> processData)
        {
            this.processData = processData;
        }
    }
}
