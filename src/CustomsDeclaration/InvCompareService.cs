/*
 * Keeps stock-count comparison headers (invcompare) keyed by INV_COUNT_NO, with paged search of
 * headers and details, create, edit, status update, approval and delete. When INV_COUNT_NO is
 * missing, Create fills it with a yearly serial from GetNewInvTaskCode, which finds the highest
 * number for the current year and adds one, padded to three digits by GetNoStr. Each write path
 * first calls Init with INV_COUNT_NO, which loads the row into _invcompare and records id.
 * CheckAleadyExist or CheckExist then throws BusinessException, depending on whether that row must
 * be absent or present. The change is committed through the lazily created UnitOfWork.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConsoleEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Customization.DALBEDEX;
using SCM.WMS7.Service.IService.Customer;
using SCM.WMS7.DTO.Customer;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class InvCompareService : IInvCompareService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        private invcompare _invcompare = null;
        /// <summary>
        /// Set by Init to the INV_COUNT_NO that was looked up, and shown in the already-exists and
        /// not-found messages.
        /// </summary>
        private string id;
        private List<invcompare> _invcompares;

        public InvCompareService(IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.repo = repo;
            this.unity = unity;
        }


        public List<invcompare> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<invcompare>(searchParameters, "").ToList();
        }

        public invcompare Get(string id)
        {
            return repo.GetByID<invcompare>(id);
        }

        public void Init(string id)
        {
            this.id = id;
            this._invcompare = Get(id);
        }


        public string GetNoStr(int no)
        {
            // Pads to three digits: 7 gives "007", 42 gives "042" and 512 stays "512"; from 1000
            // up the number is returned unpadded, for example "1000".
            if (no < 10)
            {
                return string.Format("00{0}", no);
            }
            else if (no >= 10 && no < 100)
            {
                return string.Format("0{0}", no);
            }
            else if (no >= 100 && no < 1000)
            {
                return string.Format("{0}", no);
            }
            else
            {
                return string.Format("{0}", no);
            }
        }

        public string GetNewInvTaskCode()
        {
            SearchParameters searchParameters1 = new SearchParameters();
            // Uses the local clock, so the serial restarts at 001 when the year changes.
            string year = DateTime.Now.ToString("yyyy");
            // Earlier numbers of this year: they start with "PD-" and the year, as generated below.
            searchParameters1.QueryModel.Items.Add(new ConditionItem() { Field = "INV_COUNT_NO", Method = QueryMethod.StartsWith, Value = "PD-" + year });
            // Orders by string; with a fixed prefix and three-digit suffixes this matches numeric
            // order, so the first row holds the highest serial.
            var old = Search(searchParameters1).OrderByDescending(d => d.INV_COUNT_NO).FirstOrDefault();
            if (old == null)
            {
                return "PD-" + year + "001";
            }
            else
            {
                // Takes the last three characters as the serial: for "PD-" + year + "015" it
                // parses 15, and the new code ends in "016".
                int maxno = int.Parse(old.INV_COUNT_NO.Substring(old.INV_COUNT_NO.Length - 3, 3));
                var no = GetNoStr(maxno + 1);
                return "PD-" + year + no;
            }
        }

        public string Create(InvCompareEditDTO invcompareDTO)
        {
            // Runs before the required check, so a blank INV_COUNT_NO is replaced before
            // CheckReqired sees it.
            invcompareDTO = GenerateOrderId(invcompareDTO);
            CheckReqired(invcompareDTO);
            Init(invcompareDTO.INV_COUNT_NO);
            // Throws if Init found a row with this number, whether the number came from the caller
            // or was generated.
            CheckAleadyExist();
            this._invcompare = AutoMapperTool.Map<InvCompareEditDTO, invcompare>(invcompareDTO);
            CommonMethod.ConvertNULL(_invcompare, true);
            BaseService.AutoFillModelData(_invcompare);
            UnitOfWork.Insert(_invcompare);
            UnitOfWork.Commit();
            return invcompareDTO.INV_COUNT_NO;
        }

        public void Edit(InvCompareEditDTO invcompareDTO)
        {
            CheckReqired(invcompareDTO);
            Init(invcompareDTO.INV_COUNT_NO);
            CheckExist();
            // Copies the DTO onto the loaded entity rather than creating a new one, so repo.Update
            // receives the row Init read.
            AutoMapperTool.Map<InvCompareEditDTO, invcompare>(invcompareDTO, _invcompare);
            CommonMethod.ConvertNULL(_invcompare, true);
            BaseService.AutoFillModelData(_invcompare);
            repo.Update(_invcompare);
            UnitOfWork.Commit();
        }


        private void CheckReqired(InvCompareEditDTO invcompareDTO)
        {

            // Checks stop at the first empty field, so INV_COUNT_NO is reported before
            // INVCOUNT_TYPE_SC.
            if (string.IsNullOrEmpty(invcompareDTO.INV_COUNT_NO))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("INV_COUNT_NO")));
            }

            if (string.IsNullOrEmpty(invcompareDTO.INVCOUNT_TYPE_SC))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("INVCOUNT_TYPE_SC")));
            }
        }

        private void CheckAleadyExist()
        {
            if (_invcompare != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R(nameof(invcompare.INV_COUNT_NO)), id));
            }

        }

        private void CheckExist()
        {
            if (_invcompare == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R(nameof(invcompare.INV_COUNT_NO)), id));
            }

        }
        public void UpdateSataus(InvCompareEditDTO invcompareDTO)
        {
            // Unlike Edit, this path skips CheckReqired, ConvertNULL and AutoFillModelData; only
            // the not-found check runs before the mapping.
            Init(invcompareDTO.INV_COUNT_NO);
            CheckExist();
            AutoMapperTool.Map<InvCompareEditDTO, invcompare>(invcompareDTO, _invcompare);
            repo.Update(_invcompare);
            UnitOfWork.Commit();
        }
        public void delete(string ids)
        {
            // ids is a comma-separated string; only rows whose INV_COUNT_NO equals one of its entries
            // are deleted.
            var idList = ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // With no non-blank entries idList is empty and nothing is deleted; a null ids throws
            // on Split.
            repo.Delete<invcompare>(d => idList.Contains(d.INV_COUNT_NO));
            UnitOfWork.Commit();
        }


        public List<invcomparedetail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<invcomparedetail>(searchParameters, "").ToList();
        }

        /// <summary>
        /// 盘点单审核
        /// 记录审核人与审核时间
        /// </summary>
        /// <param name="invCountID"></param>
        /// <param name="userID"></param>
        public void ApplyInvComPare(string invCountID, string userID)
        {
            this.Init(invCountID);
            this.CheckExist();// check盘点单是否已存在
            CommonMethod.ConvertNULL(_invcompare, true);
            BaseService.AutoFillModelData(_invcompare);
            // 将审核人 与 审核时间 记录在invcompare表的UDF1和UDF2 字段中
            _invcompare.UDF1 += (string.IsNullOrWhiteSpace(_invcompare.UDF1) ? "" : ",") + userID;
            _invcompare.UDF2 += (string.IsNullOrWhiteSpace(_invcompare.UDF2) ? "" : ",") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            repo.Update(_invcompare);
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 没有盘点单号时按年度流水生成(GetNewInvTaskCode)
        /// </summary>
        private InvCompareEditDTO GenerateOrderId(InvCompareEditDTO invcompareDTO)
        {
            if (string.IsNullOrEmpty(invcompareDTO.INV_COUNT_NO))
            {
                invcompareDTO.INV_COUNT_NO = GetNewInvTaskCode();
            }
            return invcompareDTO;
        }
    }
}
