/*
 * Saves detail lines of a receipt order in two ways. The first overload takes a list of edits for
 * one existing line: entries with LINE_ID 0 become new detail, UDF and lot rows that get fresh
 * line numbers, while other entries change the loaded detail row in place. Both kinds then receive
 * the edited quantity, weight, volume and amount values. The new rows are batch-inserted and
 * everything is committed through the unit of work. The second overload writes a fixed set of UDF
 * fields on one line and commits. Both wrap any failure inside the try in a BusinessException.
 */
using SCM.Contract.WMS7.Ex;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IConfigration;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Core.StandardLib.Excel;
using Quantum.Framework.Core.StandardLib.Json;
using Quantum.FrameWorkCore.ExcelLib.EEP;
using Quantum.FrameWorkCore.CommonLib;
using SCM.WMS7.Model.Enumeration;
using SCM.Contract.WMS7.Enum;

namespace SCM.WMS7.Service.Inbound
{
    public class ReceiptOrderDetailService : BaseService, IReceiptOrderDetailService
    {
        private IWmsWorkContext _unity;
        private IReceiptService _receiptService;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// All collaborators are resolved from the work context once, at construction.
        /// </summary>
        public ReceiptOrderDetailService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this.InitByUnity();
        }

        private void InitByUnity()
        {
            this._receiptService = _unity.Resolve<IReceiptService>();
            this._repo = _unity.Resolve<CrudRepositoryBase>();
            this._unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        public void SaveReceiptDetail(List<ReceiptDetailEditDTO> processData
            , v_receipt_detail_list oldReceiptDetail, bool useNew = false)
        {
            var loginUser = UserContext.GetLoginUser();

            // The detail, UDF and lot rows of the line being edited share the composite key of
            // receipt ID and line ID.
            receipt_detail property =  _repo.GetByID<receipt_detail>(oldReceiptDetail.RECEIPT_ID,oldReceiptDetail.LINE_ID);

            receipt_detail_udf udf = _repo.GetByID<receipt_detail_udf>(oldReceiptDetail.RECEIPT_ID, oldReceiptDetail.LINE_ID);

            receipt_detail_lot lot = _repo.GetByID<receipt_detail_lot>(oldReceiptDetail.RECEIPT_ID, oldReceiptDetail.LINE_ID);

            // The highest line number on the receipt is the starting point for numbering new
            // lines. This query runs before the try, so a failure here is not wrapped in
            // BusinessException.
            decimal totalLinNo = _repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == oldReceiptDetail.RECEIPT_ID, false).Max(n => n.LINE_ID);

            try
            {
                List<receipt_detail> detailList = new List<receipt_detail>();
                List<receipt_detail_udf> udfList = new List<receipt_detail_udf>();
                List<receipt_detail_lot> lotList = new List<receipt_detail_lot>();
                DateTime currentTime = DateTime.Now;

                foreach (var editData in processData)
                {
                    // Every entry with a non-zero LINE_ID works on this same loaded row, whatever
                    // line number the entry carries.
                    var originalProperty = property;

                    if (editData.LINE_ID == 0)
                    {
                        originalProperty = new receipt_detail();
                        receipt_detail_udf originUdf = new receipt_detail_udf();
                        receipt_detail_lot originLot = new receipt_detail_lot();
                        // With useNew, the new rows are filled from the edit entry; otherwise they
                        // start from the loaded detail, UDF and lot rows of the existing line.
                        if (useNew)
                        {
                            originalProperty.Extend(editData);
                            originUdf.Extend(editData);
                            originLot.Extend(editData);
                        }
                        else
                        {
                            originalProperty.Extend(property);
                            originUdf.Extend(udf);
                            originLot.Extend(lot);
                        }
                        totalLinNo++;
                        originalProperty.LINE_ID = totalLinNo;

                        // ORIGINAL_QTY is set only on new lines; the edited existing row keeps its
                        // own value.
                        originalProperty.ORIGINAL_QTY = editData.ORIGINAL_QTY;
                        originUdf.LINE_ID = totalLinNo;

                        originLot.LINE_ID = totalLinNo;
                        AutoFillModelData(originUdf);
                        AutoFillModelData(originLot);
                        detailList.Add(originalProperty);
                        udfList.Add(originUdf);
                        lotList.Add(originLot);
                        // Setting the audit fields after the Add still reaches the listed rows,
                        // because the lists hold references to the same objects.
                        originalProperty.CREATED_BY = loginUser.UserID;
                        originalProperty.CREATED_DATE = currentTime;
                        originLot.CREATED_BY = loginUser.UserID;
                        originLot.CREATED_DATE = currentTime;
                        originUdf.CREATED_BY = loginUser.UserID;
                        originUdf.CREATED_DATE = currentTime;
                    }
                    else
                    {
                        originalProperty.UPDATED_DATE = currentTime;
                    }

                    originalProperty.EXPECTED_QTY = editData.EXPECTED_QTY;
                    originalProperty.TOTAL_GROSS_WGT = editData.TOTAL_GROSS_WGT;
                    originalProperty.TOTAL_NET_WGT = editData.TOTAL_NET_WGT;
                    originalProperty.TOTAL_VOLUME = editData.TOTAL_VOLUME;
                    originalProperty.TOTAL_AMOUNT = editData.TOTAL_AMOUNT;
                    AutoFillModelData(originalProperty);
                }

                // Only the new rows are batch-inserted. Changes to the loaded existing row are not
                // in these lists and depend on the commit.
                _repo.BatchInsert(detailList.ToArray());
                _repo.BatchInsert(udfList.ToArray());
                _repo.BatchInsert(lotList.ToArray());
                _unitofWork.Commit();

            }
            catch (Exception ex)
            {
                // The message joins the innermost exception's message with the text of the direct
                // inner exception.
                throw new BusinessException(ex.GetBaseException().Message + ex.InnerException);
            }
        }


        public void SaveReceiptDetail(SpiltOrderDeatilDTO spiltOrderDeatilDTO)
        {
            var loginUser = UserContext.GetLoginUser();
            // The UDF row is looked up by SHIPPING_ORDER_ID and LINE_ID. This lookup sits outside
            // the try.
            receipt_detail_udf udf = _repo.GetByID<receipt_detail_udf>(spiltOrderDeatilDTO.SHIPPING_ORDER_ID, spiltOrderDeatilDTO.LINE_ID);

            try
            {
                udf.RD_UDF22 = spiltOrderDeatilDTO.RECEIPT_ORDER_SOURCE_SC;
                udf.RD_UDF16 = spiltOrderDeatilDTO.FEE_DEPARTMENT;
                udf.RD_UDF17 = spiltOrderDeatilDTO.RECEIPT_TYPE_SC;
                udf.RD_UDF23 = spiltOrderDeatilDTO.REMARK_PROJECT_FILE;
                udf.RD_UDF24 = spiltOrderDeatilDTO.NC_KEY;
                // Only this commit writes the changed UDF fields; no insert or update call is made
                // for them.
                _unitofWork.Commit();

            }
            catch (Exception ex)
            {
                throw new BusinessException(ex.GetBaseException().Message + ex.InnerException);
            }
        }
    }
}
