/*
 * Keeps package-number records keyed by location, lot and inventory-count date, with paged search,
 * lookup by ID or by those three keys, create, edit, batch upsert and delete by search. Create,
 * Edit and the existence checks share the orderrInfo field: each lookup stores its match there,
 * and the check that follows tests that field, so the lookup must run first. Create, Edit and
 * Delete each commit right away through the unit of work, which is built on first use.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.PrintReport;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LocLotPackageNumberAppService : ILocLotPackageNumberAppService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        /// <summary>
        /// Holds the record found by the last Init or CheckAleadyExist(dto) call, and then the
        /// entity being written; null means the last lookup found nothing.
        /// </summary>
        private tt_dorletix_loc_lot_package_number orderrInfo;
        /// <summary>
        /// Set only by Init(string id) and used only in the error messages.
        /// </summary>
        private string id;
        private List<tt_dorletix_loc_lot_package_number> qualitys;

        public LocLotPackageNumberAppService(IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.repo = repo;
            this.unity = unity;
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<tt_dorletix_loc_lot_package_number> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<tt_dorletix_loc_lot_package_number>(searchParameters).ToList();
        }

        /// <summary>
        /// 根据ID 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public tt_dorletix_loc_lot_package_number Get(string id)
        {
            return repo.GetByID<tt_dorletix_loc_lot_package_number>(id);
        }

        /// <summary>
        /// 根据库位、批次、盘点日期 获取
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lot"></param>
        /// <param name="invcountDate"></param>
        /// <returns></returns>
        public tt_dorletix_loc_lot_package_number Get(string loc, string lot, string invcountDate)
        {
            var obj = repo.GetByQuery<tt_dorletix_loc_lot_package_number>(d => d.LOC == loc && d.LOT == lot && invcountDate == d.INVCOUNT_DATE);
            // Returns the first record whose LOC, LOT and INVCOUNT_DATE all equal the arguments,
            // or null when none match.
            if (obj == null) { return null; };
            return obj.FirstOrDefault();
        }


        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="orderrInfo"></param>
        private void SetDefault(LocLotPackageNumberEditDTO orderrInfo)
        {
            if (string.IsNullOrEmpty(orderrInfo.INVCOUNT_DATE))
            {
                // The date is stored as text with a four-digit year, then a two-digit month and
                // day, joined by hyphens. Lookups compare it as a string, so stored dates must use
                // the same format to be found.
                orderrInfo.INVCOUNT_DATE = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// 根据库位、批次、盘点日期 初始化
        /// </summary>
        public void Init(string loc, string lot, string invcountDate)
        {
            orderrInfo = Get(loc, lot, invcountDate);
        }

        public void Init(string id)
        {
            this.id = id;
            // An empty ID skips the lookup and leaves orderrInfo holding whatever the last lookup
            // put there.
            if (!string.IsNullOrEmpty(id))
                orderrInfo = Get(id);
        }

        private void CheckAleadyExist()
        {
            // Throws when the last lookup found a record.
            if (orderrInfo != null)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("QUALITY_ID"), id));
        }

        private bool CheckAleadyExist(LocLotPackageNumberEditDTO orderrInfo)
        {
            SetDefault(orderrInfo);
            // Fills in the default date on the DTO first and leaves the match in the shared
            // orderrInfo field. The Create or Edit that follows therefore looks up the same date.
            this.orderrInfo = Get(orderrInfo.LOC, orderrInfo.LOT, orderrInfo.INVCOUNT_DATE);
            if (this.orderrInfo != null)
                return true;
            return false;
        }

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="orderrInfo"></param>
        public void Create(LocLotPackageNumberEditDTO orderrInfo)
        {
            CheckReqired(orderrInfo);
            // The default date is filled in before this lookup, so an empty date searches for
            // today's INVCOUNT_DATE.
            SetDefault(orderrInfo);
            Init(orderrInfo.LOC, orderrInfo.LOT, orderrInfo.INVCOUNT_DATE);
            CheckAleadyExist();

            SetDefault(orderrInfo);
            this.orderrInfo = WmsAutoMapper.Mapper.Map<LocLotPackageNumberEditDTO, tt_dorletix_loc_lot_package_number>(orderrInfo);
            CommonMethod.ConvertNULL(this.orderrInfo);
            // The key is a new GUID written as 32 hex digits with no hyphens.
            this.orderrInfo.ID = System.Guid.NewGuid().ToString("N");
            BaseService.AutoFillModelData(this.orderrInfo);
            UnitOfWork.Insert(this.orderrInfo);
            UnitOfWork.Commit();
        }


        /// <summary>
        ///批量创建或编辑
        /// </summary>
        /// <param name="editDtos"></param>
        public void BatchCreate(List<LocLotPackageNumberEditDTO> editDtos)
        {
            // Works as an upsert. A DTO whose location, lot and date already exist is edited, and
            // any other DTO is created. Each item is committed by its own Create or Edit call, so
            // an exception on one item stops the loop after the earlier items are committed.
            editDtos.ForEach(d =>
            {
                if (!CheckAleadyExist(d))
                {
                    Create(d);
                }
                else
                {
                    Edit(d);
                }
            });
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="orderrInfo"></param>
        public void Edit(LocLotPackageNumberEditDTO orderrInfo)
        {
            CheckReqired(orderrInfo);
            SetDefault(orderrInfo);
            Init(orderrInfo.LOC, orderrInfo.LOT, orderrInfo.INVCOUNT_DATE);
            CheckExist();

            // Copies the stored key into the DTO, so mapping it onto the loaded entity keeps that
            // entity's ID.
            orderrInfo.ID = this.orderrInfo.ID;
            WmsAutoMapper.Mapper.Map<LocLotPackageNumberEditDTO, tt_dorletix_loc_lot_package_number>(orderrInfo, this.orderrInfo);
            CommonMethod.ConvertNULL(this.orderrInfo);

            BaseService.AutoFillModelData(this.orderrInfo);
            repo.Update(this.orderrInfo);
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 检查创建必须字段
        /// </summary>
        /// <param name="orderrInfo"></param>
        private void CheckReqired(LocLotPackageNumberEditDTO orderrInfo)
        {
            // Only LOC and PACKAGE_NUMBER are required. LOT may be empty, and an empty
            // INVCOUNT_DATE is filled in later with today's date.
            if (string.IsNullOrEmpty(orderrInfo.LOC))
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LOC")));
            if (string.IsNullOrEmpty(orderrInfo.PACKAGE_NUMBER))
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("PACKAGE_NUMBER")));
        }

        private void CheckExist()
        {
            if (orderrInfo == null)
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ID"), id));
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="searchParameters"></param>
        public void Delete(SearchParameters searchParameters)
        {
            // The page size of 99999 lets one search return up to 99999 matches, so a single call
            // deletes at most that many records.
            searchParameters.PageInfo = new PageInfo() { PageSize = 99999 };
            var Result = Search(searchParameters);
            if (Result == null)
                throw new BusinessException(C.R("未找下符合条件的数据"));
            var ids = Result.Select(d => d.ID);
            // Deletes by the IDs of the records the search returned. When nothing matches, the ID
            // list is empty and no rows are deleted.
            repo.BatchDelete<tt_dorletix_loc_lot_package_number>(d => ids.Contains(d.ID));
            UnitOfWork.Commit();
        }
    }
}
