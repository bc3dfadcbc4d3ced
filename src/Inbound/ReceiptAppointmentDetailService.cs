/*
 * Creates and edits a receipt's dock appointment lines (receipt_appointment_detail) in batches.
 * Create takes the receipt id from the first item and checks the receipt through CacheReceiptInfo.
 * It then turns each DTO into an entity with Generate and inserts them all with one commit.
 * LINE_ID values come from a counter held in the lineId field. Edits runs Edit for each item; Edit
 * loads the stored line through Init, copies the DTO onto it and keeps its status. The receipt,
 * lineId, details and appointmentDetail fields carry state from one call to the next, so calls on
 * the same instance see each other's values.
 */
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Transfer;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.FeeTools;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Setting;
using SCM.JobCenter.Utils;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 入库管理-月台预约服务
    /// </summary>
    public partial class ReceiptAppointmentDetailService
    {
        private IWmsWorkContext unity = DependencyContext.Resolve<IWmsWorkContext>();
        private CrudRepositoryBase repo = new CrudRepositoryBase();
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = new UnitOfWorkWrap<scmwmsContext>();
         
        private receipt receipt = null;
        private BaseService baseService = new BaseService(); 

        /// <summary>
        /// Last LINE_ID handed out by GenerateDetailMaxLineId; 0 means the receipt's stored maximum
        /// still has to be read.
        /// </summary>
        private decimal lineId = 0;
        private receipt_appointment_detail appointmentDetail;
        private List<receipt_appointment_detail> details ;
        //缓存内置服务
        private CacheReceiptInfo cacaheReceiptData = DependencyContext.Resolve<CacheReceiptInfo>(); 
        /// <summary>
        /// 初始化 
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        public void Init(string receiptId, decimal lineId)
        {
            // Leaves appointmentDetail null when no row has this receipt id and line id, and
            // CheckExist turns that into a BusinessException.
            appointmentDetail = Get(receiptId, lineId);
        }
        public void Create(List<ReceiptAppointmentDetailEditDTO> datas)
        {
            CheckHasData(datas);
            // Clears the counter left by an earlier call. Without it, the next LINE_ID would
            // continue from the previous batch, possibly one for another receipt, instead of from
            // this receipt's stored maximum.
            Reset();
            // Every item is bound to the first item's receipt: the loop below overwrites each
            // RECEIPT_ID with it, so a batch with mixed receipt ids lands under one receipt.
            var receiptId = datas.FirstOrDefault().RECEIPT_ID;
            receipt = cacaheReceiptData.Get(receiptId);
            CheckReceiptExist();//检查交接单是否存在
            //遍历批量创建
            details = new List<receipt_appointment_detail>();
            foreach (var data in datas)
            {
                data.RECEIPT_ID = receiptId;
                // Example: if the receipt already has lines up to 3, a batch of three gets LINE_ID
                // 4, 5 and 6, with only one query for the maximum.
                details.Add(Generate(data));    
            }
            // All rows are inserted together and committed once, and only after every DTO has been
            // mapped.
            unitOfWorkWrap.Insert(details);
            unitOfWorkWrap.Commit();
        }

        private void Reset()
        {
            lineId = 0;
            details = null;
        }

        private receipt_appointment_detail Get(string receiptId, decimal lineId)
        {
            return repo.GetByID<receipt_appointment_detail>(receiptId, lineId);
        }

        /// <summary>
        /// The next LINE_ID of the receipt's appointment lines: the stored maximum is read once after Reset, then counted on.
        /// </summary>
        private decimal GenerateDetailMaxLineId(string receiptId)
        {
            if (lineId == 0)
            {
                // Max over a nullable projection yields null for a receipt with no lines, and ??
                // turns that into 0, so the first line becomes 1.
                lineId = repo.GetQueryableByQuery<receipt_appointment_detail>(d => d.RECEIPT_ID == receiptId).Max(d => (decimal?)d.LINE_ID) ?? 0;
            }
            return ++lineId;
        }
        public receipt_appointment_detail Generate(ReceiptAppointmentDetailEditDTO data)
        {
            //设置月台预约状态默认值为新建
            data.APPOINTMENT_STATUS = AppointmentStatus.New.OrdinalCode();//默认为新建
            var model = AutoMapperTool.Map<ReceiptAppointmentDetailEditDTO, receipt_appointment_detail>(data, new receipt_appointment_detail());
            model.ConvertNULL(autoConvertAllownull: true);
            baseService.AutoFillModelData(model);
            model.WH_ID = CommonMethod.GetWhGid(unity);
            // LINE_ID is assigned last and depends on the lineId counter, so calling Generate
            // without a preceding Reset continues from whatever value the field holds.
            model.LINE_ID = GenerateDetailMaxLineId(data.RECEIPT_ID);
            return model;
        }

        public void Edits(List<ReceiptAppointmentDetailEditDTO> datas)
        {
            CheckHasData(datas);
            var receiptId = datas.FirstOrDefault().RECEIPT_ID;
            receipt = cacaheReceiptData.Get(receiptId);
            // Only the first item's receipt is checked here; each Edit then loads its line by its
            // own RECEIPT_ID and LINE_ID.
            CheckReceiptExist();//检查交接单是否存在
            //遍历批量编辑
            foreach (var data in datas)
            {
                Edit(data);
            }
            // One commit after all items, following the repo.Update done in each Edit.
            unitOfWorkWrap.Commit();
        }

        public void Edit(ReceiptAppointmentDetailEditDTO data)
        {
            CheckRequire(data);
            Init(data.RECEIPT_ID, data.LINE_ID);
            CheckExist();//检查数据是否存在
            // Copies the stored status into the DTO before mapping, so the mapper writes the
            // existing APPOINTMENT_STATUS back and an edit can't change it.
            data.APPOINTMENT_STATUS = appointmentDetail.APPOINTMENT_STATUS.ToString();
            WmsAutoMapper.Mapper.Map(data, appointmentDetail);
            appointmentDetail.ConvertNULL(autoConvertAllownull: true);
            baseService.AutoFillModelData(appointmentDetail);
            repo.Update(appointmentDetail);
        }
        private void CheckHasData(List<ReceiptAppointmentDetailEditDTO> datas)
        {
            // The whole batch is rejected with a BusinessException before anything is read or
            // written.
            if (datas.IsEmpty())
            {
                throw new BusinessException(C.R("ReceiptAppointmentDetailService_Check1"));
            }
        }
        private void CheckRequire(ReceiptAppointmentDetailEditDTO data)
        {
            if (String.IsNullOrEmpty(data.RECEIPT_ID))
            {
                throw new BusinessException(string.Format(C.R("ReceiptAppointmentDetailService_Check2"), "RECEIPT_ID"));
            }
            // Generated LINE_ID values start at 1, so zero or a negative value can't name a line
            // created by Generate.
            if (data.LINE_ID <= 0)
            {
                throw new BusinessException(string.Format(C.R("ReceiptAppointmentDetailService_Check2"), "LINE_ID"));
            }
        }

        private void CheckReceiptExist()
        {
            if (receipt == null)
            {
                throw new BusinessException(C.R("ReceiptAppointmentDetailService_Check3"));
            }
        }

        private void CheckExist()
        {
            if (appointmentDetail == null)
            {
                throw new BusinessException(C.R("ReceiptAppointmentDetailService_Check4"));
            }
        }

        private decimal GetDetailMaxLineId(string receiptId)
        {
            return repo.GetQueryableByQuery<receipt_appointment_detail>(a => a.RECEIPT_ID == receiptId, false).OrderByDescending(a => a.LINE_ID).Select(w => w.LINE_ID).FirstOrDefault();  
        }
    }
}
