/*
 * Reads and writes warehouse base data: SKU barcodes, vendor SKUs, related-vendor SKUs, SKU
 * aliases, per-order production statistical approval statuses and SKU lookups by barcode. Each
 * method resolves its repositories and unit of work from a work context. That context is either
 * the injected one, one the caller passes in, or one built by UnityTool from a warehouse config.
 * Entities are mapped to DTOs with WmsAutoMapper, and many results are then passed through
 * ToConvertValue. UpdateSkuAlias and the update and close status methods end with Commit on the
 * unit of work; the batch-insert methods and SaveProductionStatisticalStatus contain no Commit
 * call.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Autofac;
using AutoMapper;
using FENLARIA.WMS7.DTO.Edit;
using FENLARIA.WMS7.DTO.Query;
using FENLARIA.WMS7.DTO.Query.Report;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Excepts;
using Quantum.FrameWorkCore.ExcuteResult;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FENLARIA.WMS7.Service.Common;
using FENLARIA.Contract.WebApi;
using FENLARIA.RoleManage.DTO;

namespace FENLARIA.WMS7.Service
{
    /// <summary>
    /// 基础服务（仅处理 仓库基础档案，货主基础档案部分，） 不在此service中的功能，请参阅 Service/Order文件下的具体订单类型
    /// 
    /// </summary>
    public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        /// <summary>
        /// Injected work context used by methods that take no warehouse config; methods given a
        /// WHConfigQueryDTO build their own context, and SaveProductionStatisticalStatus shadows
        /// this field with a local.
        /// </summary>
        private readonly IWmsWorkContext unity;

        public BaseInfoService(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        #region SKU
        #region SkuBarCode
        /// <summary>
        /// 加载条码维护信息
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<sku_barcode> GetSkuBarCodeList(SearchParameters queryparameters)
        {
            // GetByPage applies the filters and paging in the search parameters; the entities are
            // returned as-is, without DTO mapping.
            return unity.Resolve<CrudRepository<sku_barcode>>().GetByPage(queryparameters).ToList();
        }
        /// <summary>
        /// 加载供应商SKU维护
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SkuVendorQueryDTO> GetSkuVendorList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<SkuVendorQueryDTO> result = new List<SkuVendorQueryDTO>();
            // The context comes from the warehouse config rather than the injected field, so the
            // query runs against that warehouse; wh is passed by ref, so the call can replace it.
            IWmsWorkContext workContext = UnityTool.GetUnityContainer(ref wh);
            var repository = workContext.Resolve<CrudRepository<sku_vendor>>();
            //处理货主权限
            string[] funcCodes = new string[] { "OWNER" };
            // Builds the current user's authority condition for the "OWNER" function code.
            var ownerAuthorityCondition = CommonMethod.GetUserAuthorityCondition(workContext, funcCodes);
            var dicOwner = CommonMethod.ConvertSkuOwner(ownerAuthorityCondition, workContext);
            // The owner conditions are appended to the caller's QueryModel, restricting results to
            // permitted owners; the passed-in object is changed, so reusing it for another call
            // appends the conditions again.
            queryparameters.QueryModel.Items.AddRange(dicOwner);
            List<sku_vendor> list = repository.GetByPage(queryparameters).ToList();
            foreach (sku_vendor model in list)
            {
                SkuVendorQueryDTO dto = new SkuVendorQueryDTO();
                WmsAutoMapper.Mapper.Map<sku_vendor, SkuVendorQueryDTO>(model, dto);
                // ToConvertValue returns a converted DTO that replaces the mapped one before it is
                // added.
                dto = dto.ToConvertValue<SkuVendorQueryDTO>();
                result.Add(dto);
            }
            return result;
        }


        /// <summary>
        /// 加载库存同品SKU维护
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SkuRelatedVendorQueryDTO> GetSkuRelatedVendorList(SearchParameters queryparameters)
        {
            // Paged fetch through the injected context, mapped list-to-list in one call.
            List<sku_related_vendor> list = unity.Resolve<CrudRepository<sku_related_vendor>>().GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sku_related_vendor>, List<SkuRelatedVendorQueryDTO>>(list);
        }

        /// <summary>
        /// 保存库存同品SKU
        /// </summary>
        /// <param name="item"></param>
        public void SaveSkuRelatedVendor(List<SkuRelatedVendorQueryDTO> item)
        {

            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            CrudRepository<sku_related_vendor> repository = unity.Resolve<CrudRepository<sku_related_vendor>>();
            // Every DTO becomes a new entity; nothing here looks up existing rows, unlike the
            // alias upsert below.
            List<sku_related_vendor> saveModels = WmsAutoMapper.Mapper.Map<List<SkuRelatedVendorQueryDTO>, List<sku_related_vendor>>(item);

            // All mapped rows are inserted in one batch.
            repository.BatchInsert(saveModels.ToArray());
        }

        /// <summary>
        /// 保存SKU资料
        /// </summary>
        /// <param name="item"></param>
        public void SaveSku(List<SkuEditDTO> item)
        {
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repository = unity.Resolve<CrudRepository<sku>>();
            List<sku> saveModels = WmsAutoMapper.Mapper.Map<List<SkuEditDTO>, List<sku>>(item);

            // Same batch-insert path as related-vendor SKUs, applied to sku rows.
            repository.BatchInsert(saveModels.ToArray());
        }

        /// <summary>
        /// Upserts aliases keyed by the OWNER_ID and SKU_ID pair; a null or empty list does
        /// nothing, not even a commit.
        /// </summary>
        public void UpdateSkuAlias(List<SkuAliasEditDTO> skuAliasList)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            if (skuAliasList != null && skuAliasList.Any())
            {
                List<string> skuIDs = skuAliasList.Select(s => s.SKU_ID).Distinct().ToList();
                List<string> ownerIDs = skuAliasList.Select(s => s.OWNER_ID).Distinct().ToList();
                // One query loads candidates for all distinct ids; because owner and SKU are
                // matched as separate sets, it can return cross pairs such as owner A with SKU 2
                // when only A/1 and B/2 were sent, so the loop below matches the exact pair.
                List<sku_alias> dbSkuAliasList = repository.GetByQuery<sku_alias>(q => ownerIDs.Contains(q.OWNER_ID) && skuIDs.Contains(q.SKU_ID), true);

                foreach (var item in skuAliasList)
                {
                    // The loaded list is never extended after an Insert, so two input items with
                    // the same new pair are both inserted.
                    sku_alias skuAlias = dbSkuAliasList != null ? dbSkuAliasList.FirstOrDefault(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID) : null;
                    if (skuAlias == null)
                    {
                        skuAlias = new sku_alias();
                        WmsAutoMapper.Mapper.Map(item, skuAlias);
                        // AutoFillModelData runs after mapping, so the values it fills are not
                        // overwritten by the mapper.
                        AutoFillModelData(skuAlias);
                        repository.Insert(skuAlias);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, skuAlias);
                        AutoFillModelData(skuAlias);
                        repository.Update(skuAlias);

                    }
                }
                // One commit covers every insert and update from the loop.
                unitOfWork.Commit();
            }
        }
        #endregion
        #region 生产设计审批状态

        /// <summary>
        /// 保存生产设计审核状态
        /// </summary>
        /// <param name="pRODUCTION_STATISTICAL_ID"></param>
        public void SaveProductionStatisticalStatus(string pRODUCTION_STATISTICAL_ID)
        {
            // This local shadows the injected field, so all repositories here come from
            // UnityTool's container.
            var unity = UnityTool.GetUnityContainer();
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            DateTime now = DateTime.Now;
            Type type = typeof(ProductionStatisticalProcessStatus);
            // One status row is seeded per public field of ProductionStatisticalProcessStatus;
            // each field's value, as a string, is the code looked up under code type
            // "ProductionStatistical".
            System.Reflection.FieldInfo[] fields = type.GetFields();
            CrudRepository<sys_code_detail> Sys_Code_Detail = unity.Resolve<CrudRepository<sys_code_detail>>();
            CrudRepository<production_statistical_status> ProductionStatisticalStatus = unity.Resolve<CrudRepository<production_statistical_status>>();

            foreach (System.Reflection.FieldInfo field in fields)
            {
                sys_code_detail sys_Code_Detail = new sys_code_detail();
                sys_Code_Detail = Sys_Code_Detail.GetByID("ProductionStatistical", field.GetValue(field).ToString());
                // SYS_CODE is parsed with Int32.Parse, which throws on a non-numeric code, and
                // SEQ_NO is converted to Int16.
                var model = new production_statistical_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    ORDER_ID = pRODUCTION_STATISTICAL_ID,
                    STATUS = Int32.Parse(sys_Code_Detail.SYS_CODE),
                    STATUS_NAME = sys_Code_Detail.SYS_CODE_DESCR_CH,
                    SEQ_NO = Convert.ToInt16(sys_Code_Detail.SEQ_NO)
                };
                // Only the row whose code is "10" is pre-stamped with the current user and time as
                // executor and creator; the other rows start unexecuted.
                if (sys_Code_Detail.SYS_CODE == "10")
                {
                    model.EXECUTE_BY = userInfo.UserID;
                    model.CREATED_BY = userInfo.UserID;
                    model.CREATED_DATE = now;
                    model.EXECUTE_DATE = now;
                }

                AutoFillModelData(model);
                // Rows are inserted one by one; this method has no Commit call.
                ProductionStatisticalStatus.Insert(model);
            }
        }
        /// <summary>
        /// 更新生产设计审核状态
        /// </summary>
        /// <param name="id"></param>
        /// <param name="review"></param>
        public void UpdateProductionStatisticalStatus(string id, int review, string Cancel = "")
        {
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            DateTime now = DateTime.Now;
            CrudRepository<sys_code_detail> Sys_Code_Detail = unity.Resolve<CrudRepository<sys_code_detail>>();
            CrudRepository<production_statistical_status> ProductionStatisticalStatus = unity.Resolve<CrudRepository<production_statistical_status>>();
            // All status rows for the order are loaded, then the one whose STATUS equals review is
            // picked in memory.
            var model = ProductionStatisticalStatus.GetByQuery(p => p.ORDER_ID == id).ToList().Find(s => s.STATUS == review);
            // Any non-empty Cancel value takes this branch, clearing executor and update stamps;
            // AutoFillModelData is called only on the approval branch.
            if (model != null && !string.IsNullOrEmpty(Cancel))
            {//取消审核 清空审核信息
                model.EXECUTE_BY = "";
                model.UPDATED_BY ="";
                model.UPDATED_DATE = null;
                model.EXECUTE_DATE = null;

            }
            else if (model != null)
            {
                // Approval stamps the current user and one shared timestamp as both executor and
                // updater.
                model.EXECUTE_BY = userInfo.UserID;
                model.UPDATED_BY = userInfo.UserID;
                model.UPDATED_DATE = now;
                model.EXECUTE_DATE = now;
                AutoFillModelData(model);
            }
            ProductionStatisticalStatus.Update(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 关闭审核
        /// </summary>
        /// <param name="id"></param>
        /// <param name="review"></param>
        public void CloseProductionStatisticalStatus(string id, int review)
        {
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            DateTime now = DateTime.Now;
            CrudRepository<production_statistical_status> ProductionStatisticalStatus = unity.Resolve<CrudRepository<production_statistical_status>>();
            // Unlike the update method, the status is filtered in the query itself, and update and
            // commit happen only when a row is found; there is no cancel branch.
            var model = ProductionStatisticalStatus.GetByQuery(p => p.ORDER_ID == id && p.STATUS == review).FirstOrDefault();
            if (model != null)
            {
                model.EXECUTE_BY = userInfo.UserID;
                model.UPDATED_BY = userInfo.UserID;
                model.UPDATED_DATE = now;
                model.EXECUTE_DATE = now;
                AutoFillModelData(model);
                ProductionStatisticalStatus.Update(model);
                unitOfWork.Commit();
            }
        }

        #endregion

        #region SKU_ALIAS
        /// <summary>
        /// 加载SKU商品品名信息
        /// </summary>
        /// <returns></returns>
        public List<VSkuListQueryDTO> GetAllSkuList(SearchParameters queryparameters, WHConfigQueryDTO wh, string sqlWhere)
        {
            // Passes a null context so the four-argument overload builds one from wh.
            return this.GetAllSkuList(queryparameters, wh, null, sqlWhere);
        }

        /// <summary>
        /// 获取SKU信息
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <param name="sqlWhere"></param>
        /// <returns></returns>
        public List<VSkuListQueryDTO> GetAllSkuList(SearchParameters queryparameters, WHConfigQueryDTO wh, IWmsWorkContext unity, string sqlWhere)
        {
            List<VSkuListQueryDTO> result = new List<VSkuListQueryDTO>();
            // A caller can pass an existing context to reuse it; otherwise one is built from the
            // warehouse config.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            var repository = unity.Resolve<CrudRepository<v_sku_list>>();
            var userInfo = UserContext.GetLoginUser();

            if (queryparameters != null && queryparameters.QueryModel != null)
            {
                var dic = CommonMethod.ConvertSkuOwner(queryparameters.QueryModel.Items, unity);
            }
            // sqlWhere goes to GetByPage alongside the search parameters as an extra filter.
            List<v_sku_list> list = repository.GetByPage(queryparameters, sqlWhere).ToList();
            foreach (v_sku_list model in list)
            {
                VSkuListQueryDTO dto = new VSkuListQueryDTO();
                WmsAutoMapper.Mapper.Map<v_sku_list, VSkuListQueryDTO>(model, dto);
                dto = dto.ToConvertValue<VSkuListQueryDTO>();
                result.Add(dto);
            }
            return result;
        }
        /// <summary>
        /// 获取货主ID
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private string GetSkuOwnerId(IWmsWorkContext unity, string ownerId)
        {
            // Maps an owner to the owner holding its SKU records. For example, owner "A" whose
            // SKU_OWNER_ID is "B" yields "B". The id is returned unchanged when it is empty,
            // unknown, or has no different SKU owner.
            if (!string.IsNullOrEmpty(ownerId))
            {
                CrudRepositoryBase repository = unity.Resolve<CrudRepositoryBase>();
                owner mowner = repository.GetByID<owner>(ownerId);
                if(mowner!=null && !string.IsNullOrEmpty(mowner.SKU_OWNER_ID) && mowner.SKU_OWNER_ID != mowner.OWNER_ID)
                {//给的货主和sku档案货主不一样的时候 取sku档案的货主id
                    ownerId = mowner.SKU_OWNER_ID;
                }
            }
            return ownerId;
        }
        /// <summary>
        /// 根据类型得到SKU对应信息
        /// </summary>
        /// <param name="ownerid">货主id</param>
        /// <param name="skuid">skuBarcode</param>
        /// <param name="isgetlottemplate">是否获取SKU对应的批次属性</param>
        /// <param name="isgetpacldetail">是否获取SKU对应的包装明细</param>
        /// <returns></returns>
        public VSkuListQueryDTO GetSkuInfoByBarcode(string ownerid, string skuid, string isgetlottemplate, string isgetpacldetail, WHConfigQueryDTO wh, IWmsWorkContext unity)
        {
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }

            var UOW = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repositorySkuBarcode = unity.Resolve<CrudRepository<sku_barcode>>();
            var repositoryV_SkuList = unity.Resolve<CrudRepository<v_sku_list>>();
            var repositoryLotTemplateDetail = unity.Resolve<CrudRepository<lot_template_detail>>();
            var repositoryPack = unity.Resolve<CrudRepository<pack>>();
            var repositoryPackDetail = unity.Resolve<CrudRepository<pack_detail>>();
            // The owner is normalised first, so both the barcode lookup and the OWNER_ID filter
            // below use the SKU-holding owner.
            ownerid = GetSkuOwnerId(unity, ownerid);
            // The barcode is resolved to candidate SKU ids, and the view rows for those ids are
            // loaded.
            List<string> skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skuid, unity);
            List<v_sku_list> v_sku_List = repositoryV_SkuList.GetByQuery(s => skuids.Contains(s.SKU_ID));
            // With an empty owner the filter is skipped, so rows of any owner may be returned.
            if(!string.IsNullOrEmpty(ownerid))
            {
                v_sku_List = v_sku_List.Where(w => w.OWNER_ID == ownerid).ToList();
            }

            // Only the first matching row is used; no match returns null.
            if (v_sku_List.Count > 0)
            {
                VSkuListQueryDTO skudto = new VSkuListQueryDTO();
                WmsAutoMapper.Mapper.Map<v_sku_list, VSkuListQueryDTO>(v_sku_List[0], skudto);
                skudto = skudto.ToConvertValue<VSkuListQueryDTO>();
                // Details are attached only when the flag is exactly "Y". Lines for RECEIPT_ID,
                // RECEIPT_LINE_ID and SKU_PACK are dropped, and the rest are ordered by
                // LOT_ATTR_SEQNO.
                if (!string.IsNullOrEmpty(isgetlottemplate) && isgetlottemplate == "Y")
                {
                    //去除RECEIPT_ID 和 RECEIPT_LINE_ID
                    List<lot_template_detail> lottemplatedetail = repositoryLotTemplateDetail.GetByQuery(s=>s.LOT_TEMPLATE_ID== skudto.LOT_TEMPLATE_ID).FindAll(s => s.LOT_ATTR_FIELD != "RECEIPT_ID" 
                    && s.LOT_ATTR_FIELD != "RECEIPT_LINE_ID"
                    && s.LOT_ATTR_FIELD != "SKU_PACK"
                    ).OrderBy(n=>n.LOT_ATTR_SEQNO).ToList();

                    List<LotTemplateDetailQueryDTO> lotTemplateDetailQueryDTOs = new List<LotTemplateDetailQueryDTO>();
                    WmsAutoMapper.Mapper.Map<List<lot_template_detail>, List<LotTemplateDetailQueryDTO>>(lottemplatedetail, lotTemplateDetailQueryDTOs);
                    skudto.LotTemplateDetailList = lotTemplateDetailQueryDTOs;
                }
                if(!string.IsNullOrEmpty(isgetpacldetail) && isgetpacldetail == "Y")
                {
                    
                    string packid = skudto.PACK_ID;
                    // The pack header supplies the PACK_NAME that is copied onto every detail line
                    // below.
                    pack mpack = repositoryPack.GetByID(packid);
                    var packdetails = repositoryPackDetail.GetByQuery(s=>s.PACK_ID == skudto.PACK_ID);
                    List<PackDetailQueryDTO> packDetailQueryDTOs = new List<PackDetailQueryDTO>();
                    WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(packdetails, packDetailQueryDTOs);
                    foreach (var item in packDetailQueryDTOs)
                    {
                        item.PACK_NAME = mpack.PACK_NAME;
                        // A level "4" line with zero quantity takes the view row's PALLET_QTY when
                        // that is positive; for example, with PALLET_QTY 48 and PACK_QTY 0 the
                        // line becomes 48, and UOM_ID is set from C.R("PALLET_QTY").
                        if(item.PACK_LEVEL == "4" && item.PACK_QTY == 0 && v_sku_List[0].PALLET_QTY>0)
                        {
                            item.PACK_QTY = v_sku_List[0].PALLET_QTY;
                            item.UOM_ID = C.R("PALLET_QTY");
                        }
                    }
                    skudto.PackDetailList = packDetailQueryDTOs;
                }
                return skudto;
            }
            return null;
        }
        #endregion
        #endregion
    }
}
