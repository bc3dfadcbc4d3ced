/*
 * Turns received receipt_detail_history rows for one SKU into lpn_detail case records. Unless
 * limited to case creation, it also adds the received quantity to a matching
 * receipt_equipment_detail. A caller first calls Init, optionally SetGenerateProcess or
 * SetCreateInvCaseOnly, and then Exceute or CreateInvCaseDetail with the rows. The rows are kept
 * in Data, and every step reads its receipt, pack and SKU from the first row, so a batch is
 * expected to share them. Case records are inserted into the shared unitOfWork as they are built,
 * with inner cases going in before their master case.
 */
using Autofac;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.ContractEnumBase;
using SCM.Contract.WMS7.IService.ContractServiceBase;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Validation;
using SCM.WMS7.Service.Common.Processor.Validation.Standard;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Transactions;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class ReceivingInvLpnDetailProcess : IDataProcessor<receipt_detail_history>
    {
        CrudRepositoryBase repo;
        /// <summary>
        /// When true, Exceute rejects a batch whose rows carry more than one KEY_LOT.
        /// </summary>
        bool isSplitCase;
        BaseService autofillService;
        CacheReceiptRelatedData relatedData;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        ISkuPackService packInfo;
        /// <summary>
        /// Written to LPN_ID of every generated case; a null or empty value becomes
        /// DataNull.TheNull.
        /// </summary>
        string lpnId;
        bool isCreateInvCaseOnly;
        bool isGenerateCaseInner;
        ReceivingGenerateDataProcess generateDataProcess;

        #region ctor 
        public ReceivingInvLpnDetailProcess(CacheReceiptRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, ISkuPackService packInfo)
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.unitOfWork = unitOfWork;
            this.packInfo = packInfo;
            this.autofillService = new BaseService();
        }

        /// <summary>
        /// Must run before each batch; the values stay in the fields for later calls until the next
        /// Init.
        /// </summary>
        public void Init(bool isSplitCase,string lpnId, bool isGenerateCaseInner = false)
        {
            this.isSplitCase = isSplitCase;
            this.lpnId = lpnId;
            this.isGenerateCaseInner = isGenerateCaseInner;
        }

        public void SetCreateInvCaseOnly()
        {
            isCreateInvCaseOnly = true;
        }
        #endregion 

        public List<receipt_detail_history> Data { get; private set; }

        /// <summary>
        /// The lot check runs before Data is replaced, so a rejected batch leaves the previous Data
        /// in place.
        /// </summary>
        public void Exceute(List<receipt_detail_history> data)
        {
            CheckKeyLotsUnique(data);

            this.Data = data;
            CreateInvCaseDetail();

            if (isCreateInvCaseOnly)
                return;

            UpdateReceiptEquipmentDetail();
        }

        /// <summary>
        /// Entry point that skips both the KEY_LOT check and the equipment update and only creates
        /// case records.
        /// </summary>
        public void CreateInvCaseDetail(List<receipt_detail_history> data)
        {
            this.Data = data;
            CreateInvCaseDetail();
        }

        private void CheckKeyLotsUnique(List<receipt_detail_history> data)
        {
            if (!isSplitCase)
                return;

            if (data.Select(n => n.KEY_LOT).Distinct().Count() > 1)
                throw new BusinessException(string.Format(C.R("该物料[{0}]收货产生多个关键批次,请检查批次模板和入库明细设置"), data.First().SKU_ID));
        }

        private void CreateInvCaseDetail()
        {
            // An empty Data makes First throw here, before anything is inserted.
            relatedData.Register(Data.First().RECEIPT_ID);
            packInfo.Init(Data.First().PACK_ID);

            decimal totalQty = Data.Sum(n => n.RECEIVED_QTY).GetValueOrDefault();
            int innerQty = 0;
            int innerPackCount = 0;
            decimal innerLeftQty = 0m;
            // Inner cases are made when either this instance's flag or the linked generator's flag
            // is set. Example: case pack 24, inner pack 6 and total 50 give innerQty 4 per case,
            // innerPackCount ceil(50/6)=9 and innerLeftQty 2.
            if (isGenerateCaseInner || (generateDataProcess != null && generateDataProcess.IsGenerateCaseInner))
            {
                innerQty = Convert.ToInt32(packInfo.CasePack.PACK_QTY.Value / packInfo.InnerPack.PACK_QTY.Value);
                innerPackCount = Convert.ToInt32(Math.Ceiling(totalQty / (decimal)packInfo.InnerPack.PACK_QTY));
                innerLeftQty = totalQty % packInfo.InnerPack.PACK_QTY.Value;
            }

            int innerIndex = 0;
            // Rows are grouped by their incoming CASE_ID, largest summed quantity first, so fuller
            // cases receive inner cases first. Continuing the example with three cases, the first
            // two get inner cases 001 to 004 each (innerIndex 1 to 8) and the third gets only 001
            // (innerIndex 9).
            foreach (var g in Data.GroupBy(n => n.CASE_ID).Select(n => new { FirstItem = n.First(), ReceivedQty = n.Sum(m => m.RECEIVED_QTY) }).OrderByDescending(n => n.ReceivedQty).ToArray())
            {
                var d = g.FirstItem;
                var caseId = d.CASE_ID;

                var masterCase = GenerateLpnDetail(caseId, d);
                int caseIndex = 0;
                // The loop stops at innerQty per case or once the running innerIndex reaches
                // innerPackCount across all cases, so the inner count follows the total quantity,
                // not each case's own.
                for (int i = 0; i < innerQty && innerIndex < innerPackCount; i++)
                {
                    caseIndex++;
                    innerIndex++;
                    // The inner CASE_ID is the master CASE_ID plus a three-digit number restarting
                    // at 001 for each master; LPN_DUDF1 links it back to the master.
                    var innerCase = GenerateLpnDetail(masterCase.CASE_ID + caseIndex.ToString().PadLeft(3, '0'), d);
                    innerCase.LPN_DUDF1 = masterCase.CASE_ID;

                    // Only the very last inner case gets the remainder, such as 2 in the example;
                    // with no remainder it is left as generated.
                    if (innerLeftQty > 0m && innerIndex == innerPackCount)
                    {
                        //最后一箱要写入剩余数量
                        InvCaseProcess.Received(innerCase, innerLeftQty, packInfo.InnerPack.PACK_QTY.Value);
                    }

                    unitOfWork.Insert(innerCase);
                }

                unitOfWork.Insert(masterCase);
            }
        }

        /// <summary>
        /// Builds one case record with a new GUID from the row's receipt, owner and SKU, the
        /// order's external receipt id and the row's KEY_LOT, then runs it through
        /// AutoFillModelData.
        /// </summary>
        private lpn_detail GenerateLpnDetail(string caseId, receipt_detail_history d)
        {
            var caseInfo = new lpn_detail()
            {
                GUID = SCM.WMS7.Service.Common.CommonMethod.GenerateGUID(),
                RECEIPT_ID = d.RECEIPT_ID,
                RECEIPT_EXTERNAL_ID = relatedData.GetOrder().EXTERNAL_RECEIPT_ID,
                OWNER_ID = d.OWNER_ID,
                SKU_ID = d.SKU_ID,
                SKU_NAME = d.SKU_NAME,
                CASE_ID = caseId,
                LPN_DUDF2 = d.KEY_LOT, // 记录批次号
                LPN_ID = string.IsNullOrEmpty(lpnId) ? DataNull.TheNull : lpnId, // 记录托盘LPN
            };

            autofillService.AutoFillModelData(caseInfo);
            return caseInfo;
        }

        /// <summary>
        /// A linked generator whose IsGenerateCaseInner is true switches inner case creation on
        /// even when Init passed false.
        /// </summary>
        internal void SetGenerateProcess(ReceivingGenerateDataProcess generateDataProcess)
        {
            this.generateDataProcess = generateDataProcess;
        }

        private void UpdateReceiptEquipmentDetail()
        {
            var rdh = Data.First();
            // Matches the first row's receipt, its SKU as EQUIPMENT_NO and its EXTERNAL_LOT as
            // EQUIPMENT_UDF1, taking the lowest LINE_ID; with no match nothing changes.
            var receiptEquipmentDetail = repo.GetQueryableByQuery<receipt_equipment_detail>(n => n.RECEIPT_ID == rdh.RECEIPT_ID && n.EQUIPMENT_NO == rdh.SKU_ID && n.EQUIPMENT_UDF1 == rdh.EXTERNAL_LOT, false).OrderBy(n => n.LINE_ID).FirstOrDefault();
            if (receiptEquipmentDetail != null)
            {
                decimal qty = Data.Sum(n => n.RECEIVED_QTY).GetValueOrDefault();
                // EQUIPMENT_UDF7 holds a running received quantity as text: "10" plus 5 received
                // becomes "15".
                receiptEquipmentDetail.EQUIPMENT_UDF7 = Convert.ToString(receiptEquipmentDetail.EQUIPMENT_UDF7.ToDecimal() + qty);

                autofillService.AutoFillModelData(receiptEquipmentDetail);//修改 
            }
        }
    }
}
