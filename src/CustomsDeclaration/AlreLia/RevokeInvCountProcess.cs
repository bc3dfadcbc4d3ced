/*
 * Reverses the count result of one stock-count line by resetting every line of the same count,
 * detail type and location, after checking the header and line status. Init supplies the count id,
 * line number and type, and must run before Exceute. Exceute loads the header and the line,
 * validates both statuses, then calls InvInfoService.InvCountReset with an expression filter and
 * an equivalent dynamic query. The state flows through instance fields, so one instance handles
 * one request at a time.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class RevokeInvCountProcess : AppServiceBase
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        protected CrudRepositoryBase repo;
        /// <summary>
        /// Set only by Init. A type of "REC" selects the recount rules; any other value, null
        /// included, selects the first-count rules.
        /// </summary>
        private string id;
        private decimal lineid;
        private string type;
        private InvInfoService service;
        /// <summary>
        /// Loaded by SetInvCountDetail. Its LOC widens the reset from this one line to the whole
        /// location.
        /// </summary>
        private inv_count_detail detail;
        private inv_count invCount;

        public RevokeInvCountProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.service = unity.Resolve<InvInfoService>();
        }


        public void Init(string id, decimal lineid, string type)
        {
            this.id = id;
            this.lineid = lineid;
            this.type = type;
        }

        private void SetRelateData()
        {
            SetInvCount();
            SetInvCountDetail();
        }

        /// <summary>
        /// Both checks run before the reset, so a status failure throws BusinessException and
        /// nothing is reset.
        /// </summary>
        public void Exceute()
        {
            SetRelateData();
            CheckInvCountStatus();
            CheckInvCountDetailStatus();

            if (detail == null)
            {
                return;
            }

            // The reset scope is id, type and detail.LOC, not lineid, so other lines at the same
            // location are reset too.
            var rs = service.InvCountReset(id, type,GetDetailExp(),"",BuildQuery());

            // If any result has IS_OK "N", the ERROR_MSG of the first such result is thrown.
            // Results with any other IS_OK value are treated as success.
            if (rs.Any(n => n.IS_OK == "N"))
            {
                throw new BusinessException(rs.First(s => s.IS_OK == "N").ERROR_MSG);
            }
        }

        /// <summary>
        /// Unlike BuildQuery, this filter also leaves out lines whose status equals
        /// ProcessStatus.New.
        /// </summary>
        private Expression<Func<inv_count_detail, bool>> GetDetailExp()
        {
            return n => n.INVCOUNT_ID == id && n.INVCOUNT_DETAIL_TYPE == type && n.LOC == detail.LOC && n.INVCOUNT_STATUS_SC != ProcessStatus.New;
        }


        /// <summary>
        /// Holds the same three equality conditions as GetDetailExp, but has no status condition.
        /// </summary>
        private QueryModel BuildQuery()
        {
            return new QueryModel()
            {
                Items = 
                {
                    new ConditionItem()
                    {
                        Field = "INVCOUNT_ID",
                        Method = QueryMethod.EqualTo,
                        Value = id
                    },
                    new ConditionItem()
                    {
                        Field = "INVCOUNT_DETAIL_TYPE",
                        Method = QueryMethod.EqualTo,
                        Value = type
                    },
                    new ConditionItem()
                    {
                        Field = "LOC",
                        Method = QueryMethod.EqualTo,
                        Value = detail.LOC
                    }
                }
            };
        }

        /// <summary>
        /// 设置盘点单数据
        /// </summary>
        private void SetInvCount()
        {
            invCount = repo.GetByID<inv_count>(id);
        }

        /// <summary>
        /// 设置盘点明细数据
        /// </summary>
        private void SetInvCountDetail()
        {
            // Looked up by the composite key of count id and line number.
            detail = repo.GetByID<inv_count_detail>(id, lineid);
        }

        /// <summary>
        /// Example: with type "REC", a line whose status is Counted is rejected, because only
        /// Recounted is accepted.
        /// </summary>
        private void CheckInvCountDetailStatus()
        {
            if (type == "REC")
            {
                if (detail.INVCOUNT_STATUS_SC != InvCountStatus.Recounted)
                {
                    throw new BusinessException($"盘点单{id}行号:{lineid},明细状态为复盘才允许撤销盘点");
                }
            }
            else
            {
                if (detail.INVCOUNT_STATUS_SC != InvCountStatus.Counted)
                {
                    throw new BusinessException($"盘点单{id}行号:{lineid},明细状态为初盘才允许撤销盘点");
                }
            }
        }

        /// <summary>
        /// The header may still be in progress (InCounting/InRecounting) or finished
        /// (Counted/Recounted) for its type. Any other status is rejected.
        /// </summary>
        private void CheckInvCountStatus()
        {
            if (type == "REC")
            {
                var status = new List<int>() {InvCountStatus.InRecounting, InvCountStatus.Recounted};
                if (!status.Contains(invCount.INVCOUNT_STATUS_SC))
                {
                    throw new BusinessException($"盘点单{id},状态为复盘中或者复盘才允许撤销盘点");
                }
            }
            else
            {
                var status = new List<int>() {InvCountStatus.InCounting, InvCountStatus.Counted};
                if (!status.Contains(invCount.INVCOUNT_STATUS_SC))
                {
                    throw new BusinessException($"盘点单{id},状态为初盘中或者初盘才允许撤销盘点");
                }
            }
        }
    }
}
