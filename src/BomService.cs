/*
 * Maintains bills of materials: a header per BOM and its component lines, with create, edit,
 * delete, queries and an upstream sync. Create and Edit follow one fixed path: required-field
 * check, Init loading the header and lines into instance fields, existence and version checks
 * against those fields, defaults, mapping, then one commit. The fields bomId, bom and bomDetails
 * are shared state, so Init must run before the Check methods and DisableOtherSameBom, which read
 * them. Deletion and the sync commit through _unitofWork; Create and Edit commit through
 * unitofWorkWrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.Contract.Common;

namespace SCM.WMS7.Service 
{
    /// <summary>
    /// Instance fields carry the BOM under work from Init to the later steps, so one instance
    /// should run one Create or Edit at a time.
    /// </summary>
    public class BomService : BaseService, IBomService
    {

        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository used for reads, updates and batch inserts; the actual saving happens on the
        /// commit of one of the two units of work below.
        /// </summary>
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        private IWmsWorkContext _unity;
        private UdfMethod _udfmethod;
        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public BomService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, IWmsWorkContext unity, UdfMethod udfmethod)
            => (_baseDataEx, _crud, _unitofWork, this.unitofWorkWrap, _unity, _udfmethod) = (baseDataEx, crud, unitofWork, unitofWorkWrap, unity, udfmethod);
        /// <summary>
        /// Set only by Init; Create later replaces bom with the newly mapped entity.
        /// </summary>
        private string bomId;
        private bom bom;
        private List<bom_detail> bomDetails;


        /// <summary>
        /// Null before Init runs or when the id passed to Init has no row.
        /// </summary>
        public bom Bom
        {
            get
            {
                return bom;
            }
        }
        public List<bom_detail> BomDetails
        {
            get
            {
                return bomDetails;
            }
        }

        #region 对数据库进行操作的相关方法
        /// <summary>
        /// 自动为Model设置创建和修改人信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Both fills run in turn: the common helper first, with the work context, then the
            // base class.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }
        #endregion

        /// <summary>
        /// 根据BOM ID转换成BOM对象
        /// </summary>
        /// <param name="bomId"></param>
        public void Init(string bomId)
        {
            this.bomId = bomId;

            // A missing id leaves bom null, which CheckAleadyExist needs and CheckExist rejects.
            this.bom = _crud.GetByID<bom>(bomId);
            // Lines are loaded with tracking on, so later changes to them are
            // saved only by the caller's commit.
            this.bomDetails = _crud.GetByQuery<bom_detail>(a => a.BOM_ID == bomId, asNoTracking: false);
        }
        /// <summary>
        /// The required check comes before Init so an empty BOM_ID never reaches the lookup; Init
        /// must come before CheckAleadyExist, which only passes when no header was found.
        /// </summary>
        public void Create(BomEditDTO bomDTO)
        {
            //检查数据必填性
            CheckReqired(bomDTO);
            //初始化BOM基本信息
            Init(bomDTO.BOM_ID);
            //检查是否存在
            CheckAleadyExist();
            //检查版本号是否已存在
            CheckVersionExist(bomDTO);
            //设定默认值
            SetDefault(bomDTO);


            // Replaces the field so DisableOtherSameBom reads the header being created, not the
            // null left by Init.
            bom = WmsAutoMapper.Mapper.Map<BomEditDTO, bom>(bomDTO);
            AutoFillModelData(bom);
            unitofWorkWrap.Insert(bom);

            // 保存时可选"激活", 如果激活置自动当前版本为"激活"
            DisableOtherSameBom();
            unitofWorkWrap.Commit();

           
        }
        public void Edit(BomEditDTO bomDTO)
        {
            //检查数据必填性
            CheckReqired(bomDTO);
            //初始化BOM基本信息
            Init(bomDTO.BOM_ID);
            //检查是否存在
            CheckExist();
            //检查版本号是否已存在
            CheckVersionExist(bomDTO);
            //设定默认值
            SetDefault(bomDTO);
            // Maps onto the header Init loaded, overwriting its fields in place rather than
            // building a new entity.
            WmsAutoMapper.Mapper.Map<BomEditDTO, bom>(bomDTO, bom);
            AutoFillModelData(bom);
            _crud.Update(bom);

            // 保存时可选"激活", 如果激活置自动当前版本为"激活"
            DisableOtherSameBom();
            unitofWorkWrap.Commit();
        }
        /// <summary>
        /// Ids come comma-separated with empty entries dropped: "A,,B," gives A and B. Each id is
        /// handled and committed on its own and gets its own result row, so a failure on one id
        /// neither stops nor undoes the others.
        /// </summary>
        public List<SyncResult> DeleteBomById(string bomIDs)
        {
            var bomIdList = bomIDs.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries).ToList();
            List<SyncResult> result = new List<SyncResult>();
            foreach (var bomId in bomIdList)
            {
                try
                {
                    //上游推送过来的Bom，在WMS系统中是不能删除的，只能由上游系统进行删除
                    var bomInfo = _crud.GetByID<bom>(bomId);
                    // Headers marked IS_GLOBAL "Y" are refused and reported as not deleted.
                    if (bomInfo != null && bomInfo.IS_GLOBAL.Equals("Y"))
                    {
                        result.Add(new SyncResult() { WH_ID = "", DATA_ID = bomId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("SkuManage_000704") });
                        continue;
                    }
                    string primaryKeyName1 = "BOM_ID";
                    // Lines are deleted before the header, both by BOM_ID, then committed together
                    // for this id.
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "BOM_DETAIL", primaryKeyName1, bomId);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "BOM", primaryKeyName1, bomId);
                    _unitofWork.Commit(true);
                    result.Add(new SyncResult() { WH_ID = "", DATA_ID = bomId, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" });
                }
                catch(Exception ex)
                {
                    // Any error for this id becomes an "N" result with the exception message
                    // instead of leaving the loop.
                    result.Add(new SyncResult() { WH_ID = "", DATA_ID = bomId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        public BomEditDTO GetBomEditDTOById(string BomId)
        {
            return _baseDataEx.GetEditModel<bom, BomEditDTO>(BomId);
        }
        /// <summary>
        /// 按条件获取BOM列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<BomQueryDTO> GetBomQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<bom, BomQueryDTO>(seachParameters);
        }
        /// <summary>  
        /// 根据参数查询BOM带包装明细列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public  List<BomQueryDTO> GetBomQueryAndPackDetail(SearchParameters seachParameters)
        {
            //原结果
            List<BomQueryDTO> modelList = _baseDataEx.GetQueryModeList<bom, BomQueryDTO>(seachParameters);
            //取出所有的SKU_ID
            List<string> skuIds= modelList.Select(l => l.SKU_ID).Distinct().ToList();
            //查询所有所属SKU
            var skus= _crud.GetByQuery<sku>(s => skuIds.Contains(s.SKU_ID));
            //取出所属所有包装ID
            List<string> packIds = skus.Select(s => s.PACK_ID).Distinct().ToList();
            //查询所有包装明细
            var details = _crud.GetByQuery<pack_detail>(s => packIds.Contains(s.PACK_ID));
            foreach (var item in modelList)
            {
                //由原结果明细寻找对应的SKU
                var sku= skus.FirstOrDefault(s =>s.SKU_ID==item.SKU_ID && item.OWNER_ID == s.OWNER_ID);
                if (sku != null)
                {
                    //由SKU寻找对应的包装明细
                    var packDetails = details.FindAll(p => p.PACK_ID == sku.PACK_ID);
                    if (packDetails != null && packDetails.Any())
                    {
                        item.PACK_DETAIL_LIST = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(packDetails);
                    }
                    else
                    {
                        item.PACK_DETAIL_LIST = new List<PackDetailQueryDTO>();
                    }

                }
                
            }
            return modelList;
        }
        public bool SaveBom(BomEditDTO BomDto)
        {
            // An empty SKU_OWNER_ID is derived from OWNER_ID before saving.
            if (string.IsNullOrEmpty(BomDto.SKU_OWNER_ID))
            {
                BomDto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(BomDto.OWNER_ID, _unity);
            }
            _baseDataEx.SaveModel<bom, BomEditDTO>(BomDto, BomDto.BOM_ID);
            return true;
        }
        public List<BomDetailQueryDTO> GetBomDetailQueryParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<bom_detail, BomDetailQueryDTO>(seachParameters);
        }
        public BomDetailEditDTO GetBomDetailEditDTOById(BomDetailQueryDTO queryDto)
        {
            // Lines are keyed by BOM_ID plus COMPONENT_SKU_ID.
            return _baseDataEx.GetEditModel<bom_detail, BomDetailEditDTO>(queryDto.BOM_ID, queryDto.COMPONENT_SKU_ID);
        }
        public bool SaveBomDetail(BomDetailEditDTO bomDto)
        {
            _baseDataEx.SaveModel<bom_detail, BomDetailEditDTO>(bomDto, bomDto.BOM_ID, bomDto.COMPONENT_SKU_ID);
            return true;
        }

        /// <summary>
        /// 根据上游传过来的SONY组成件信息保存到WMS系统中来
        /// </summary>
        /// <param name="bomInfo"></param>
        public SyncResult SaveSonyBomInfo(SonyBomInfo bomInfo)
        {
            List<bom> newSkuBoms = new List<bom>();
            List<bom_detail> newSkuBomDetails = new List<bom_detail>();
            foreach (var s2000Bom in bomInfo.Boms)
            {
                string bomId = s2000Bom.OWNER_ID + "_" + s2000Bom.SKU_ID;
                bom bom = _crud.GetByID<bom>(bomId);
                if (bom == null)
                {
                    bom = new bom();
                    bom.BOM_ID = bomId;
                    bom.SKU_ID = s2000Bom.SKU_ID;
                    bom.OWNER_ID = s2000Bom.OWNER_ID;
                    bom.IS_ACTIVE = "N";
                    bom.BOM_UDF1 = bomInfo.BOM_UDF1;
                    bom.BOM_UDF2 = s2000Bom.BOM_UDF2;
                    bom.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(s2000Bom.OWNER_ID, _unity);
                    AutoFillModelData(bom);
                    newSkuBoms.Add(bom);
                }
                else
                {
                    bom.BOM_UDF1 = bomInfo.BOM_UDF1;
                    bom.BOM_UDF2 = s2000Bom.BOM_UDF2;
                    AutoFillModelData(bom);
                    _crud.Update(bom);
                }
                foreach (var s2000BomItem in s2000Bom.Items)
                {
                    // Existing lines get sequence, quantity and main-component flag refreshed; new
                    // ones are collected for the batch insert.
                    bom_detail bomDetail = _crud.GetByID <bom_detail>(bomId, s2000BomItem.COMPONENT_SKU_ID);
                    if (bomDetail == null)
                    {
                        bomDetail = new bom_detail();
                        bomDetail.BOM_ID = bomId;
                        bomDetail.SKU_ID = s2000Bom.SKU_ID;
                        bomDetail.OWNER_ID = s2000Bom.OWNER_ID;
                        bomDetail.COMPONENT_SKU_ID = s2000BomItem.COMPONENT_SKU_ID;
                        bomDetail.COMPONENT_SKU_NAME = s2000BomItem.COMPONENT_SKU_NAME;
                        // decimal.Parse throws on text that is not a number, so the method exits
                        // before the commit below is reached.
                        bomDetail.SEQ_NO = decimal.Parse(s2000BomItem.SEQ_NO);
                        bomDetail.BOM_QTY = decimal.Parse(s2000BomItem.BOM_QTY);
                        bomDetail.IS_MAIN_CONPONENT = s2000BomItem.IS_MAIN_CONPONENT;
                        AutoFillModelData(bomDetail);
                        newSkuBomDetails.Add(bomDetail);
                    }
                    else
                    {
                        bomDetail.SEQ_NO = decimal.Parse(s2000BomItem.SEQ_NO);
                        bomDetail.BOM_QTY = decimal.Parse(s2000BomItem.BOM_QTY);
                        bomDetail.IS_MAIN_CONPONENT = s2000BomItem.IS_MAIN_CONPONENT;
                        AutoFillModelData(bomDetail);
                        _crud.Update(bomDetail);
                    }
                }
            }
            // New rows are inserted in batches after the loop; existing rows were updated one by
            // one inside it.
            if (newSkuBoms.Any())
                _crud.BatchInsert(newSkuBoms.ToArray());

            if (newSkuBomDetails.Any())
                _crud.BatchInsert(newSkuBomDetails.ToArray());
            // The single commit writes the updates and the batch inserts together.
            _unitofWork.Commit(true);
            return new SyncResult() { IS_OK = "Y", DATA = bomInfo };
        }
        /// <summary>  
        /// 根据SKUID取得包装UOM  
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<UomEditDTO> GetUomIds(string ownerId, string skuId)
        {
            if (string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(skuId))
            {
                return new List<UomEditDTO>();
            }
            var sku = _crud.Get<sku>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
            if (sku == null || string.IsNullOrEmpty(sku.PACK_ID))
            {
                return new List<UomEditDTO>();
            }
            var packDetails = _crud.GetByQuery<pack_detail>(p => p.PACK_ID == sku.PACK_ID);
            if (packDetails == null || !packDetails.Any())
            {
                return new List<UomEditDTO>();
            }
            //排除掉uomid为空的数据
            var uomIds = packDetails.Where(p => !string.IsNullOrEmpty(p.UOM_ID)).Select(p => p.UOM_ID).Distinct().ToList();
            var uoms = _crud.GetByQuery<uom>(p => uomIds.Contains(p.UOM_ID));
            if (uoms == null || !uoms.Any())
            {
                return new List<UomEditDTO>();
            }

            var result = WmsAutoMapper.Mapper.Map<List<uom>, List<UomEditDTO>>(uoms);
            return result;
        }
        #region private function 

        private void SetDefault(BomEditDTO bom)
        {
            // Only an empty or null IS_ACTIVE is set to "N"; any value given is kept as it is.
            if (string.IsNullOrEmpty(bom.IS_ACTIVE))
            {
                bom.IS_ACTIVE = "N";
            }
        }
        /// <summary>
        /// 4.1 只能有一个版本处于激活状态
        /// BOM是设备Maker自己创建维护的，目前生产中使用WMS系统进行编辑，但维护编辑的权限完全交由Maker
        /// 需要增加一个“Active”功能，这样同一个SKU有多个BOM版本的情况下，我们可以控制哪个版本的BOM是生效使用的。
        /// 激活设置只允许设置一个BOM版为激活状态，如果有激活的BOM, 当前激活BOM
        /// 原理：当前激活Bom版本为Y时, 其他BOM版本号置为N
        /// </summary>
        private void DisableOtherSameBom()
        {
            //非激活版, 不必处理.商品的其他BOM
            if (bom.IS_ACTIVE != "Y" || bom.SAVE_MODE != "10") return;
            var otherBoms = _crud.GetByQuery<bom>(x => x.BOM_ID != bom.BOM_ID && x.OWNER_ID == bom.OWNER_ID
                        && x.SKU_ID == bom.SKU_ID && x.IS_ACTIVE == "Y");
            // 版本激活, 商品的其他激活版本, 设置 N
            foreach (var other in otherBoms)
            {
                other.IS_ACTIVE = "N";
                AutoFillModelData(other);
            }
        }
        /// <summary>
        /// 检查数据必填性
        /// </summary>
        /// <param name="bom"></param>
        private void CheckReqired(BomEditDTO bom)
        {
            if (string.IsNullOrEmpty(bom.BOM_ID))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("BOM_ID")));
            }
            if (string.IsNullOrEmpty(bom.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(bom.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("SKU_ID")));
            }
        }
        /// <summary>
        /// 检查物料是否已经存在，如果已经存在报异常
        /// </summary>
        private void CheckAleadyExist()
        {
            if (this.bom != null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]已存在"), C.R("BOM_ID"), this.bomId));
            }
        }
        /// <summary>
        /// 检查物料是否已经存在和删除，如果不存在或删除报异常
        /// </summary>
        private void CheckExist()
        {
            if (this.bom == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]不存在或已删除"), C.R("BOM_ID"), this.bomId));
            }
        }
        /// <summary>
        /// 检查版本信息是否已经存在
        /// </summary>
        /// <param name="bomDTO"></param>
        private void CheckVersionExist(BomEditDTO bomDTO)
        {
            // Applies only in SAVE_MODE "10" with a non-blank version. Excluding the BOM's own id
            // lets Edit keep its current version: editing "B1" with version "V2" fails only when
            // another BOM of the same owner and SKU already has "V2".
            if (bomDTO.SAVE_MODE != "10" || string.IsNullOrWhiteSpace(bomDTO.VERSION_NO))
            {
                return;
            }
            if (_crud.GetQueryableByQuery<bom>(x => x.BOM_ID != bomDTO.BOM_ID && x.OWNER_ID == bomDTO.OWNER_ID
                    && x.SKU_ID == bomDTO.SKU_ID && x.VERSION_NO == bomDTO.VERSION_NO).Any())
            {
                throw new BusinessException($"组装件已存在版本号{bomDTO.VERSION_NO}，请确认");
            }
        }
        #endregion
    }
}
