/*
 * Service operations for the SYDATEC customs-declaration flow: recording and mailing
 * initial-inspection rejections, paged shipping queries, QC confirmation, emergency-release
 * selection checks, in-transit LPN creation and attachment lookup by module. The constructor
 * resolves the repository and the units of work from the supplied work context, and every method
 * reads and writes through that shared repository. SaveReceiptEquipmentDetail queues an insert
 * without committing, while CreateIntransitLpnDetails commits the unit of work itself. The login
 * user is fetched on first access and then cached in a field.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.RoleManage.DTO;
using SCM.Configration.DTO.Query;
using Panda.DynamicWebApi.Attributes;
using QcStatus = SCM.WMS7.DTO.Enum.QcStatus;
using SCM.WMS7.DTO.CustomsDeclaration.Sydatec;
using SCM.Configration.Service;
using SCM.WMS7.Service.AttachmentService;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// SYDATEC
    /// </summary>
    public partial class SYDATECService
    {
        /// <summary>
        /// WMS工作单元
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// 登录用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // On the first read the user is fetched from UserContext and cached in _LoginUser,
                // and later reads reuse it; if the lookup returns null, it is tried again on the
                // next read.
                if (_LoginUser == null)
                {
                    _LoginUser = UserContext.GetLoginUser();
                }
                return _LoginUser;
            }
        }
        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitOfWork;

        #region 初检拒收

        /// <summary>
        /// Adds one equipment-detail row for a receipt, numbered after that receipt's highest
        /// LINE_ID. Received, rejected and accepted quantities are stored as strings in the UDF
        /// columns. The row is only queued for insert, so the caller's unit of work must commit it.
        /// </summary>
        private void SaveReceiptEquipmentDetail(InitialInspectEditDTO editDTO, receipt_detail detail)
        {
            var maxLineId = _repo.GetQueryableByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == editDTO.ReceiptId, false).OrderByDescending(x => x.LINE_ID).FirstOrDefault()?.LINE_ID ?? 0;
            // EQUIPMENT_UDF5 holds ReceiveQty minus RejectQty; for example, 100 received and 30
            // rejected stores "70". A null RejectQty counts as 0 because Convert.ToDecimal returns
            // 0 for null.
            var equipmentDetail = new receipt_equipment_detail()
            {
                RECEIPT_ID = editDTO.ReceiptId,
                LINE_ID = maxLineId + 1,
                EQIPMENT_STATUS = "10",
                EQUIPMENT_NO = editDTO.SkuId,
                EQUIPMENT_DESC = Convert.ToString(editDTO.ReceiveQtyByUom),
                EQUIPMENT_UDF1 = editDTO.FactoryId,
                EQUIPMENT_UDF2 = editDTO.ReceiveUom,
                EQUIPMENT_UDF3 = Convert.ToString(editDTO.RejectQtyByUom),
                EQUIPMENT_UDF5 = Convert.ToString(editDTO.ReceiveQty - Convert.ToDecimal(editDTO.RejectQty)),
                EQUIPMENT_UDF6 = detail.EA_UOM_ID,
                EQUIPMENT_UDF8 = detail.PACK_ID,
                ACTUAL_ARRIVAL_DATE = editDTO.ReceiptDate
            };
            // Fills the common model fields from the work context before the row is queued; every
            // entity written in this file goes through the same call with true, true.
            CommonMethod.AutoFillModelData(equipmentDetail, unity, true, true);
            _repo.Insert(equipmentDetail);
        }

        /// <summary>
        /// 拒收时发送邮件通知
        /// </summary>
        /// <param name="editDTO"></param>
        private void SendRejectEmail(InitialInspectEditDTO editDTO)
        {
            // Recipients come from the system setting SYS-SYDATEC-10001. If the value is blank, a
            // BusinessException is thrown before any mail is built, and it propagates to the
            // caller.
            string toPeople = CacheSysSetting.GetSettingValue(unity, "SYS-SYDATEC-10001");
            if (string.IsNullOrWhiteSpace(toPeople))
            {
                throw new BusinessException("邮件接收人未维护，请在系统设置SYS-SYDATEC-10001中维护邮件接收人");
            }
            string emailTitle = "初检拒收通知";
            string emailContent = $"到货单号：{editDTO.ReceiptId}，供应商：{editDTO.Vendor}，物料代码：{editDTO.SkuId}，物料名称：{editDTO.SkuName}，物料规格：{editDTO.SkuSpec}，数量：{editDTO.RejectQty}，因{editDTO.Reason}拒收，请及时沟通并处理，谢谢！";
            //发邮件异步处理，不影响拒收保存
            ScopedTask.Run((taskUnity) =>
            {
                // Title, recipients and body are plain strings built before the task starts, so
                // the mail carries the values from call time; the task's own work context is not
                // used.
                MessageTool.SendEmail(emailTitle, toPeople, emailContent);
            });
        }
        #endregion

        #region 统一收货查询
        /// <summary>
        /// 统一收货查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> SearchShippingOrder(SearchParameters searchParameters)
        {
            // Reads one page of v_shipping_list rows as described by searchParameters,
            // materialises it, then maps each view row to a ShippingOrderQueryDTO.
            var data = _repo.GetByPage<v_shipping_list>(searchParameters).ToList();

            return WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(data);
        }
        #endregion

        #region 发货单查询-查询发货单历史
        /// <summary>
        /// 根据发货单号查询发货单历史
        /// </summary>
        /// <param name="search"></param>
        public List<ZfShippingDetailHistoryQueryDTO> SearchShippingDetailHistory(SearchParameters search)
        {
            var result = new List<ZfShippingDetailHistoryQueryDTO>();
            var data = _repo.GetByPage<shipping_detail_history>(search).ToList();
            // An empty page skips both lookups and returns the empty list.
            if (data.Any())
            {
                // Only the distinct SKU and vendor ids on this page are looked up, so the extra
                // reads are bounded by the page size, not by the whole history table.
                var skuIds = data.Select(a => a.SKU_ID).Distinct();
                var venderIds = data.Select(a => a.VENDOR_ID).Distinct();
                //获取物料信息
                var skus = _repo.GetByQuery<v_sku_list>(a => skuIds.Contains(a.SKU_ID), true);
                //获取供应商信息
                var venders = _repo.GetByQuery<vendor>(a => venderIds.Contains(a.VENDOR_ID), true);

                result = WmsAutoMapper.Mapper.Map<List<shipping_detail_history>, List<ZfShippingDetailHistoryQueryDTO>>(data);
                // skus.First throws if a history row's SKU is not found in v_sku_list, while a
                // missing vendor just leaves VENDOR_NAME null.
                foreach (var item in result)
                {
                    //获取物料信息
                    var sku = skus.First(a => a.SKU_ID == item.SKU_ID);
                    //获取供应商信息
                    var vender = venders.FirstOrDefault(a => a.VENDOR_ID == item.VENDOR_ID);
                    item.FACTORY_NAME = sku.FACTORY_NAME;
                    item.VENDOR_NAME = vender?.VENDOR_NAME;
                    item.SKU_NAME2 = sku.SKU_NAME2;
                    item.SKU_UDF1 = sku.SKU_UDF1;
                }
            }
            return result;
        }

        #endregion

        #region 质检单确认
        /// <summary>
        /// 质检单确认
        /// </summary>
        /// <param name="service"></param>
        /// <param name="qcId"></param>
        /// <param name="qcGuIds"></param>
        /// <param name="whConfig"></param>
        public void QcConfirm(InboundInfoService service, string qcId, List<string> qcGuIds, WHConfigQueryDTO whConfig)
        {
            // Confirmation is delegated to InboundInfoService with null as the second argument;
            // only results whose IS_OK is "N" count as failures, and any other value is success.
            List<SyncResult> result = service.DetailQcConfirmNew(qcId, null, whConfig, qcGuIds);
            var failResults = result.Where(a => a.IS_OK == "N").ToList();
            // All failure messages are joined with commas into one BusinessException; for example,
            // failures "A" and "B" produce "A,B".
            if (!failResults.IsEmpty())
            {
                throw new BusinessException(string.Join(",",
                    failResults.Select(s => s.ERROR_MSG)));
            }
        }
        #endregion


        #region 紧急放行
        /**
         * @description: 校验紧急放行的LPN是否可用。 
         *      具体：主要就是校验选择的LPN外部批号是否存在相同的ID
         */
        public void CheckEmergencyUseIsMsg(List<OrderIdInfo> orderIdInfos)
        {
            // QC ids and line ids are collected as separate distinct lists, so the read below can
            // return rows whose id/line pair was never selected.
            List<string> qcIds = orderIdInfos.Select(s => s.QC_ID).Distinct().ToList();
            List<decimal> lineIds = orderIdInfos.SelectMany(s => s.LINE_IDS).Distinct().ToList();
            List<qc_detail> oldQcDetailData = _repo.GetQueryableByQuery<qc_detail>(g => qcIds.Contains(g.QC_ID) && lineIds.Contains(g.LINE_ID), true).ToList();

            List<qc_detail> qcDetailsTemp = new List<qc_detail>();
            foreach (OrderIdInfo orderInfo in orderIdInfos)
            {
                qcDetailsTemp.AddRange(oldQcDetailData.Where(w => w.QC_ID == orderInfo.QC_ID && orderInfo.LINE_IDS.Contains(w.LINE_ID)).ToList());
            }

            // Checks run in order: nothing found, any completed detail, any positive skip
            // quantity, then mixed keys. The first failing check throws.
            if (!qcDetailsTemp.Any())
            {
                throw new BusinessException("数据不存在或已删除".R());

            }
            if (qcDetailsTemp.Any(a => a.QC_STATUS_SC == QcStatus.Complete))
            {
                throw new BusinessException("已质检完成的明细行不允许被选中".R());
            }
            if (qcDetailsTemp.Any(a => a.QC_SKIP_QTY > 0))
            {
                throw new BusinessException("免检量不能大于0！".R());
            }

            // Anonymous types compare by value, so grouping by the SKU_ID, LOT_ATTR01 and
            // EXTERNAL_LOT triple counts distinct combinations; more than one group rejects the
            // selection.
            if (qcDetailsTemp.Select(s => new { s.SKU_ID, s.LOT_ATTR01, s.EXTERNAL_LOT }).GroupBy(g => g).Count() > 1)
            {
                //选择的LPN外部批号不同
                throw new BusinessException("请选择具有相同物料代码、进厂批号、厂家批号的明细".R());
            }
        }


        /// <summary>
        /// 创建在途明细（传入操作仓库创建相应的在途明细）
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="externalReceiptId"></param>
        /// <param name="data"></param>
        public void CreateIntransitLpnDetails(string receiptId, string externalReceiptId, List<LpnDetailListQueryDTO> data)
        {
            // Null or empty data does nothing, and no commit happens.
            if (data != null && data.Any())
            {
                var receiptUdf = _repo.GetByID<receipt_udf>(receiptId);
                if (receiptUdf == null)
                {
                    throw new BusinessException("入库单不存在".R());
                }
                // The receipt's R_UDF5 flag is set to "Y" first; the change is saved only by the
                // commit at the end.
                receiptUdf.R_UDF5 = "Y";
                CommonMethod.AutoFillModelData(receiptUdf, unity, true, true);

                foreach (var item in data)
                {
                    // A real TO_LPN_ID replaces LPN_ID on the caller's DTOs before mapping, so the
                    // mapped rows carry the target LPN; an empty value or "N/A" keeps the
                    // original.
                    if (!string.IsNullOrEmpty(item.TO_LPN_ID) && item.TO_LPN_ID != "N/A")
                    {
                        item.LPN_ID = item.TO_LPN_ID;
                    }
                }
                List<lpn_detail> lpnDetails = new List<lpn_detail>();
                WmsAutoMapper.Mapper.Map(data, lpnDetails);

                // 以LPN为单位，如果更新过的LPN不再处理
                var caseIds = lpnDetails.Select(x => x.CASE_ID);
                // Existing rows with a selected CASE_ID are re-pointed to this receipt and removed
                // from the insert list. For example, five mapped rows of which two CASE_IDs
                // already exist update those two and insert three.
                var transitIds = _repo.GetByQuery<lpn_detail>(x => caseIds.Contains(x.CASE_ID)).ToList();
                foreach (var item in transitIds)
                {
                    item.RECEIPT_ID = receiptId;
                    item.RECEIPT_EXTERNAL_ID = externalReceiptId;
                    item.LPN_DUDF4 = null;
                    item.LPN_DUDF5 = null;
                    CommonMethod.AutoFillModelData(item, unity, true, true);

                    lpnDetails.RemoveAll(x => x.CASE_ID == item.CASE_ID);
                }
                foreach (var item in lpnDetails)
                {
                    // Each new row gets a fresh GUID in format "N": 32 hex digits with no hyphens.
                    item.GUID = Guid.NewGuid().ToString("N");
                    item.RECEIPT_ID = receiptId;
                    item.RECEIPT_EXTERNAL_ID = externalReceiptId;
                    item.LPN_DUDF4 = null;
                    item.LPN_DUDF5 = null;
                    CommonMethod.AutoFillModelData(item, unity, true, true);
                }
                _repo.BatchInsert(lpnDetails.ToArray());
                // This is the method's single commit, made after the receipt flag, the updated
                // rows and the batch insert have all been staged.
                _unitOfWork.Commit(true);
            }
        }
        #endregion

        #region 获取附件
        /// <summary>
        /// 获取附件
        /// </summary>
        /// <param name="id">单据号</param>
        /// <param name="detailIds">明细编号(勾选几个明细就查询几个明细的附件，将附件返回前端)</param>
        /// <returns></returns>
        public List<AttachmentQueryDTO> GetAttentchs(string id, string detailIds, string attachmentType, string module)
        {
            //详情查询-附件查询（存的时候加id，查询的时候就查id的）
            var data = new List<AttachmentQueryDTO>();
            // With no selected detail ids, nothing is looked up and an empty list is returned.
            if (string.IsNullOrEmpty(detailIds))
            {
                return data;
            }
            // The module code chooses which detail source's attachments are read; an unrecognised
            // module also returns the empty list.
            if (module == "rdh")
            {
                return ReceiptHistoryDetailAttachment(id, detailIds, attachmentType);
            }
            else if (module == "spd")
            {
                return ShippingPickDetailAttachment(id, detailIds, attachmentType);
            }
            else if (module == "qr")
            {
                return QrDetailAttachment(id, detailIds, attachmentType);
            }
            return data;
        }
        #endregion

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// Backing field for LoginUser, filled on the first read.
        /// </summary>
        DTO_LOGIN_USER_INFO _LoginUser;

        /// <summary>
        /// Every dependency is resolved from the given work context, which is also kept for
        /// settings lookups and model-field filling.
        /// </summary>
        public SYDATECService(IWmsWorkContext unity)
        {
            this.unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// 失效
        /// </summary>
        public const string Failure = "失效";
    }
}
