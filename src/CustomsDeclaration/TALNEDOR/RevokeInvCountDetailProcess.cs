/*
 * Revokes count results on chosen lines of one inventory count. Init stores the count id, line ids
 * and detail type, and Exceute then runs the steps in order: it loads the count header and its
 * matching lines, checks the header and line statuses against the type, and calls
 * InvInfoService.InvCountReset with a filter expression. The type value "REC" selects the recount
 * status rules, and every other value selects the first-count rules. The first result marked "N"
 * from the reset is raised as a BusinessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    public class RevokeInvCountDetailProcess: Common.ApplicationService.AppServiceBase
    {
        IWmsWorkContext unity;
        UnitOfWork<scmwmsContext> unitOfWork;
        protected CrudRepositoryBase repo;
        /// <summary>
        /// 盘点单id
        /// </summary>
        private string id;
        /// <summary>
        /// 行id
        /// </summary>
        private List<decimal> lineids;
        /// <summary>
        /// 类型
        /// </summary>
        private string type;
        /// <summary>
        /// Reset service resolved once in the constructor; Exceute hands it the filter built by
        /// GetDetailExp.
        /// </summary>
        InvInfoService service;
        List<inv_count_detail> details;
        inv_count invCount;

        public RevokeInvCountDetailProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.service = unity.Resolve<InvInfoService>();
        }

        /// <summary>
        /// Must run before Exceute, because the loads, the checks and the filter expression all
        /// read these three fields.
        /// </summary>
        public void Init(string id, List<decimal> lineids,string type)
        {
            this.id = id;
            this.lineids = lineids;
            this.type = type;
        }

        private void SetRelateData()
        {
            SetInvCount();
            SetInvCountDetail();
        }


        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            // Loading comes first because both checks read invCount and details.
            SetRelateData();
            CheckInvCountStatus();
            CheckInvCountDetailStatus();
            // If no line matched the ids and type, the detail check passes trivially and nothing
            // is reset.
            if (details == null || !details.Any())
            {
                return;
            }
            var result = service.InvCountReset(id, type, GetDetailExp(),"",null);
            // Only the message of the first failed result is raised; other failures in the same
            // result list are not reported.
            if (result.Any(n => n.IS_OK == "N"))
            {

                throw new BusinessException(result.First(s => s.IS_OK == "N").ERROR_MSG);
            }
        }

        private Expression<Func<inv_count_detail, bool>> GetDetailExp()
        {
            // The lambda captures the fields, so it uses the current id, type and lineids. It also
            // excludes lines in ProcessStatus.New, which makes it narrower than the query in
            // SetInvCountDetail.
            return n => n.INVCOUNT_ID == id && n.INVCOUNT_DETAIL_TYPE == type && lineids.Contains(n.LINE_ID) && n.INVCOUNT_STATUS_SC != ProcessStatus.New;
        }

        private void SetInvCount()
        {
          
            invCount = repo.GetByID<inv_count>(id);
        }

        private void SetInvCountDetail()
        {
            // Loads matching lines in every status, so the status check can reject any line that
            // is not ready instead of silently skipping it.
            details = repo.GetByQuery<inv_count_detail>(a => a.INVCOUNT_ID == id && lineids.Contains(a.LINE_ID)&& a.INVCOUNT_DETAIL_TYPE == type);
        }

        /// <summary>
        /// 检查明细状态
        /// </summary>
        private void CheckInvCountDetailStatus()
        {
            // Exact match on "REC"; any other value, null included, is checked against the
            // first-count status.
            if(type == "REC")
            {
                // Every loaded line must be Recounted, and the first line that is not is named in
                // the error.
                var detail = details.FirstOrDefault(a => a.INVCOUNT_STATUS_SC !=InvCountStatus.Recounted);
                if (detail != null)
                {
                    throw new BusinessException( $"盘点单{id}行号:{detail.LINE_ID},明细状态为复盘才允许撤销盘点");
                }
            }
            else
            {
                var detail = details.FirstOrDefault(a => a.INVCOUNT_STATUS_SC != InvCountStatus.Counted);
                if (detail != null)
                {
                    throw new BusinessException($"盘点单{id}行号:{detail.LINE_ID},明细状态为初盘才允许撤销盘点");
                }
            }
        }

        private void CheckInvCountStatus()
        {
            if( type == "REC")
            {
                var statuss = new List<int> { InvCountStatus.InRecounting, InvCountStatus.Recounted };
                if (!statuss.Contains(invCount.INVCOUNT_STATUS_SC))
                {
                    throw new BusinessException("盘点单" + id + ",状态为复盘中或者复盘才允许撤销盘点");
                }
            }
            else
            {
                var statuss = new List<int> { InvCountStatus.InCounting, InvCountStatus.Counted };
                if (!statuss.Contains(invCount.INVCOUNT_STATUS_SC))
                {
                    throw new BusinessException("盘点单" + id + ",状态为初盘中或者初盘才允许撤销盘点");
                }
            }
        }

    }
}
