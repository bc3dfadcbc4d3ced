/*
 * Manages system code types (sys_code) and their detail rows (sys_code_detail), mostly by
 * forwarding to the base-data helper, and imports detail rows in bulk. An import first maps each
 * row to an edit DTO, then loads every referenced code type in batches, then checks and saves the
 * rows one at a time. The per-row checks share one piece of state: Init stores the code type found
 * for the current row in SysCodeDto, and the checks that follow read it, so Init must run before
 * them for each row. Failures are collected per row rather than stopping the import.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage;
using SCM.WMS7.Model.BaseClass;
using SCM.WMS7.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using System.Linq;
using SCM.WMS7.Service.BaseClass;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class SysCodeService : BaseService, ISysCodeService
    {
        private BaseDataServiceEx _baseDataEx;
        private IWmsWorkContext _unity;
        public SysCodeService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _unity = unity;
        }
        /// <summary>
        /// Runs CommonMethod's fill with the work context, then the base service's own fill.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// Deletes a sys_code row by the key values passed straight through; it returns true
        /// whenever the call does not throw.
        /// </summary>
        public bool DeleteSysCodeById(params object[] keyValue)
        {
            _baseDataEx.Delete<sys_code>(keyValue);
            return true;
        }
        public SysCodeEditDTO GetSysCodeEditDTOById(params object[] keyValue)
        {
            return _baseDataEx.GetEditModel<sys_code, SysCodeEditDTO>(keyValue);
        }
        public SysCodeDetailEditDTO GetSysCodeDetailEditDTOById(params object[] keyValue)
        {
            return _baseDataEx.GetEditModel<sys_code_detail, SysCodeDetailEditDTO>(keyValue);
        }
        public List<SysCodeQueryDTO> GetSysCodeQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<sys_code, SysCodeQueryDTO> (seachParameters, "");
        }
        /// <summary>
        /// Saves through the helper, passing SYS_CODE_TYPE as the key value to SaveModel.
        /// </summary>
        public bool SaveSysCode(SysCodeEditDTO SysCodeDto)
        {
            _baseDataEx.SaveModel<sys_code, SysCodeEditDTO>(SysCodeDto, SysCodeDto.SYS_CODE_TYPE);
            return true;
        }

        /// <summary>
        /// Drops warehouses whose WH_GID appears in the configs from
        /// CommonMethod.GetThridWhconfigs. When there are no configs, the same list instance is
        /// returned unfiltered.
        /// </summary>
        private List<DTO_WMS_WAREHOUSE_INFO> ExcludeThirdWh(List<DTO_WMS_WAREHOUSE_INFO> whs)
        {
            var thirdwhconfigs = CommonMethod.GetThridWhconfigs();
            if (thirdwhconfigs.IsEmpty())
            {
                return whs;
            }
            var thridWhGids = thirdwhconfigs.Select(x => x.WH_GID).ToList();
            return whs.Where(x => !thridWhGids.Contains(x.WH_GID)).ToList();
        }

        public List<SysCodeDetailQueryDTO> GetSysCodeDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            // Unless the caller already filters on IS_ACTIVE (with any method or value), adds
            // IS_ACTIVE = "Y", so by default only active details are listed. The passed parameters
            // are changed in place.
            if (seachParameters?.QueryModel?.Items?.Find(d => d.Field == "IS_ACTIVE") == null)
            {
                seachParameters.QueryModel?.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "IS_ACTIVE", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualsTo, Value = "Y" });
            }
            return _baseDataEx.GetQueryModeList<sys_code_detail, SysCodeDetailQueryDTO>(seachParameters, "");
        }

        /// <summary>
        /// Holds the code type found for the row being imported. Init sets it, and CheckCodeExist
        /// and CheckCanAddDetail read it.
        /// </summary>
        private SysCodeQueryDTO SysCodeDto { get; set; }
        private void Init(SysCodeQueryDTO dto)
        {
            SysCodeDto = dto;
        }
        private void CheckCodeExist(string codeType)
        {
            if (SysCodeDto == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在"),C.R("SYS_CODE_TYPE"), codeType));
            }
        }
        /// <summary>
        /// Details may be added only to a code type whose IS_NEW is exactly "Y". It must follow
        /// CheckCodeExist, which rules out a null SysCodeDto.
        /// </summary>
        private void CheckCanAddDetail()
        {
            if (SysCodeDto.IS_NEW != "Y")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不允许新增代码明细"),C.R("SYS_CODE_TYPE"), SysCodeDto.SYS_CODE_TYPE));
            }
        }
        /// <summary>
        /// Requires both SYS_CODE_TYPE and SYS_CODE to be non-empty. They are checked in that
        /// order, so the first missing one is reported.
        /// </summary>
        private void CheckCodeDetailRequired(SysCodeDetailEditDTO detailDto)
        {
            if (string.IsNullOrEmpty(detailDto.SYS_CODE_TYPE))
            {
                throw new BusinessException(C.R("SYS_CODE_TYPE") + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(detailDto.SYS_CODE))
            {
                throw new BusinessException(C.R("SYS_CODE") + C.R("不能为空"));
            }
        }
        /// <summary>
        /// A blank IS_ACTIVE becomes "Y" and a blank IS_SYS_CREATED becomes "N"; values already set
        /// are kept.
        /// </summary>
        private void SetDefaultData(SysCodeDetailEditDTO detailDto)
        {
            if (string.IsNullOrEmpty(detailDto.IS_ACTIVE))
            {
                detailDto.IS_ACTIVE = "Y";
            }
            if (string.IsNullOrEmpty(detailDto.IS_SYS_CREATED))
            {
                detailDto.IS_SYS_CREATED = "N";
            }
        }
        /// <summary>
        /// Returns only failures. Each row that throws in any step adds a SyncResult with IS_OK "N"
        /// and the exception message, and the loop moves on, so an empty result means every row was
        /// saved.
        /// </summary>
        public List<SyncResult> ImportSysCodeDetail(List<ImportSysCodeDetailDTO> datas)
        {
            List<SyncResult> result = new List<SyncResult>();
            List<SysCodeDetailEditDTO> sysCodeDetailDataList = BuildSaveSysCodeDetailData(datas);
            List<SysCodeQueryDTO> sysCodelist = InitSysCode(datas);
            foreach (SysCodeDetailEditDTO item in sysCodeDetailDataList)
            {
                // Links the result back to the first import row with the same type and code, so
                // duplicate rows report against the first of them.
                var itemDto = datas.FirstOrDefault(c => c.SYS_CODE_TYPE == item.SYS_CODE_TYPE && c.SYS_CODE == item.SYS_CODE);
                try
                {
                    // The order of checks matters: the code type must exist before IS_NEW is read,
                    // and defaults are set only after validation passes.
                    Init(sysCodelist.FirstOrDefault(c => c.SYS_CODE_TYPE == item.SYS_CODE_TYPE));
                    CheckCodeExist(item.SYS_CODE_TYPE);
                    CheckCanAddDetail();
                    CheckCodeDetailRequired(item);
                    SetDefaultData(item);
                    SaveSysCodeDetail(item);
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { DATA = itemDto, ERROR_MSG = ex.Message, IS_OK = "N" });
                }
            }
            return result;
        }
        /// <summary>
        /// Copies the import fields one-to-one except the descriptions, which come from
        /// SYS_CODE_DETAIL_DESCR_CH/EN. Null or empty input yields an empty list.
        /// </summary>
        private List<SysCodeDetailEditDTO> BuildSaveSysCodeDetailData(List<ImportSysCodeDetailDTO> datas)
        {
            List<SysCodeDetailEditDTO> results =new List<SysCodeDetailEditDTO>();
            if (datas == null || datas.Count == 0)
            {
                return results;
            }
            results = datas.Select(c => new SysCodeDetailEditDTO
            {
                SYS_CODE_TYPE = c.SYS_CODE_TYPE,
                SYS_CODE = c.SYS_CODE,
                SYS_CODE_DESCR_CH = c.SYS_CODE_DETAIL_DESCR_CH,
                SYS_CODE_DESCR_EN = c.SYS_CODE_DETAIL_DESCR_EN,
                IS_ACTIVE = c.IS_ACTIVE,
                SEQ_NO = c.SEQ_NO,
                SCD_UDF1 = c.SCD_UDF1,
                SCD_UDF2 = c.SCD_UDF2,
                SCD_UDF3 = c.SCD_UDF3,
                SCD_UDF4 = c.SCD_UDF4,
                SCD_UDF5 = c.SCD_UDF5
            }).ToList();
            return results;
        }
        private List<SysCodeQueryDTO> InitSysCode(List<ImportSysCodeDetailDTO> datas)
        {
            // Each distinct type is looked up once; e.g. rows of types A, A, B query only A and B.
            var codetypes = datas.Select(c => c.SYS_CODE_TYPE).Distinct().ToArray();
            var SysCodelist = new List<SysCodeQueryDTO>(codetypes.Length);
            var sp = new SearchParameters();
            // One In condition is reused for every batch; only its Value and the page size change
            // on each pass.
            var query = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "SYS_CODE_TYPE", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In };
            sp.QueryModel.Items.Add(query);
            // BatchProcess is given the types with 1000 as its batch argument. The page size is
            // set to each batch's count, so a batch of n types asks for a page of n rows.
            BatchProcess<string> process = new BatchProcess<string>(codetypes, 1000);
            while (!process.IsProcessEnd)
            {
                List<string> proCodes = process.GetProcessData();
                sp.PageInfo.PageSize = proCodes.Count;
                query.Value = proCodes;
                SysCodelist.AddRange(GetSysCodeQueryDTOByParam(sp));
            }
            return SysCodelist;
        }

    }
}
