/*
 * Supports QC confirmation, deletion of receipt details by case, and lot-attribute listing.
 * ConvertAttrToUpper upper-cases string properties named like LotAttributeEditDTO properties, and
 * GenarateQcInfo applies it to both stored qc_detail rows and incoming search data before matching
 * them. GenarateQcInfo then turns each confirmation into one history row per matched detail, with
 * the remaining quantity split into good or damaged. DeleteReceiptDetailByCaseId removes New
 * receipt lines and their equipment rows in a single transaction and reports one result per line.
 * GetLotAttributeList groups lot_attribute rows by attribute values, pages the grouped rows in the
 * query and adds vendor descriptions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Query;
using System.Reflection;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 把datas 中lot、扩展属性 转成全大写
        /// </summary>
        /// <param name="datas"></param>
        void ConvertAttrToUpper<T>(List<T> datas)
        {
            // Null or empty input returns at once, before any reflection is done.
            if (datas == null || !datas.Any()) return;
            // The property names of LotAttributeEditDTO decide which properties of T count as lot
            // attributes.
            List<string> lotAttrFields = typeof(LotAttributeEditDTO).GetProperties().Select(s => s.Name).ToList();
            // Only readable string properties whose names also exist on LotAttributeEditDTO are
            // changed, and all others are left alone.
            List<PropertyInfo> attrProps = typeof(T).GetProperties().Where(w => w.CanRead && lotAttrFields.Contains(w.Name) && w.PropertyType == typeof(string)).ToList();
            foreach (T item in datas)
            {
                foreach (PropertyInfo itemProp in attrProps)
                {
                    object val = itemProp.GetValue(item, null);
                    // Null and whitespace-only values are left as they are. Other values are
                    // upper-cased with the current culture, for example "ab12" becomes "AB12".
                    if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                    {
                        itemProp.SetValue(item, val.ToString().ToUpper());
                    }
                }
            }
        }

        /// <summary>
        /// Reads every New qc_detail of qcId once, then matches each confirmation against that list
        /// in memory. The method only builds history DTOs and saves nothing itself.
        /// </summary>
        List<QcInputDetailHistoryDTO> GenarateQcInfo(string qcId, List<QCConfirmDTO> qcDatas)
        {
            List<QcInputDetailHistoryDTO> results = new List<QcInputDetailHistoryDTO>();
            int s_NEW = QcStatus.New;
            List<qc_detail> allQcDetails = _repo.GetByQuery<qc_detail>(q => q.QC_ID == qcId && q.QC_STATUS_SC == s_NEW, true, true);
            foreach (QCConfirmDTO item in qcDatas)
            {
                // Upper-cases the loaded qc_detail objects themselves, and the search data next,
                // so that both sides of the comparison use the same case.
                this.ConvertAttrToUpper(allQcDetails);
                this.ConvertAttrToUpper(new List<QcInputDetailHistoryDTO>() { item.SEARCH_DATA });
                Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryParam = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
                // Builds the query model from the fields of SEARCH_DATA, which is then handed to
                // SearchSetNullLotAttr before the filter is applied.
                CommonMethod.GetSqlWhereByModel<QcInputDetailHistoryDTO, qc_detail>(queryParam, item.SEARCH_DATA);
                this.SearchSetNullLotAttr(item.SEARCH_DATA, queryParam);
                // The dynamic filter runs over the in-memory list through AsQueryable, so no new
                // database query is made.
                List<qc_detail> qcDetails = allQcDetails.AsQueryable().Where(queryParam.QueryModel).ToList();
                if (qcDetails.Any())
                {
                    // The confirmed quantity must equal the sum of QC_QTY over all matched
                    // details. For example, details of 4 and 6 require a confirmed QC_QTY of 10.
                    if (item.SAVE_DATA.QC_QTY != qcDetails.Sum(s => s.QC_QTY))
                        throw new BusinessException(string.Format(C.R("待质检单【{收货单}+{商品SKU ID}+{材质}】所有质检数量 要等于 确认数量"), item.SEARCH_DATA.RECEIPT_ID, item.SEARCH_DATA.SKU_ID));
                    foreach (var itemDtl in qcDetails)
                    {
                        // Each detail's remaining quantity, QC_QTY minus QCD_QTY, goes wholly to
                        // GOOD_QTY when the result is "OK" and wholly to DAMAGE_QTY otherwise. For
                        // example, 10 minus 3 gives 7 good or 7 damaged.
                        QcInputDetailHistoryDTO resultItem = new QcInputDetailHistoryDTO()
                        {
                            QC_ID = itemDtl.QC_ID,
                            LINE_ID = itemDtl.LINE_ID,
                            QC_RESULT_SC = item.SAVE_DATA.QC_RESULT_SC,
                            GOOD_QTY = (item.SAVE_DATA.QC_RESULT_SC == "OK") ? (itemDtl.QC_QTY - itemDtl.QCD_QTY) : 0,
                            DAMAGE_QTY = (item.SAVE_DATA.QC_RESULT_SC != "OK") ? (itemDtl.QC_QTY - itemDtl.QCD_QTY) : 0,
                            QCD_UDF2 = item.SAVE_DATA.QCD_UDF2,
                        };
                        results.Add(resultItem);
                    }
                }
                else
                {//根据【b_order_no + sku + 材质】 在待质检单 找不出相应的质检单明细
                    // A confirmation with no matching detail aborts the whole list, and no partial
                    // result is returned.
                    throw new BusinessException(string.Format(C.R("不存在待质检单【{收货单}+{商品SKU ID}+{材质}】"), item.SEARCH_DATA.RECEIPT_ID, item.SEARCH_DATA.SKU_ID));
                }
            }
            return results;
        }



        #region 删除商品信息明细
        /// <summary>
        /// 删除商品信息明细
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> DeleteReceiptDetailByCaseId(string receiptId, string caseId)
        {
            List<SyncResult> result = new List<SyncResult>();
            // The case ids arrive as one comma-separated string, and empty entries are dropped, so
            // "A,,B" becomes A and B.
            List<string> caseIds = caseId.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<receipt_detail> allDetails = _repo.GetByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId && caseIds.Contains(c.CASE_ID), true, false);
            // Only lines in New status are deleted. The other lines are reported as failures at
            // the end.
            List<receipt_detail> details = allDetails.Where(c => c.RECEIPT_STATUS_SC == CommonStatus.New).ToList();
            List<decimal> lineIds = details.Select(c => c.LINE_ID).ToList();
            // Each entry pairs the receipt id with one line id, which is the parameter shape
            // passed to DeleteReceiptDetail.
            List<object[]> sqlparams = lineIds.Select(s => new object[] { receiptId, Convert.ToDecimal(s) }).ToList();
            // Equipment rows are tied to cases through EQUIPMENT_UDF3.
            List<receipt_equipment_detail> allEquimentDetails = _repo.GetByQuery<receipt_equipment_detail>(c => c.RECEIPT_ID == receiptId && caseIds.Contains(c.EQUIPMENT_UDF3),true,false);
            // Keeps only the equipment line ids of cases that have a New line, and these ids
            // select the equipment status rows to delete.
            List<decimal> equipmentLineIds = allEquimentDetails.Where(c => details.Select(d => d.CASE_ID).Contains(c.EQUIPMENT_UDF3)).Select(c => c.LINE_ID).ToList();
            // When no line is New, nothing is deleted and every line found comes back as a
            // failure.
            if (details.Count > 0)
            {
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Equipment rows go first, then their status rows, and Commit(true)
                        // flushes both inside the transaction before the receipt lines are
                        // deleted.
                        _repo.Delete<receipt_equipment_detail>(c => c.RECEIPT_ID == receiptId && details.Select(d => d.CASE_ID).Contains(c.EQUIPMENT_UDF3));
                        _repo.Delete<receipt_equipment_status>(c => c.RECEIPT_ID == receiptId && equipmentLineIds.Contains(c.LINE_ID.Value));
                        _unitofWork.Commit(true);
                        _inboundInfoService.DeleteReceiptDetail(sqlparams);
                        transaction.Commit();
                        // One success result is added per deleted line, so a case with several
                        // lines appears several times.
                        result.AddRange(details.Select(c => new SyncResult { DATA_ID = c.CASE_ID, IS_OK="Y"}).ToList());
                    } 
                    catch (Exception)
                    {
                        // A failure during reset or rollback is only logged at debug level, and
                        // the original exception is still rethrown.
                        try
                        {
                            _unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception e2)
                        {
                            LogEx.LogDebug(e2.Message);
                        }
                        throw;
                    }
                }
            }
            // Except leaves the non-New lines, since details is a subset of allDetails. Each of
            // those lines gets a failure result.
            var exceptdetails = allDetails.Except(details).Select(c => new SyncResult{ DATA_ID = c.CASE_ID,IS_OK="N",ERROR_MSG = C.R("入库明细非开放状态")}).ToList();
            result.AddRange(exceptdetails);
            return result;
        }
        #endregion

        #region 批次属性列表查询
        /// <summary>
        /// Paging is applied after grouping, not in the base query. For example, page 3 with size
        /// 20 skips 40 grouped rows and takes 20.
        /// </summary>
        public List<LotAttributeQueryDTO> GetLotAttributeList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters, WHConfigQueryDTO wh,List<string> receiptTyps)
        {
            int pagesize = queryparameters.PageInfo.PageSize;
            int pageindex= queryparameters.PageInfo.CurrentPage;
            // The base query is made to return every matching row, so grouping sees the whole
            // filtered set rather than a single page.
            queryparameters.PageInfo.PageSize = Int32.MaxValue;
            queryparameters.PageInfo.CurrentPage = 1;
            var lotAttributeQuery = _repo.GetQueryableByQuery<lot_attribute>(queryparameters).AsNoTracking();
            // An empty receipt type list applies no receipt filter at all.
            if (receiptTyps.Count > 0)
            {
                // The join keeps only lots whose receipt has one of the given types, and any
                // repeated lots it yields collapse in the grouping below.
                lotAttributeQuery = _repo.GetQueryableByQuery<receipt>(c => receiptTyps.Contains(c.RECEIPT_TYPE_SC), true).Join(lotAttributeQuery,
                     receipt => receipt.RECEIPT_ID, lot => lot.RECEIPT_ID, (receipt, lot) => lot);
            }
            // Each group is one distinct combination of attributes, vendor, SKU and dates. Its
            // UPDATED_DATE is the latest in the group, and the results are ordered newest first.
            var details = lotAttributeQuery.GroupBy(h => new
            {
                h.LOT_ATTR03,
                h.LOT_ATTR04,
                h.LOT_ATTR05,
                h.LOT_ATTR06,
                h.LOT_ATTR07,
                h.LOT_ATTR08,
                h.LOT_ATTR09,
                h.VENDOR_ID,
                h.SKU_ID,
                h.PRODUCE_DATE,
                h.EXPIRE_DATE
            })
            .Select(c => new LotAttributeQueryDTO
            {
                LOT_ATTR03 = c.Key.LOT_ATTR03,
                LOT_ATTR04 = c.Key.LOT_ATTR04,
                LOT_ATTR05 = c.Key.LOT_ATTR05,
                LOT_ATTR06 = c.Key.LOT_ATTR06,
                LOT_ATTR07 = c.Key.LOT_ATTR07,
                LOT_ATTR08 = c.Key.LOT_ATTR08,
                LOT_ATTR09 = c.Key.LOT_ATTR09,
                VENDOR_ID = c.Key.VENDOR_ID,
                SKU_ID = c.Key.SKU_ID,
                UPDATED_DATE = c.Max(m => m.UPDATED_DATE),
                PRODUCE_DATE = c.Key.PRODUCE_DATE,
                EXPIRE_DATE = c.Key.EXPIRE_DATE,
            }).OrderByDescending(c => c.UPDATED_DATE).Skip((pageindex-1)*pagesize).Take(pagesize).ToList();
            // Vendors are looked up once for the current page only, skipping blank vendor ids.
            var vendorIds= details.Where(w=>!string.IsNullOrWhiteSpace(w.VENDOR_ID)).Select(s=>s.VENDOR_ID).Distinct().ToList();
            if (vendorIds.Any())
            {
                // Waits synchronously on the async query.
                var vendorDatas= _repo.GetByQueryAsync<vendor>(q => vendorIds.Contains(q.VENDOR_ID)).Result;
                details.ForEach(f =>
                {
                    if (!string.IsNullOrWhiteSpace(f.VENDOR_ID))
                    {
                        // LOT_ATTR25 holds the vendor description, or null when the vendor is not
                        // found.
                        f.LOT_ATTR25 = vendorDatas.FirstOrDefault(f1=>f1.VENDOR_ID==f.VENDOR_ID)?.VENDOR_DESCRIPTION;
                    }
                });
            }
            return details;
        }
        #endregion
    }
}
