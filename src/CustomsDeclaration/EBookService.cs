/*
 * Imports electronic-book rows for customs declaration and keeps each row's item (SKU) master data
 * in step with it, and also serves single-row query, save and delete. SaveImportElectronicBook
 * validates and groups the incoming rows and sets aside duplicates. It then calls
 * SaveElectronicBook, which clears the owners' earlier imported rows, creates missing SKUs through
 * the two SaveSku overloads and inserts the new rows in one transaction. The owner, SKU and lookup
 * lists are kept in fields, filled by the save methods and read by the check methods. A check
 * therefore only sees data its caller loaded first. Failures come back as two-item lists holding
 * the failing row and a message.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class EBookService : BaseService, IEBookService
    {
        /// <summary>
        /// Work context that the constructor resolves the other services from; it is also handed to
        /// AutoFillModelData on the single-row save path.
        /// </summary>
        IWmsWorkContext _unity;
        IBaseDataServiceEx _baseDataEx;
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;
        UdfMethod _udfmethod;
        /// <summary>
        /// Owner ids of the current import, set by SaveImportElectronicBook.
        /// SaveElectronicBook(List) and SaveSku(List&lt;SkuEditDTO&gt;) read it, so calling them
        /// without that entry point leaves it null or stale.
        /// </summary>
        List<string> _ownerIds;
        /// <summary>
        /// Lookup caches replaced on each call by the save methods. CheckElectronicBookDTO and
        /// CheckSku search only these lists, never the database.
        /// </summary>
        List<owner> _ownerList;
        List<sku> _skuList;
        List<vendor> _vendorList;
        List<sku_class> _skuClassList;
        List<pack> _packList;
        List<lot_template> _lotTemplateList;
        List<sku_putaway> _skuPutawayList;
        List<location> _locationList;
        List<sku_pack> _skuPackList;

        /// <summary>
        /// Takes the services the fields above hold from the work context (the class declares them and nothing set them).
        /// </summary>
        public EBookService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseDataEx = unity.Resolve<IBaseDataServiceEx>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        #region 基本模块查询方法

        /// <summary>
        /// 根据查询条件查询一定范围的数据
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ElectronicBookQueryDTO> GetElectronicBook(SearchParameters searchParameters)
        {
            // The search itself (filters, paging, sorting) happens inside the base-data service;
            // this method only maps the entities to query DTOs.
            var datas = _baseDataEx.Search<electronic_book>(searchParameters);
            return WmsAutoMapper.Mapper.Map<List<electronic_book>, List<ElectronicBookQueryDTO>>(datas);

        }

        /// <summary>
        /// 按照Owner&sku批量查询
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuids"></param>
        /// <returns></returns>
        public List<ElectronicBookQueryDTO> GetEBooks(string ownerid, List<string> skuids)
        {
            // AsNoTracking means the returned entities are not tracked by the context, so editing
            // them changes nothing on the next Commit. An empty skuids list matches no rows.
            List<electronic_book> ebooks = _unitofWork.DataContext.electronic_book.AsNoTracking().Where(w => w.OWNER_ID == ownerid && skuids.Contains(w.SKU_ID)).ToList();
            return WmsAutoMapper.Mapper.Map<List<electronic_book>, List<ElectronicBookQueryDTO>>(ebooks);
        }

        /// <summary>
        /// 保存导入的数据-入口方法
        /// </summary>
        /// <param name="electronicBook"></param>
        /// <returns></returns>
        public List<object> SaveImportElectronicBook(List<dynamic> electronicBook)
        {
            // Both lists hold two-item entries, each a List<object> of {row, message}; result
            // holds errors, tipList holds duplicate prompts.
            List<object> result = new List<object>();
            List<object> tipList = new List<object>();
            // Any element that is not an ElectronicBookEditDTO becomes null here, and the next
            // statement's p.OWNER_ID then throws before any checks run.
            List<ElectronicBookEditDTO> eBookDtoList = electronicBook.Select(p => p as ElectronicBookEditDTO).ToList();//原始数据
            List<ElectronicBookEditDTO> eDtoList = new List<ElectronicBookEditDTO>();//有效数据
            // Owners and their SKUs are loaded once for all rows, so CheckElectronicBookDTO and
            // SaveSku look them up in memory instead of querying per row.
            _ownerIds = eBookDtoList.Select(p => p.OWNER_ID).Distinct().ToList();
            _ownerList = _crud.GetByQuery<owner>(p => _ownerIds.Contains(p.OWNER_ID)).ToList();
            _skuList = _crud.GetByQuery<sku>(p => _ownerIds.Contains(p.OWNER_ID)).ToList();

            // Rows that agree on all seven key fields fall into one group. Example: two rows with
            // the same owner, project, SKU, declaration info, sequence number, supervisory term
            // and origin form one group with Count 2, even if other columns differ.
            var dic = eBookDtoList.GroupBy(p => new
            {
                p.OWNER_ID,
                p.EBOOK_PROJECT,
                p.SKU_ID,
                p.STANDARD_DECLARATIONINFO,
                p.EBOOK_SEQNO,
                p.SUPERVISORY_TERM,
                p.COO,              //产地
            }).ToDictionary(p => p.Key, p => p.ToList());
            foreach (var grp in dic)
            {
                string commCheckError = string.Empty;
                try
                {
                    // For a duplicate group only the first row is checked and kept for saving, and
                    // every row of the group, including the kept one, is listed in tipList with an
                    // overwrite prompt.
                    if (grp.Value.Count > 1)  //先弹出提示框
                    {
                        // If this check throws, the outer catch reports the group's first row and
                        // no prompt is added for the group.
                        CheckElectronicBookDTO(grp.Value.First());
                        grp.Value.First().EBOOK_FROM_SC = "FromImport";
                        eDtoList.Add(grp.Value.First());

                        #region 拼接提示
                        commCheckError = C.R("OWNER_ID") + "[" + grp.Key.OWNER_ID + "]" +
                                      C.R("EBOOK_PROJECT") + "[" + grp.Key.EBOOK_PROJECT + "]" +
                                      C.R("SKU_ID") + "[" + grp.Key.SKU_ID + "]" +
                                      C.R("STANDARD_DECLARATIONINFO") + "[" + grp.Key.STANDARD_DECLARATIONINFO + "]" +
                                      C.R("EBOOK_SEQNO") + "[" + grp.Key.EBOOK_SEQNO + "]" +
                                      C.R("SUPERVISORY_TERM") + "[" + grp.Key.SUPERVISORY_TERM + "]" +
                                      C.R("COO") + "[" + grp.Key.COO + "]" +
                                      C.R("CustomsDeclaration_000122") + " ";     //表列重复,是否覆盖?
                        #endregion

                        // Each prompt entry pairs one row with the shared message, so a group of
                        // three yields three entries with the same text.
                        grp.Value.ForEach(p => tipList.Add(new List<object> { p, commCheckError }));
                    }
                    else
                    {
                        // A single-row group: the row is checked, marked as imported and kept, or
                        // else reported with the check's message.
                        foreach (var eBookDto in grp.Value)
                        {
                            string checkError = string.Empty;
                            try
                            {
                                CheckElectronicBookDTO(eBookDto);
                                eBookDto.EBOOK_FROM_SC = "FromImport";
                                eDtoList.Add(eBookDto);
                            }
                            catch (Exception ex)
                            {
                                // The message goes back to the caller and is also logged with the
                                // inner exception; the loop moves on to the remaining groups.
                                checkError += ex.Message;
                                LogEx.LogError(string.Format(@"{0}:{1}", ex.Message, ex.InnerException));
                            }
                            if (!string.IsNullOrEmpty(checkError))
                            {
                                result.Add(new List<object> { eBookDto, checkError });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the duplicate branch is reported against the group's
                    // first row only.
                    result.Add(new List<object> { grp.Value.First(), ex.Message });
                    continue;
                }
            }
            #region 弹出问题卡单
            // When any row failed its check, nothing is saved and only the errors are returned;
            // the duplicate prompts in tipList are then dropped.
            if (result.Count > 0)
            {
                return result;
            }
            #endregion
            try
            {
                // Everything in eDtoList passed CheckElectronicBookDTO, which SaveSku relies on
                // when it looks up each row's owner.
                List<object> errors = SaveElectronicBook(eDtoList);
                if (errors != null && errors.Any())
                {
                    result.AddRange(errors);
                }
            }
            catch (Exception ex)
            {
                // If eDtoList is empty, First() throws here itself, and that exception is not
                // caught inside this method.
                result.Add(new List<object> { eDtoList.First(), ex.Message });
            }
            // Duplicate prompts are appended after any save errors, so a successful save returns
            // only prompts, and an empty list means every row saved with no duplicates.
            if (tipList.Any())
            {
                result.AddRange(tipList);
            }
            return result;
        }

        /// <summary>
        /// 保存电子账册
        /// </summary>
        /// <param name="eBookDtoList"></param>
        /// <returns></returns>
        public List<object> SaveElectronicBook(List<ElectronicBookEditDTO> eBookDtoList)
        {
            List<object> results = new List<object>();
            // Disposing the transaction without Commit rolls it back, so the early return below
            // undoes the work done inside it.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Uses _ownerIds from SaveImportElectronicBook and removes only rows marked
                    // "FromImport" for those owners. Rows saved through the single-row
                    // SaveElectronicBook keep whatever EBOOK_FROM_SC their DTO carried.
                    DeleteExistOwnerData(_ownerIds);
                    List<object> errors = SaveSku(eBookDtoList);
                    results.AddRange(errors);
                    // SKU errors end the save before any book row is added, and the uncommitted
                    // transaction is rolled back when the using block exits.
                    if (results != null && results.Any())
                    {
                        return results;
                    }
                    List<electronic_book> eBookList = new List<electronic_book>();
                    foreach (var eBookDto in eBookDtoList)
                    {
                        var eBookModel = new electronic_book();
                        // The mapper copies the DTO onto a fresh entity, and AutoFillModelData
                        // then fills the fields the base service manages.
                        WmsAutoMapper.Mapper.Map(eBookDto, eBookModel);
                        AutoFillModelData(eBookModel);
                        eBookList.Add(eBookModel);
                    }
                    _unitofWork.DataContext.electronic_book.AddRange(eBookList);
                    // The unit of work saves inside the open transaction, and tran.Commit then
                    // makes the delete, the SKU writes and these inserts permanent together.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Reset is called before the rollback and the error is reported against the
                    // first row only, whichever row caused the failure.
                    _unitofWork.Reset();
                    tran.Rollback();
                    results.Add(new List<object> { eBookDtoList.First(), ex.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// SKU数据准备
        /// </summary>
        /// <param name="eBookDtoList"></param>
        /// <returns></returns>
        private List<object> SaveSku(List<ElectronicBookEditDTO> eBookDtoList)
        {
            List<object> results = new List<object>();
            // Several book rows can share one owner and SKU, and grouping by that pair creates at
            // most one SKU per pair.
            var dic = eBookDtoList.GroupBy(p => new
            {
                p.OWNER_ID,
                p.SKU_ID,
            }).ToDictionary(p => p.Key, p => p.ToList());
            List<SkuEditDTO> skuDtoList = new List<SkuEditDTO>();

            foreach (var grp in dic)
            {
                // Only SKUs missing from the owners' loaded SKU list are created; existing SKUs
                // are left unchanged.
                var sku = _skuList.FirstOrDefault(p => p.OWNER_ID == grp.Key.OWNER_ID && p.SKU_ID == grp.Key.SKU_ID);
                if (sku == null)
                {
                    // CheckElectronicBookDTO has already required each row's owner to be in
                    // _ownerList, so First finds it here.
                    var owner = _ownerList.First(p => p.OWNER_ID == grp.Key.OWNER_ID);
                    var item = grp.Value.First();
                    SkuEditDTO skuDto = new SkuEditDTO();
                    skuDto.SKU_ID = grp.Key.SKU_ID;
                    // The new SKU takes its name, HS code and origin from the group's first row,
                    // which is why the check demands REGIST_CHINESE_NAME when the SKU does not
                    // exist yet.
                    skuDto.SKU_NAME = item.REGIST_CHINESE_NAME;
                    skuDto.OWNER_ID = grp.Key.OWNER_ID;
                    skuDto.OWNER_NAME = owner.OWNER_NAME;
                    skuDto.HS_CODE = item.FLEX_HS_CODE;         //HS编码
                    skuDto.COUNTRY_OF_ORIGIN = item.COO;     //产地
                    skuDto.PACK_ID = "STD";
                    // Pack is always "STD" and the lot template falls back to "STD", so CheckSku
                    // in the other overload needs both ids to exist.
                    skuDto.LOT_TEMPLATE_ID = string.IsNullOrEmpty(item.LOT_TEMPLATE_ID) ? "STD" : item.LOT_TEMPLATE_ID;
                    skuDto.IS_ACTIVE = "Y";
                    skuDto.DOMAIN_NAME = "PUBLIC";
                    AutoFillModelData(skuDto);
                    skuDtoList.Add(skuDto);
                }
            }
            if (skuDtoList.Count > 0)
            {
                #region SKU数据批量写入

                int index = 0;
                // SKUs are saved in batches of 500. Example: 1200 new SKUs give batches of 500,
                // 500 and 200, and the loop stops after the 200 because it is under fetchQty. With
                // exactly 1000 a third, empty batch is taken, skipped and ends the loop.
                int fetchQty = 500;
                List<object> result = new List<object>();
                #region 写入
                List<SkuEditDTO> skus;
                do
                {
                    // The index++ inside Skip moves the window forward for the next pass.
                    skus = skuDtoList.Skip(fetchQty * index++).Take(fetchQty).ToList();
                    if (skus.Count > 0)
                    {
                        // Calls the SkuEditDTO overload, which commits each batch on its own; a
                        // failed batch does not stop later batches.
                        List<object> skuError = SaveSku(skus);
                        result.AddRange(skuError);
                    }
                } while (skus.Count >= fetchQty);
                if (result != null && result.Count > 0)
                {
                    foreach (var objDatas in result)
                    {
                        // Each SKU error carries the SkuEditDTO first and the message last. The
                        // message is repeated for every book row with the same owner and SKU, so
                        // the caller sees it against its own rows.
                        var objData = (objDatas as List<object>).First() as SkuEditDTO;
                        var errorList = eBookDtoList.Where(p => p.OWNER_ID == objData.OWNER_ID && p.SKU_ID == objData.SKU_ID).ToList();
                        foreach (var ebook in errorList)
                        {
                            results.Add(new List<object> { ebook, (objDatas as List<object>).Last() });
                        }
                    }
                }
                #endregion  
                return results;

                #endregion
            }
            return results;
        }

        /// <summary>
        /// 删除该账册之前的数据
        /// </summary>
        /// <param name="ownerIds"></param>
        private void DeleteExistOwnerData(List<string> ownerIds)
        {
            if (ownerIds == null || ownerIds.Count <= 0)
            {
                return;
            }
            // Deletion is limited to imported rows of the listed owners; an empty or null list
            // skips the call entirely.
            _crud.BatchDelete<electronic_book>(p => ownerIds.Contains(p.OWNER_ID) && p.EBOOK_FROM_SC == "FromImport");
        }

        /// <summary>
        /// 导入检查基本数据
        /// </summary>
        /// <param name="eBookDto"></param>
        private void CheckElectronicBookDTO(ElectronicBookEditDTO eBookDto)
        {
            #region 基本信息
            if (string.IsNullOrEmpty(eBookDto.OWNER_ID))
            {
                throw new BusinessException(C.R("OWNER_ID") + C.R("Billing_000001") + "  ");
            }
            // The owner must be in _ownerList, which the caller loads beforehand; an id absent
            // from that list fails even if the owner exists elsewhere.
            if (_ownerList.FirstOrDefault(p => p.OWNER_ID == eBookDto.OWNER_ID) == null)
            {
                throw new BusinessException(C.R("OWNER_ID") + "[" + eBookDto.OWNER_ID + "] " + C.R("CustomsDeclaration_000123") + "  ");
            }
            if (string.IsNullOrEmpty(eBookDto.SKU_ID))
            {
                throw new BusinessException(C.R("SKU_ID") + C.R("Billing_000001") + "  ");
            }
            // The SKU lookup matches SKU_ID only, not owner. A missing SKU is allowed when a
            // Chinese name is given, because SaveSku then creates it with that name.
            if (_skuList.FirstOrDefault(p => p.SKU_ID == eBookDto.SKU_ID) == null
                && string.IsNullOrEmpty(eBookDto.REGIST_CHINESE_NAME))
            {
                throw new BusinessException(C.R("SKU_ID") + "的" + C.R("SKU_NAME") + C.R("Billing_000001") + "  ");
            }
            #endregion
        }
        #endregion

        #region 导入模块

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> Delete(List<string> ids)
        {
            List<SyncResult> returnInfo = new List<SyncResult>();
            try
            {
                // Each id must parse as an int. A non-numeric id throws, nothing is deleted and
                // the catch reports one failure for the whole list.
                var idList = ids.Select(p => Convert.ToInt32(p)).ToList();
                _crud.BatchDelete<electronic_book>(p => idList.Contains(p.EBOOK_ID));
                _unitofWork.Commit(true);
                // One result covers all ids joined by commas. Example: ids "3" and "7" give
                // DATA_ID "3,7" with IS_OK "Y".
                returnInfo.Add(new SyncResult { DATA_ID = string.Join(",", ids), IS_OK = "Y" });
            }
            catch (Exception ex)
            {
                returnInfo.Add(new SyncResult { DATA_ID = string.Join(",", ids), IS_OK = "N", ERROR_MSG = ex.Message });
            }
            return returnInfo;
        }

        #endregion

        #region 基本数据批量导入SKU

        /// <summary>
        /// 物料主档保存
        /// </summary>
        /// <param name="skuDtoList"></param>   
        /// <returns></returns>
        private List<object> SaveSku(List<SkuEditDTO> skuDtoList)
        {
            List<object> result = new List<object>();
            // Existing putaway and pack rows are loaded for all import owners; the loops below use
            // them to avoid adding a row that already exists.
            _skuPutawayList = _crud.GetByQuery<sku_putaway>(p => _ownerIds.Contains(p.OWNER_ID));
            _skuPackList = _crud.GetByQuery<sku_pack>(p => _ownerIds.Contains(p.OWNER_ID));
            // Lookup lists are loaded only for ids that appear in this batch, which is what
            // CheckSku validates against.
            List<string> skuClassIds = skuDtoList.Select(p => p.SKU_CLASS_ID).ToList();
            _skuClassList = _crud.GetByQuery<sku_class>(p => skuClassIds.Contains(p.SKU_CLASS_ID));
            List<string> packIds = skuDtoList.Select(p => p.PACK_ID).ToList();
            _packList = _crud.GetByQuery<pack>(p => packIds.Contains(p.PACK_ID));
            List<string> lotTemplateIds = skuDtoList.Select(p => p.LOT_TEMPLATE_ID).ToList();
            _lotTemplateList = _crud.GetByQuery<lot_template>(p => lotTemplateIds.Contains(p.LOT_TEMPLATE_ID));
            List<string> locGroupIds = skuDtoList.Select(p => p.LOC_GROUP).ToList();
            _locationList = _crud.GetByQuery<location>(p => locGroupIds.Contains(p.LOC_GROUP));

            List<sku> skuList = new List<sku>();
            List<sku_rule> skuRuleList = new List<sku_rule>();
            List<sku_udf> skuUdfList = new List<sku_udf>();
            List<sku_barcode> skuBarcodeList = new List<sku_barcode>();
            List<sku_barcode_list> skuBarcodeListList = new List<sku_barcode_list>();
            List<sku_alias> skuAliasList = new List<sku_alias>();
            List<sku_putaway> skuPutawayList = new List<sku_putaway>();
            List<sku_pack> skuPackList = new List<sku_pack>();
            foreach (var skuDto in skuDtoList)
            {
                try
                {
                    // A failed check or build records {skuDto, message} and skips the item. Any
                    // recorded error later stops the whole batch from being written.
                    CheckSku(skuDto);
                    List<sku_barcode_list> barcodeList = BuildSkuBarcodeList(skuDto);
                    #region sku
                    var newSku = new sku();
                    WmsAutoMapper.Mapper.Map(skuDto, newSku);
                    AutoFillModelData(newSku);
                    CommonMethod.ConvertNULL(newSku);
                    skuList.Add(newSku);
                    #endregion
                    #region sku_rule
                    var newSkuRule = new sku_rule();
                    WmsAutoMapper.Mapper.Map(skuDto, newSkuRule);
                    AutoFillModelData(newSkuRule);
                    CommonMethod.ConvertNULL(newSkuRule);
                    skuRuleList.Add(newSkuRule);
                    #endregion
                    #region sku_udf
                    var skuUdf = new sku_udf();
                    WmsAutoMapper.Mapper.Map(skuDto, skuUdf);
                    // The SKU's extension, barcode and alias rows are kept only when
                    // CommonMethod.DTOValueIsNull, given SKU_ID, returns false for them.
                    if (!CommonMethod.DTOValueIsNull(skuUdf, new string[] { "SKU_ID" }))
                    {
                        AutoFillModelData(skuUdf);
                        CommonMethod.ConvertNULL(skuUdf);
                        skuUdfList.Add(skuUdf);
                    }
                    #endregion
                    #region sku_barcode
                    var skuBarcode = new sku_barcode();
                    WmsAutoMapper.Mapper.Map(skuDto, skuBarcode);
                    if (!CommonMethod.DTOValueIsNull(skuBarcode, new string[] { "SKU_ID" }))
                    {
                        AutoFillModelData(skuBarcode);
                        CommonMethod.ConvertNULL(skuBarcode);
                        skuBarcodeList.Add(skuBarcode);
                        // This call removes the item's existing rows flagged IS_SKU_BARCODE "Y"
                        // before the rebuilt list is added. The list from BuildSkuBarcodeList is
                        // added only when the barcode row itself is kept.
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SKU_BARCODE_LIST", new List<string> { "OWNER_ID", "SKU_ID", "IS_SKU_BARCODE" }, new List<string> { skuBarcode.OWNER_ID, skuBarcode.SKU_ID, "Y" });
                        if (barcodeList.Count > 0) skuBarcodeListList.AddRange(barcodeList);
                    }
                    #endregion
                    #region sku_alias
                    var skuAlias = new sku_alias();
                    WmsAutoMapper.Mapper.Map(skuDto, skuAlias);
                    if (!CommonMethod.DTOValueIsNull(skuAlias, new string[] { "SKU_ID" }))
                    {
                        AutoFillModelData(skuAlias);
                        CommonMethod.ConvertNULL(skuAlias);
                        skuAliasList.Add(skuAlias);
                    }
                    #endregion
                    #region sku_putaway
                    // A putaway location adds a sku_putaway row unless the loaded rows already
                    // hold that owner, SKU and location.
                    if (!string.IsNullOrEmpty(skuDto.PUTAWAY_LOC))
                    {
                        var skuPutaway = _skuPutawayList.FirstOrDefault(p => p.OWNER_ID == skuDto.OWNER_ID && p.SKU_ID == skuDto.SKU_ID && p.LOC == skuDto.PUTAWAY_LOC);
                        #region 如果没有上架库位数据
                        if (skuPutaway == null)
                        {
                            skuPutaway = new sku_putaway();
                            skuPutaway.WH_ID = skuDto.WH_ID;
                            skuPutaway.OWNER_ID = skuDto.OWNER_ID;
                            skuPutaway.SKU_ID = skuDto.SKU_ID;
                            skuPutaway.LOC = skuDto.PUTAWAY_LOC;
                            AutoFillModelData(skuPutaway);
                            skuPutawayList.Add(skuPutaway);
                        }
                        #endregion
                    }
                    if (!string.IsNullOrEmpty(skuDto.LOC_GROUP))
                    {
                        var locList = _locationList.Where(p => p.LOC_GROUP == skuDto.LOC_GROUP).ToList();
                        if (locList != null && locList.Any())
                        {
                            foreach (var locItem in locList)
                            {
                                var skuPutaway = _skuPutawayList.FirstOrDefault(p => p.OWNER_ID == skuDto.OWNER_ID && p.SKU_ID == skuDto.SKU_ID && p.LOC == locItem.LOC);
                                // Rows for a location group are added only when neither the loaded
                                // rows nor the rows built in this batch already have that
                                // location. Example: PUTAWAY_LOC "A" plus a group containing "A"
                                // yields a single row for "A".
                                if (skuPutaway == null && (skuPutawayList != null && skuPutawayList.Any(p => p.OWNER_ID == skuDto.OWNER_ID && p.SKU_ID == skuDto.SKU_ID && p.LOC == locItem.LOC)) == false)
                                {
                                    skuPutaway = new sku_putaway();
                                    skuPutaway.WH_ID = skuDto.WH_ID;
                                    skuPutaway.OWNER_ID = skuDto.OWNER_ID;
                                    skuPutaway.SKU_ID = skuDto.SKU_ID;
                                    skuPutaway.LOC = locItem.LOC;
                                    AutoFillModelData(skuPutaway);
                                    skuPutawayList.Add(skuPutaway);
                                }
                            }
                        }

                    }
                    #endregion
                    #region udf
                    _unity.CR<UdfMethod>(_udfmethod).SaveUdfData(newSku, skuDto, _unity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);
                    #endregion
                    #region sku_pack
                    if (!string.IsNullOrEmpty(skuDto.PACK_ID))
                    {
                        // The pack is matched by PACK_ID among the loaded sku_pack rows of this
                        // item. When this item already has that pack, no sku_pack is added.
                        var skuPack = _skuPackList.FirstOrDefault(s => s.PACK_ID == skuDto.PACK_ID && s.SKU_ID == skuDto.SKU_ID && s.OWNER_ID == skuDto.OWNER_ID);
                        var otherSkuPackList = _skuPackList.Where(p => p.SKU_ID == skuDto.SKU_ID && p.OWNER_ID == skuDto.OWNER_ID).ToList();
                        // A new pack becomes both inbound and outbound default. The item's other
                        // loaded packs are switched to "N" and updated through _crud, so only the
                        // new pack stays default.
                        if (skuPack == null)
                        {
                            //新增一个sku_pack 条码
                            skuPack = new sku_pack { PACK_ID = skuDto.PACK_ID, SKU_ID = skuDto.SKU_ID, OWNER_ID = skuDto.OWNER_ID, IS_IN_DEFAULT = "Y", IS_OT_DEFAULT = "Y" };
                            AutoFillModelData(skuPack);
                            skuPackList.Add(skuPack);
                            //修改其他sku_pack为N
                            otherSkuPackList.ForEach(pack =>
                            {
                                pack.IS_IN_DEFAULT = "N";
                                pack.IS_OT_DEFAULT = "N";
                                AutoFillModelData(pack);
                                _crud.Update(pack);
                            });
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    result.Add(new List<object> { skuDto, ex.Message });
                }
            }
            #region 写入数据到各个表
            // If any item failed, the batch is returned with its errors and none of the built rows
            // are added to the context.
            if (result.Count > 0)
            {
                return result;
            }
            try
            {
                if (skuList != null && skuList.Any())
                {
                    _unitofWork.DataContext.skus.AddRange(skuList);
                }
                if (skuRuleList != null && skuRuleList.Any())
                {
                    _unitofWork.DataContext.sku_rule.AddRange(skuRuleList);
                }
                if (skuUdfList != null && skuUdfList.Any())
                {
                    _unitofWork.DataContext.sku_udf.AddRange(skuUdfList);
                }
                if (skuBarcodeList != null && skuBarcodeList.Any())
                {
                    _unitofWork.DataContext.sku_barcode.AddRange(skuBarcodeList);
                }
                if (skuBarcodeListList != null && skuBarcodeListList.Any())
                {
                    _unitofWork.DataContext.sku_barcode_list.AddRange(skuBarcodeListList);
                }
                if (skuAliasList != null && skuAliasList.Any())
                {
                    _unitofWork.DataContext.sku_alias.AddRange(skuAliasList);
                }
                if (skuPutawayList != null && skuPutawayList.Any())
                {
                    _unitofWork.DataContext.sku_putaway.AddRange(skuPutawayList);
                }
                if (skuPackList != null && skuPackList.Any())
                {
                    _unitofWork.DataContext.sku_pack.AddRange(skuPackList);
                }
                // One Commit writes all tables of the batch. On failure only the batch's first
                // item is reported with the message.
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                result.Add(new List<object> { skuDtoList.First(), ex.Message });
            }
            // Caches are cleared after the commit attempt, whether it succeeded or not, but not
            // when the batch returned early with check errors.
            CacheMethod.ClearCache<sku>();
            CacheMethod.ClearCache<sku_rule>();
            CacheMethod.ClearCache<sku_udf>();
            CacheMethod.ClearCache<sku_barcode>();
            CacheMethod.ClearCache<sku_alias>();
            CacheMethod.ClearCache<sku_putaway>();
            #endregion
            return result;
        }

        #region 数据检查
        /// <summary>
        /// 物料检查
        /// </summary>
        /// <param name="sku"></param>
        private void CheckSku(SkuEditDTO sku)
        {
            // Owner, pack and lot template must all exist in the lists loaded for this batch. A
            // SKU class is checked only when one is given.
            if (_ownerList.FirstOrDefault(p => p.OWNER_ID == sku.OWNER_ID) == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000124"), sku.SKU_ID, sku.OWNER_ID));
            }
            // Each message is formatted with the SKU id first and the missing id second.
            if (_packList.FirstOrDefault(p => p.PACK_ID == sku.PACK_ID) == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000125"), sku.SKU_ID, sku.PACK_ID));
            }
            if (_lotTemplateList.FirstOrDefault(p => p.LOT_TEMPLATE_ID == sku.LOT_TEMPLATE_ID) == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000126"), sku.SKU_ID, sku.LOT_TEMPLATE_ID));
            }
            if (!string.IsNullOrEmpty(sku.SKU_CLASS_ID) && _skuClassList.FirstOrDefault(p => p.SKU_CLASS_ID == sku.SKU_CLASS_ID) == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000127"), sku.SKU_ID, sku.SKU_CLASS_ID));
            }
        }
        /// <summary>
        /// 构建物料条码清单
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private List<sku_barcode_list> BuildSkuBarcodeList(SkuEditDTO item)
        {
            List<sku_barcode_list> returnResult = new List<sku_barcode_list>();
            // Every SkuEditDTO property whose name contains "B_UDF" is read as a possible extra
            // barcode.
            var udfItems = typeof(SkuEditDTO).GetPropertyInfosFromCache().Where(w => w.Name.Contains("B_UDF")).ToList();
            if (!returnResult.Any(n => n.BARCODE == item.SKU_ID))
            {
                // The SKU id itself is always the first barcode.
                returnResult.Add(new sku_barcode_list()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    OWNER_ID = item.OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    SKU_NAME2 = item.SKU_NAME2,
                    IS_SKU_BARCODE = "Y",
                    BARCODE = item.SKU_ID,
                });
            }
            foreach (var udfItem in udfItems)
            {
                var tempValue = Convert.ToString(udfItem.GetValue(item));
                // Empty values and values already present are skipped. Example: SKU_ID "X1" with
                // B_UDF values "X1" and "9" gives two rows, "X1" and "9".
                if (!string.IsNullOrEmpty(tempValue) && !returnResult.Any(n => n.BARCODE == tempValue))
                {
                    // Every row gets a new 32-hex-digit GUID ("N" format) and IS_SKU_BARCODE "Y",
                    // which matches the rows the caller deleted before adding these.
                    returnResult.Add(new sku_barcode_list()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        OWNER_ID = item.OWNER_ID,
                        SKU_ID = item.SKU_ID,
                        SKU_NAME = item.SKU_NAME,
                        SKU_NAME2 = item.SKU_NAME2,
                        IS_SKU_BARCODE = "Y",
                        BARCODE = tempValue,
                    });
                }
            }
            return returnResult;
        }
        #endregion

        #endregion

        /// <summary>
        /// 根据ID获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ElectronicBookEditDTO GetElectronicBookById(string id)
        {
            // The string id is parsed as an int and a non-numeric id throws here, since this
            // method has no try.
            return _baseDataEx.GetEditModel<electronic_book, ElectronicBookEditDTO>(Convert.ToInt32(id));
        }

        /// <summary>
        /// 保存子账册物料
        /// </summary>
        /// <param name="eBookEditDto"></param>
        /// <returns></returns>
        public SyncResult SaveElectronicBook(ElectronicBookEditDTO eBookEditDto)
        {
            SyncResult returnInfo = new SyncResult { IS_OK = "N" };
            // Loads only this row's owner and every SKU with its SKU_ID, whatever the owner, which
            // is all CheckElectronicBookDTO needs for one row.
            _ownerList = _crud.GetByQuery<owner>(p => p.OWNER_ID == eBookEditDto.OWNER_ID).ToList();
            _skuList = _crud.GetByQuery<sku>(p => p.SKU_ID == eBookEditDto.SKU_ID).ToList();
            try
            {
                CheckElectronicBookDTO(eBookEditDto);
                // An existing EBOOK_ID updates that row and a new id inserts one. Unlike the
                // import path, EBOOK_FROM_SC is not set, so the row keeps what the DTO carries.
                var electronicBook = _crud.Get<electronic_book>(p => p.EBOOK_ID == eBookEditDto.EBOOK_ID);
                if (electronicBook == null)
                {
                    electronicBook = new electronic_book();
                    WmsAutoMapper.Mapper.Map(eBookEditDto, electronicBook);
                    electronicBook.AutoFillModelData(_unity);
                    _crud.Insert(electronicBook);
                }
                else
                {
                    WmsAutoMapper.Mapper.Map(eBookEditDto, electronicBook);
                    electronicBook.AutoFillModelData(_unity);
                    _crud.Update(electronicBook);
                }
                _unitofWork.Commit(true);
                // IS_OK becomes "Y" only after the commit succeeds. DATA_ID is read from the
                // entity after that commit, and any failure leaves IS_OK "N" with ERROR_MSG set.
                returnInfo.IS_OK = "Y";
                returnInfo.DATA_ID = electronicBook.EBOOK_ID.ToString();
            }
            catch (Exception ex)
            {
                returnInfo.ERROR_MSG = ex.Message;
            }
            return returnInfo;
        }
    }
}
