/*
 * Reads warehouse base data (pack details, lot attribute codes, owners, SKU rows) and keeps the
 * attachment flag of several document tables in step with the attachments stored by the
 * configuration service. Most readers resolve a per-warehouse container with
 * UnityTool.GetUnityContainer(ref wh), read a page through a CRUD repository and map the entities
 * to DTOs with WmsAutoMapper, sometimes reworking values for display. PartialUpdateData depends on
 * PartialGetAttatchmentDataList: when asked to clear a flag it first checks whether attachments
 * still exist, then picks the target table from a type code and commits one unit of work. The
 * shorter GetOwnerList and GetAllSkuList overloads only forward to fuller versions with fixed or
 * null arguments.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Query;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Files;
using Quantum.Framework;
using Quantum.Framework.Exceptions;
using SCM.Configration.DTO.Query;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IIPO.MessageReceipt;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Send;
using SCM.WMS7.DTO.Util;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Ext;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Jobs;
using SCM.WMS7.Service.Manager;
using SCM.WMS7.Service.PublicService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WaveFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {
        /// <summary>
        /// 分页获取包装细目
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<PackDetailQueryDTO> GetPackDetails(SearchParameters search)
        {
            // No warehouse is passed in here, so the page is read through the class's own unity
            // member rather than a per-warehouse container; filter, sort and paging all come from
            // search as given.
            var list = unity.CR(_packDetailCrud).GetByPage(search).ToList();

            return WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(list);
        }



        /// <summary>
        /// 得到code的值包括FF1
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<LotAttributeCodeQueryDTO> GetAttributeList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            // The active-only condition is added to the caller's own QueryModel, so the passed
            // SearchParameters object is changed, and passing the same object again adds a second
            // identical condition.
            queryparameters.QueryModel.Items.Add(new
            Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "IS_ACTIVE",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "Y"
            });//仅获取状态为可用的
            // Sorting by SEQ_NO ascending is only a default; a sort field set by the caller is
            // kept.
            if (string.IsNullOrEmpty(queryparameters.PageInfo.SortField))
            {
                queryparameters.PageInfo.SortField = "SEQ_NO ASC";
            }
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            // The repository is kept in crud so the same one serves both the page read and the
            // later lookup of parent codes and child groups.
            var crud = unity.CR(_lotattributecodeCrud);
            var list = crud.GetByPage(queryparameters).ToList();

            // Maps flag codes to display text, Y to 是 and N to 否; any other value is left as it is
            // by the loop below.
            var covnertIsField = new Dictionary<string, string>();
            covnertIsField.Add("Y", "是");
            covnertIsField.Add("N", "否");

            var result = WmsAutoMapper.Mapper.Map<List<lot_attribute_code>, List<LotAttributeCodeQueryDTO>>(list);
            #region 上级或子项
            // The second query runs only when at least one row on the page has a parent code or a
            // child group, so plain pages cost one read.
            if (result.Any(a => !string.IsNullOrWhiteSpace(a.PARENT_CODE_ID) || !string.IsNullOrWhiteSpace(a.CHILD_GROUP_ID)))
            {
                var parentCodeIDs = result.Where(w => !string.IsNullOrWhiteSpace(w.PARENT_CODE_ID)).Select(s => s.PARENT_CODE_ID).Distinct().ToList();
                var childGroupIDs = result.Where(w => !string.IsNullOrWhiteSpace(w.CHILD_GROUP_ID)).Select(s => s.CHILD_GROUP_ID).Distinct().ToList();
                // One query fetches every row that is either a referenced parent code or a member
                // of a referenced group, instead of one lookup per row.
                var lotattributeCodeDatas = crud.GetByQuery(q => parentCodeIDs.Contains(q.CODE_ID) || childGroupIDs.Contains(q.GROUP_ID));
                result.ForEach(f =>
                {
                    // The id is replaced by a name: PARENT_CODE_ID "C1" with a fetched row whose
                    // CODE_ID is "C1" and CODE_NAME "Color" becomes "Color"; an empty id or one
                    // with no match becomes null.
                    f.PARENT_CODE_ID = string.IsNullOrEmpty(f.PARENT_CODE_ID) ? null : lotattributeCodeDatas?.FirstOrDefault(f1 => f1.CODE_ID == f.PARENT_CODE_ID)?.CODE_NAME;
                    // CHILD_GROUP_ID takes the GROUP_NAME of the first fetched row in that group,
                    // or null when the id is empty or no row matches.
                    f.CHILD_GROUP_ID = string.IsNullOrEmpty(f.CHILD_GROUP_ID) ? null : lotattributeCodeDatas?.FirstOrDefault(f1 => f1.GROUP_ID == f.CHILD_GROUP_ID)?.GROUP_NAME;
                });
            }
            #endregion
            result.ForEach(f =>
            {
                // For example IS_ACTIVE "Y" becomes 是 and "N" becomes 否, while a value such as "X"
                // is returned unchanged.
                f.IS_ACTIVE = covnertIsField.ContainsKey(f.IS_ACTIVE) ? covnertIsField[f.IS_ACTIVE] : f.IS_ACTIVE;
                f.IS_GLOBAL = covnertIsField.ContainsKey(f.IS_GLOBAL) ? covnertIsField[f.IS_GLOBAL] : f.IS_GLOBAL;
                f.IS_SYS_CREATED = covnertIsField.ContainsKey(f.IS_SYS_CREATED) ? covnertIsField[f.IS_SYS_CREATED] : f.IS_SYS_CREATED;

            });


            return result;
        }

        /// <summary>
        /// 获取页面附件信息
        /// </summary>
        /// <param name="relatedkey"></param>
        /// <param name="relatedtype"></param>
        /// <returns></returns>
        public List<AttachmentQueryDTO> PartialGetAttatchmentDataList(string relatedkey, string relatedtype)
        {
            // relatedkey may hold several keys separated by commas; empty entries are dropped, so
            // "A,,B" gives ["A","B"].
            string[] idlist = relatedkey.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
            UserContext.GetLoginUser();
            SearchParameters areaParameters = new SearchParameters();
            // One page of up to 9999 rows is asked for, ordered by CREATED_DATE.
            areaParameters.PageInfo.SortField = "CREATED_DATE";
            areaParameters.PageInfo.PageSize = 9999;
            // The RELATED_KEY condition takes the whole array of split keys as its value.
            areaParameters.QueryModel.Items.Add(new
            Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "RELATED_KEY",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contain,
                Value = idlist
            });
            // Rows whose IS_COM_SOURCE is "Y" are left out of the result.
            areaParameters.QueryModel.Items.Add(new
Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "IS_COM_SOURCE",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual,
                Value = "Y"
            });
            // Without a related type the query returns attachments of every type for the given
            // keys.
            if (!string.IsNullOrEmpty(relatedtype))
            {
                areaParameters.QueryModel.Items.Add(new
    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = "RELATED_TYPE",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                    Value = relatedtype
                });
            }

            // The attachments are read through the configuration service client, not from the
            // warehouse database used by the other methods.
            var list = Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().GetAttatchmentByQuery(areaParameters).ToList();

            return list;
        }
        /// <summary>
        /// 更新是否有附件
        /// </summary>
        /// <param name="keyid"></param>
        /// <param name="type">210入库，310出库, 221入库上架,260设备收货明细,241质检明细</param>
        /// <param name="attachmentIsY">Y 默认，或N  更新无附件时需要检查附件是否存在</param>
        public void PartialUpdateData(string keyid, string type, string attachmentIsY, WHConfigQueryDTO wh)
        {
            // Only a request to set "N" triggers the check: if any attachment still exists for the
            // key and type the method returns and the flag stays as it is; "Y" or any other value
            // is written without checking.
            if (attachmentIsY.Equals("N"))
            {
                var attachmentList = PartialGetAttatchmentDataList(keyid, type);
                if (attachmentList != null && attachmentList.Count > 0)
                { return; }
            }
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Automatic change detection is turned off, which is why every branch calls Update on
            // the entity it changed before the commit.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // A type code not listed below touches no entity, but the commit at the end still
            // runs.
            switch (type)
            {
                // For receipts and shipping orders keyid is the primary key itself and is read
                // with GetByID.
                case "210":
                    var receiptrCrud = unity.Resolve<CrudRepository<receipt>>();
                    var receiptrEntity = receiptrCrud.GetByID(keyid);
                    if (receiptrEntity != null)
                    {
                        receiptrEntity.IS_ATTACHMENT = attachmentIsY;
                        receiptrCrud.Update(receiptrEntity);
                    }
                    break;
                case "310":
                    var shippingCrud = unity.Resolve<CrudRepository<shipping_order>>();
                    var shippingEntity = shippingCrud.GetByID(keyid);
                    if (shippingEntity != null)
                    {
                        shippingEntity.IS_ATTACHMENT = attachmentIsY;
                        shippingCrud.Update(shippingEntity);
                    }
                    break;
                // keyid is comma-separated; the first part holds receipt and line as
                // "receipt_line" and the last part ends in the LPN. For "R001_3,L_LPN9" this gives
                // receipt "R001", line "3" and LPN "LPN9"; with only "R001_3" the last part is the
                // same one, so the LPN becomes "3".
                case "221"://入库上架
                    var receiptDetailLPNCrud = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
                    var idlist = keyid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var receipt_id = idlist.FirstOrDefault().Split('_').ElementAtOrDefault(0);
                    // A receipt id that contains the warehouse GID is cut after its last dot:
                    // "WH1.R001" with WH_GID "WH1" becomes "R001".
                    if (receipt_id.Contains(wh.WH_GID))
                    {
                        if (receipt_id.LastIndexOf(".") > -1)
                        {
                           receipt_id = receipt_id.Substring(receipt_id.LastIndexOf(".")+1);
                        }
                    }
                    var line_id = idlist.FirstOrDefault().Split('_').LastOrDefault();
                    var lpn_id = idlist.LastOrDefault().Split('_').LastOrDefault();
                    var query = new SearchParameters();
                    query.PageInfo.PageSize = 9999;
                    query.QueryModel.Items.Add(new
                    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "RECEIPT_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = receipt_id
                    });
                    // LINE_ID and LPN_ID carry the same OrGroup value, LPN, while RECEIPT_ID has
                    // none; how grouped conditions combine is decided by the dynamic search layer.
                    query.QueryModel.Items.Add(new
Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "LINE_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = line_id,
                        OrGroup="LPN"
                    });
                    query.QueryModel.Items.Add(new
Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "LPN_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = lpn_id,
                        OrGroup="LPN"
                    });
                    // Only the first matching row is updated, even when several match.
                    var receiptDetailLPNEntity = receiptDetailLPNCrud.GetByPage(query).FirstOrDefault();
                    if (receiptDetailLPNEntity != null)
                    {
                        receiptDetailLPNEntity.IS_ATTACHMENT = attachmentIsY;
                        receiptDetailLPNCrud.Update(receiptDetailLPNEntity);
                    }
                    break;
                // Equipment receipt details use the same key layout as the 221 case, with the
                // equipment number in place of the LPN at the end of the last part.
                case "260":
                    var rEquipmentDetailCrud = unity.Resolve<CrudRepository<receipt_equipment_detail>>();
                    var idlist260 = keyid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var receipt_id260 = idlist260.FirstOrDefault().Split('_').ElementAtOrDefault(0);
                    // The same warehouse-prefix stripping as in the 221 case is applied to the
                    // receipt id here.
                    if (receipt_id260.Contains(wh.WH_GID))
                    {
                        if (receipt_id260.LastIndexOf(".") > -1)
                        {
                            receipt_id260 = receipt_id260.Substring(receipt_id260.LastIndexOf(".") + 1);
                        }
                    }
                    var line_id260 = idlist260.FirstOrDefault().Split('_').LastOrDefault();
                    var equipment_no260 = idlist260.LastOrDefault().Split('_').LastOrDefault();
                    var query260 = new SearchParameters();
                    query260.PageInfo.PageSize = 9999;
                    query260.QueryModel.Items.Add(new
                    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "RECEIPT_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = receipt_id260
                    });
                    query260.QueryModel.Items.Add(new
Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "LINE_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = line_id260,
                        OrGroup = "EQUIPMENT"
                    });
                    query260.QueryModel.Items.Add(new
Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "EQUIPMENT_NO",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = equipment_no260,
                        OrGroup = "EQUIPMENT"
                    });
                    var rEquipmentDetail = rEquipmentDetailCrud.GetByPage(query260).FirstOrDefault();
                    if (rEquipmentDetail != null)
                    {
                        rEquipmentDetail.IS_ATTACHMENT = attachmentIsY;
                        rEquipmentDetailCrud.Update(rEquipmentDetail);
                    }
                    break;
                // Only the first comma part is used for QC details: "Q001_2" gives QC id "Q001"
                // and line "2".
                case "241"://质检明细
                    var qcdetailcrud = unity.Resolve<CrudRepository<qc_detail>>();
                    var idlist241 = keyid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var qcid241 = idlist241.FirstOrDefault().Split('_').ElementAtOrDefault(0);
                    // As in the receipt branches, a QC id containing the warehouse GID is
                    // shortened to the text after its last dot.
                    if (qcid241.Contains(wh.WH_GID))
                    {
                        if (qcid241.LastIndexOf(".") > 1)
                        {
                            qcid241 = qcid241.Substring(qcid241.LastIndexOf(".") + 1);
                        }
                    }
                    var lineid241 = idlist241.FirstOrDefault().Split('_').LastOrDefault();
                    var query241 = new SearchParameters();
                    query241.PageInfo.PageSize = 9999;
                    query241.QueryModel.Items.Add(new
                    Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "LINE_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = lineid241
                    });
                    query241.QueryModel.Items.Add(new
Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                    {
                        Field = "QC_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value = qcid241
                    });
                    var qcEntity = qcdetailcrud.GetByPage(query241).FirstOrDefault();
                    if (qcEntity != null)
                    {
                        qcEntity.IS_ATTACHMENT = attachmentIsY;
                        qcdetailcrud.Update(qcEntity);
                    }
                    break;
            }
            // All branches share this single commit, so the flag change is saved in one unit of
            // work.
            uow.Commit(true);
        }

        public List<OwnerQueryDTO> GetOwnerList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            // Owner lists asked for through this entry always pass true as searchAllOwner.
            return GetOwnerListNew(queryparameters, wh, true);
        }

        public List<VSkuListQueryDTO> GetAllSkuList(SearchParameters queryparameters, WHConfigQueryDTO wh, string sqlWhere)
        {
            // Passing null as the container makes the fuller overload resolve one from wh.
            return GetAllSkuList(queryparameters,wh,null, sqlWhere);
        }

        /// <summary>
        /// 获取SKU信息(按查询条件和SQL条件分页读取 v_sku_list)
        /// </summary>
        public List<VSkuListQueryDTO> GetAllSkuList(SearchParameters queryparameters, WHConfigQueryDTO wh, IWmsWorkContext unity, string sqlWhere)
        {
            // A caller that already holds a work context can pass it in; otherwise one is resolved
            // for the warehouse.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            var repository = unity.Resolve<CrudRepository<v_sku_list>>();
            var result = new List<VSkuListQueryDTO>();
            // sqlWhere is given to GetByPage alongside queryparameters as an extra SQL condition
            // on v_sku_list.
            foreach (v_sku_list model in repository.GetByPage(queryparameters, sqlWhere).ToList())
            {
                VSkuListQueryDTO dto = new VSkuListQueryDTO();
                WmsAutoMapper.Mapper.Map<v_sku_list, VSkuListQueryDTO>(model, dto);
                // Each row is mapped into a new DTO one at a time and run through ToConvertValue
                // before it is added.
                result.Add(dto.ToConvertValue<VSkuListQueryDTO>());
            }
            return result;
        }

        /// <summary>
        /// Owners for the search in the warehouse, a page of owner rows read through the user-rights
        /// filter (CommonMethod.FilterDataByUserIdentity, with its searchAllOwner flag).
        /// </summary>
        private List<OwnerQueryDTO> GetOwnerListNew(SearchParameters queryparameters, WHConfigQueryDTO wh, bool searchAllOwner)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            // The user-identity filter is built from the search with the fixed arguments "" and
            // "PC" and the searchAllOwner flag.
            var filter = CommonMethod.FilterDataByUserIdentity<OwnerQueryDTO, owner>(queryparameters, "", "PC", searchAllOwner);
            // The filter's text is given to GetByPage as a SQL condition on owner next to the
            // query parameters.
            var rows = unity.Resolve<CrudRepositoryBase>().GetByPage<owner>(queryparameters, filter.ToString()).ToList();
            return WmsAutoMapper.Mapper.Map<List<owner>, List<OwnerQueryDTO>>(rows);
        }
    }
}
