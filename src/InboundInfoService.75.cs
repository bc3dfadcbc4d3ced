/*
 * Updates an existing inbound receipt and its dependent rows inside one database transaction.
 * UpdateReceipt loads the stored receipt, lets CheckReceiptModify reject the request unless the
 * receipt is still New and its locked fields are unchanged, and merges the submitted header. It
 * then hands the detail lines to UpdateReceiptDetail and updates equipment lines, arrival data and
 * the receipt UDF row before saving the header. UpdateReceiptDetail either replaces every detail
 * line or edits existing lines in place, keeping receipt totals in step through
 * UpdateReceiptTotalQTY. Any exception rolls the transaction back and is rethrown.
 */
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CoreEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common.DTO;
using SCM.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Beans;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.MainFlowService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.StrategyOutRelease.StrategyOutCreate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    /// <summary>
    /// 入库信息Service
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 更新
        /// <summary>
        /// isFullAmountUpdate picks how detail lines are handled: true replaces all stored lines
        /// with the submitted ones, false only edits lines that already exist. receipt.RECEIPT_ID
        /// must identify a stored receipt, and ReceiptDetailList must not be null because
        /// UpdateReceiptDetail iterates it directly.
        /// </summary>
        public void UpdateReceipt(ReceiptEditDTO receipt, IWmsWorkContext unity, bool isFullAmountUpdate = false)
        {
            var dbWrap = unity.Resolve<CrudRepositoryBase>();
            //获取单据明细
            var dataService = unity.Resolve<BaseDataServiceEx>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The transaction is opened on the same context the unit of work saves through, so the
            // intermediate saves in UpdateReceiptDetail and the final save all belong to it and
            // are undone together on rollback.
            using (var ts = unitOfWork.DataContext.Database.BeginTransaction())
            {

                try
                {
                    //获取单据信息
                    var param = new object[] { receipt.RECEIPT_ID };
                    // The stored receipt comes back as an edit DTO; a null result is handled by
                    // CheckReceiptModify, which throws before anything is written.
                    var targetreceipt = dataService.GetEditModel<receipt, ReceiptEditDTO>(param);

                    //判断单据在修改时是否有不能编辑的项目同一个ID 
                    CheckReceiptModify(receipt, targetreceipt);

                    //修改明细
                    List<ReceiptDetailEditDTO> list = receipt.ReceiptDetailList;

                    //设备信息
                    List<ReceiptEquipmentDetailEditDTO> listEquip = receipt.EquipmentDetailList;
                    //单据扩展
                    List<ReceiptUdfEditDTO> listUDF = receipt.ReceiptUdfList;
                    // After this merge targetreceipt is the source for both the header entity and
                    // the arrival row, so submitted values reach them through it rather than from
                    // receipt directly.
                    AutoMapper.ExtendEX(targetreceipt, receipt); //保存时,界面传来的DTO,可以理解为TempModel

                    //修改单据并保存
                    receipt moidformodel = dbWrap.GetByID<receipt>(new object[] { receipt.RECEIPT_ID });
                    // The merged DTO is mapped into a fresh entity first and then copied onto the
                    // tracked entity moidformodel, so the later Update acts on the row loaded from
                    // the database.
                    receipt newreceiptmodel = new receipt();
                    WmsAutoMapper.Mapper.Map(targetreceipt, newreceiptmodel);
                    AutoMapper.ExtendEX(moidformodel, newreceiptmodel);

                    //修改明细
                    UpdateReceiptDetail(moidformodel, list, unity, isFullAmountUpdate);
                    // A null or empty equipment list leaves stored equipment rows untouched; only
                    // listed lines are changed.
                    if (listEquip != null)
                    {
                        if (listEquip.Count>0)
                        {
                            // Equipment rows for the receipt are loaded once and looked up by
                            // LINE_ID for each submitted item.
                            var receiptequipmentdetail = dbWrap.GetByQuery<receipt_equipment_detail>(c => c.RECEIPT_ID == receipt.RECEIPT_ID);
                            foreach (ReceiptEquipmentDetailEditDTO item in listEquip)
                            {
                                // Only existing equipment lines can be edited: a non-positive
                                // LINE_ID, or one not found among the stored rows, aborts the
                                // whole update.
                                if (item.LINE_ID <= 0)
                                {
                                    throw new BusinessException(C.R("InboundInfoService_000304") + receipt.RECEIPT_ID + C.R("InboundInfoService_000305"));
                                }
                                var target = receiptequipmentdetail.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);

                                if (target == null)
                                {
                                    throw new BusinessException(C.R("InboundInfoService_000304") + receipt.RECEIPT_ID + C.R("InboundInfoService_000307") + item.LINE_ID + C.R("InboundInfoService_000306"));
                                }
                                //修改单据号没有处理
                                if (!string.IsNullOrEmpty(item.RECEIPT_ID) && item.RECEIPT_ID != target.RECEIPT_ID)
                                {
                                    throw new BusinessException(C.R("InboundInfoService_000308"));
                                }
                                // The stored status is compared as its string form; an empty
                                // submitted status means the status was not sent and is not
                                // checked.
                                if (!string.IsNullOrEmpty(item.EQIPMENT_STATUS) && item.EQIPMENT_STATUS != target.EQIPMENT_STATUS.ToString())
                                {
                                    throw new BusinessException(C.R("InboundInfoService_000309"));
                                }
                                if (!string.IsNullOrEmpty(item.EQUIPMENT_NO) && item.EQUIPMENT_NO != target.EQUIPMENT_NO)
                                {
                                    throw new BusinessException(C.R("InboundInfoService_000310"));
                                }

                                // Same map-then-copy pattern as the header: the DTO fills a fresh
                                // entity whose values are copied onto the tracked row before it is
                                // updated.
                                receipt_equipment_detail newdbmodel = new receipt_equipment_detail();
                                WmsAutoMapper.Mapper.Map(item, newdbmodel);
                                AutoMapper.ExtendEX(target, newdbmodel);
                                AutoFillModelData(target);
                                dbWrap.Update(target);
                            }
                        }
                    }
                    //修改一些与界面无关的项目
                    SCM.WMS7.Model.Models.receipt_arrival model = new SCM.WMS7.Model.Models.receipt_arrival();
                    // The arrival row is built from the merged receipt DTO, so it carries the
                    // header's arrival fields after the merge.
                    WmsAutoMapper.Mapper.Map(targetreceipt, model);

                    //修改到货信息
                    receipt_arrival orgMode = dbWrap.GetByID<receipt_arrival>(new object[] { targetreceipt.RECEIPT_ID });
                    // Upsert keyed by RECEIPT_ID: a receipt without an arrival row gets one
                    // inserted, otherwise the existing row is updated.
                    if (orgMode == null)
                    {
                        AutoFillModelData(model);
                        dbWrap.Insert(model);
                    }
                    else
                    {
                        AutoMapper.ExtendEX(orgMode, model);
                        AutoFillModelData(orgMode);
                        dbWrap.Update(orgMode);
                    }

                    var receiptUdf = dbWrap.GetByID<receipt_udf>(new object[] { targetreceipt.RECEIPT_ID });
                    // When no UDF row exists yet, every non-null item in listUDF is inserted; when
                    // one exists, only the first item is applied to it.
                    if (receiptUdf == null)
                    {
                        if (listUDF != null)
                        {
                            foreach (var item in listUDF)
                            {
                                if (item != null)
                                {
                                    var udf = new receipt_udf();
                                    WmsAutoMapper.Mapper.Map(item, udf);
                                    AutoFillModelData(udf);
                                    dbWrap.Insert(udf);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (listUDF != null && listUDF.Count > 0)
                        {
                            //一个入库单的UDF 1~10只能去有1个 多个无法null 所以取第0个
                            var itemupdata = listUDF[0];
                            if (itemupdata != null)
                            {
                                var udf = new receipt_udf();
                                WmsAutoMapper.Mapper.Map(itemupdata, udf);
                                AutoMapper.ExtendEX(receiptUdf, udf);
                                AutoFillModelData(receiptUdf);
                                dbWrap.Update(receiptUdf);
                            }
                        }
                    }
                    //修改单据表头
                    dbWrap.Update(moidformodel);
                    // The unit of work saves pending changes before the transaction commits;
                    // committing the transaction first would leave those changes outside it.
                    unitOfWork.Commit();
                    ts.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back also discards the detail deletions and re-inserts already saved
                    // inside UpdateReceiptDetail.
                    ts.Rollback();
                    throw ex;
                }
            }
        }
        #endregion
        #region 修改入库明细
        /// <summary>
        /// 修改入库明细
        /// </summary>
        /// <param name="receiptNew">单据</param>
        /// <param name="receiptDetail">明细</param>
        private void UpdateReceiptDetail(receipt receiptNew, List<ReceiptDetailEditDTO> receiptDetail, IWmsWorkContext unity, bool isFullAmountUpdate)
        {
            // Resolves the same repository and unit of work as the caller, so its saves join the
            // caller's open transaction.
            var dbWrap = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // Stored lines are loaded once; in full mode they only supply the keys to delete, in
            // edit mode they are the rows being changed.
            var receiptDetailList = dbWrap.GetByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptNew.RECEIPT_ID);

            //入库单明细全量更新，删除界面上未提交的明细，对于存在的明细，进行更新或新建
            if (isFullAmountUpdate)
            {
                // Keys are composite (RECEIPT_ID, LINE_ID); every stored line of the receipt is
                // deleted, whether or not it is resubmitted.
                var listKey = new List<object[]>();

                receiptDetailList.ForEach(p => listKey.Add(new object[] { p.RECEIPT_ID, p.LINE_ID }));
                
                DeleteReceiptDetail(listKey, unity, unitOfWork);
                
                unitOfWork.Commit(true);//先删除数据,否则因数据以存在抛异常

                foreach (var item in receiptDetail)
                {
                    // Each line goes through SaveReceiptDetail on its own. A non-empty result
                    // whose first entry is a List<object> is treated as a failure with its message
                    // at index 1, e.g. result[0] = [x, "msg"] throws "msg" and the caller rolls
                    // back.
                    var result = SaveReceiptDetail("", new List<object>() { item }, null, unity, unitOfWork, null);
                    if (result != null && result.Count > 0)
                    {
                        var t = result[0] as List<object>;
                        if (t != null)
                            throw new BusinessException(Convert.ToString(t[1]));
                    }
                    // Each line is saved before the next one is processed.
                    unitOfWork.Commit(true);
                }

                // SKU_COUNT is the number of distinct SKU_IDs among the submitted lines: SKUs A,
                // A, B give 2, and an empty list gives 0.
                receiptNew.SKU_COUNT = receiptDetail.Select(p => p.SKU_ID).Distinct().Count();
                unitOfWork.Commit(true);
                // The header entity is reloaded after SKU_COUNT and the line saves have been
                // written.
                dbWrap.Reload(receiptNew);
            }
            else
            {
                // Edit mode never adds or deletes lines: stored lines that are not submitted stay
                // as they are, and a submitted line without a stored match throws.
                foreach (var item in receiptDetail)
                {
                    if (item.LINE_ID <= 0)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000304") + receiptNew.RECEIPT_ID + C.R("InboundInfoService_000305"));
                    }
                    var itemOld = receiptDetailList.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);

                    if (itemOld == null)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000304") + receiptNew.RECEIPT_ID + C.R("InboundInfoService_000307") + item.LINE_ID + C.R("InboundInfoService_000311"));
                    }
                    //修改单据号没有处理
                    if (!string.IsNullOrEmpty(item.RECEIPT_ID) && item.RECEIPT_ID != itemOld.RECEIPT_ID)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000312"));
                    }
                    // The stored status is compared in its string form; an empty submitted status
                    // skips the check.
                    if (!string.IsNullOrEmpty(item.RECEIPT_STATUS_SC))
                    {
                        if (item.RECEIPT_STATUS_SC != itemOld.RECEIPT_STATUS_SC.ToString())
                        {
                            throw new BusinessException(C.R("InboundInfoService_000313"));
                        }
                    }
                    //修改商品不允许
                    if (!string.IsNullOrEmpty(item.SKU_ID) && item.SKU_ID != itemOld.SKU_ID)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000314"));
                    }
                    //修改商品名称不允许
                    if (!string.IsNullOrEmpty(item.SKU_NAME) && item.SKU_NAME != itemOld.SKU_NAME)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000315"));
                    }
                    //首先同步账目标
                    var itemNew = WmsAutoMapper.Mapper.Map(item, new receipt_detail());
                    // Receives the old and new values of the line and must run before the copy
                    // below overwrites itemOld; run afterwards, both arguments would carry the
                    // same values.
                    UpdateReceiptTotalQTY(receiptNew, itemOld, itemNew, "update", null);

                    //修改单据并保存
                    receipt_detail newdbmodel = new receipt_detail();
                    WmsAutoMapper.Mapper.Map(item, newdbmodel);
                    AutoMapper.ExtendEX(itemOld, newdbmodel);
                    AutoFillModelData(itemOld);
                    dbWrap.Update(itemOld);

                    // Detail UDF rows share the (RECEIPT_ID, LINE_ID) key of their line and are
                    // upserted: inserted if missing, otherwise updated.
                    receipt_detail_udf itemnewRDUdf = new receipt_detail_udf();
                    WmsAutoMapper.Mapper.Map(item, itemnewRDUdf);
                    var udforg = dbWrap.GetByID<receipt_detail_udf>(new object[] { receiptNew.RECEIPT_ID, item.LINE_ID });
                    if (udforg == null)
                    {
                        AutoFillModelData(itemnewRDUdf);
                        dbWrap.Insert(itemnewRDUdf);

                    }
                    else
                    {
                        AutoMapper.ExtendEX(udforg, itemnewRDUdf);
                        AutoFillModelData(udforg);
                        dbWrap.Update(udforg);
                    }
                }
            }          
        }
        #endregion

        #region 判断单据编辑是否合法
        /// <summary>
        /// 判断单据编辑是否合法
        /// </summary>
        /// <param name="receipt">界面提交的单据</param>
        /// <param name="targetreceipt">数据库中的单据</param>
        private void CheckReceiptModify(ReceiptEditDTO receipt, ReceiptEditDTO targetreceipt)
        {
            // Checks run in order and the first failure throws, so a missing id is reported before
            // a missing receipt or a wrong status.
            if (string.IsNullOrEmpty(receipt.RECEIPT_ID))
            {
                throw new BusinessException(C.R("InboundInfoService_000316"));
            }
            if (targetreceipt == null)
            {
                throw new BusinessException(C.R("InboundInfoService_000304") + receipt.RECEIPT_ID + C.R("BillingService_000015"));
            }
            // Only receipts still in the New status can be edited.
            if (targetreceipt.RECEIPT_STATUS_SC != CommonStatus.New.ToString())
            {
                throw new BusinessException(C.R("InboundInfoService_000304") + receipt.RECEIPT_ID + C.R("InboundInfoService_000317"));
            }
            //如果修改了状态
            if (!string.IsNullOrEmpty(receipt.RECEIPT_STATUS_SC) && receipt.RECEIPT_STATUS_SC != targetreceipt.RECEIPT_STATUS_SC)
            {
                throw new BusinessException(C.R("InboundInfoService_000318"));
            }

            //修改了货主
            if (!string.IsNullOrEmpty(receipt.OWNER_ID) && receipt.OWNER_ID != targetreceipt.OWNER_ID)
            {
                throw new BusinessException(C.R("InboundInfoService_000319"));
            }
            //修改了供应商
            if (!string.IsNullOrEmpty(receipt.RECEIPT_FROM_SC) && receipt.RECEIPT_FROM_SC != targetreceipt.RECEIPT_FROM_SC)
            {
                throw new BusinessException(C.R("InboundInfoService_000320"));
            }
            //修改了PO单号
            if (!string.IsNullOrEmpty(receipt.PO_ID) && receipt.PO_ID != targetreceipt.PO_ID)
            {
                throw new BusinessException(C.R("InboundInfoService_000321"));
            }
            if (receipt.TOTAL_EXPECTED_QTY > 0 && receipt.TOTAL_EXPECTED_QTY != targetreceipt.TOTAL_EXPECTED_QTY)
            {
                throw new BusinessException(C.R("InboundInfoService_000322"));
            }
            if (receipt.TOTAL_PUTAWAY_QTY > 0 && receipt.TOTAL_PUTAWAY_QTY != targetreceipt.TOTAL_PUTAWAY_QTY)
            {
                throw new BusinessException(C.R("InboundInfoService_000323"));
            }
            if (receipt.SKU_COUNT > 0 && receipt.SKU_COUNT != targetreceipt.SKU_COUNT)
            {
                throw new BusinessException(C.R("InboundInfoService_000324"));
            }
        }
        #endregion
    }
}
