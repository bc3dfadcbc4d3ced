/*
 * Adds equipment (case) detail rows to a receipt during pre-receiving inspection, together with
 * their initial status records. Init stores the receipt ids and the case ids per receipt and loads
 * the existing equipment details for those receipts. Exceute then works on the receipt named by
 * the cached related data's OrderId: it inserts a detail for each case id not yet recorded and,
 * for each new detail, status rows taken from the EquipmentStatus conversion dictionary. Inserts
 * are queued on the unit of work wrapper, so nothing is written here, and Init must run before
 * Exceute.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log4Net;
using SCM.RoleManage.DTO;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConvertValue;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO
{
    public class InspectPreReceivingProcess : BaseService, ICommandProcessor
    {
        /// <summary>
        /// 单元池
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 仓储
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 更新
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InspectPreReceivingProcess(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // Warehouse config and cached receipt data are resolved once at construction;
            // relatedData.OrderId chooses the receipt that SaveEquipment handles.
            this.wh = unity.Resolve<WHConfigQueryDTO>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        /// <summary>
        /// 相关数据
        /// </summary>
        protected CacheReceiptRelatedData relatedData;

        /// <summary>
        /// 单号
        /// </summary>
        private List<string> _orderIds;

        /// <summary>
        /// 相关设备托运明细
        /// </summary>
        private List<receipt_equipment_detail> EquDetails;

        /// <summary>
        /// 仓库数据
        /// </summary>
        WHConfigQueryDTO wh;

        /// <summary>
        /// 设备箱子
        /// </summary>
        private Dictionary<string, List<string>> _receiptCase = null;

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(List<string> orderIds, Dictionary<string, List<string>> receiptCase)
        {
            _orderIds = orderIds;
            _receiptCase = receiptCase;
            // Existing equipment rows are loaded right away, so the list reflects the database at
            // Init time, not at Exceute time.
            GetEquDetails();
        }

        /// <summary>
        /// 取相关数据
        /// </summary>
        public void GetEquDetails()
        {
            // Only rows belonging to the receipts given to Init are read.
            EquDetails = repo.GetByQuery<receipt_equipment_detail>(x => _orderIds.Contains(x.RECEIPT_ID), true, false);
        }

        /// <summary>
        /// 执行处理
        /// </summary>
        public void Exceute()
        {
            //保存设备托运明细
            SaveEquipment();
        }

        private void SaveEquipment()
        {
            string receiptId = relatedData.OrderId;
            // The indexer throws when the map has no entry for this receipt, so Init must have
            // been given one; an entry with a null or empty list inserts nothing.
            var checkInModel = _receiptCase[receiptId];
            if (checkInModel == null || !checkInModel.Any())
                return;
            var equDetail = EquDetails.Where(x => x.RECEIPT_ID == receiptId)?.ToList();
            decimal lineId = equDetail == null || !equDetail.Any() ? 1 : equDetail.Max(p => p.LINE_ID) + 1;
            foreach (var caseId in checkInModel)
            {
                var equ = equDetail?.FirstOrDefault(x => x.EQUIPMENT_NO == caseId);
                if (equ == null)
                {
                    var equipmentDetailDTO = new ReceiptEquipmentDetailEditDTO()
                    {
                        RECEIPT_ID = receiptId,
                        LINE_ID = lineId++,
                        EQUIPMENT_NO = caseId,
                        EQIPMENT_STATUS = OrderStatus.New.ToString()
                    };
                    // The DTO is mapped onto a fresh entity, which is then passed to
                    // AutoFillModelData from BaseService before the insert is queued.
                    var equipmentDetail = WmsAutoMapper.Mapper.Map<ReceiptEquipmentDetailEditDTO, receipt_equipment_detail>(equipmentDetailDTO, new receipt_equipment_detail());
                    AutoFillModelData(equipmentDetail);
                    unitOfWorkWrap.Insert(equipmentDetail);
                    //插入直接到预配时 的设备状态
                    SaveEquipmentStatus(equipmentDetailDTO);
                }
            }
        }

        /// <summary>
        /// 插入设备状态
        /// </summary>
        private void SaveEquipmentStatus(ReceiptEquipmentDetailEditDTO equipmentDetailDTO)
        {
            var dic = new ConvertCustStatusCode().GetConvertDictionary("EquipmentStatus");
            foreach (var item in dic)
            {
                // Only dictionary entries with the keys "10", "20" and "30" become status rows;
                // the key is used both as STATUS and, converted to a number, as SEQ_NO, and the
                // dictionary value becomes STATUS_NAME.
                if (new string[] { "10", "20", "30" }.Contains(item.Key))
                {
                    // Each status row gets its own GUID, written as 32 hex digits without hyphens.
                    var equStatus = new receipt_equipment_status()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        SEQ_NO = Convert.ToDecimal(item.Key),
                        STATUS = item.Key,
                        STATUS_NAME = item.Value,
                        RECEIPT_ID = equipmentDetailDTO.RECEIPT_ID,
                        LINE_ID = equipmentDetailDTO.LINE_ID
                    };
                    // Only the "10" row is marked as executed, with the warehouse's WH_GID as
                    // executor and the current time as both start and end; the other rows leave
                    // these fields unset.
                    if (item.Key == "10")
                    {
                        equStatus.EXECUTE_BY = wh.WH_GID;
                        equStatus.EXECUTE_B_DATE = DateTime.Now;
                        equStatus.EXECUTE_E_DATE = DateTime.Now;
                    }
                    AutoFillModelData(equStatus);
                    unitOfWorkWrap.Insert(equStatus);
                }
            }
        }
    }
}
