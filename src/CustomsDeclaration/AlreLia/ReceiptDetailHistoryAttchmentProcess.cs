/*
 * Copies attachments onto one receipt detail history record from another history record that
 * shares its LOT_ATTR15 value, but only when the record has no attachments of its own. Init stores
 * the record's GUID. Exceute loads the record and stops if it already has attachments. Otherwise
 * it takes the attachments of the newest matching record that has any and saves a copy of each
 * under the record's own related key. The record and its matching records are loaded lazily and
 * kept for the life of the instance.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class ReceiptDetailHistoryAttchmentProcess: AppServiceBase
    {
        #region 私有变量

        private Quantum.Framework.IWmsWorkContext unity;

        private UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// Serves every read of receipt detail history rows; it is resolved from unity in the
        /// constructor.
        /// </summary>
        protected CrudRepositoryBase repo;

        private CacheReceiptRelatedData relatedData;

        public ReceiptDetailHistoryAttchmentProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        /// <summary>
        /// Backing field for Rdh, filled on first access.
        /// </summary>
        private receipt_detail_history rdh;

        /// <summary>
        /// 来源的收货历史
        /// </summary>
        private List<receipt_detail_history> fromRdhs;

        /// <summary>
        /// guid
        /// </summary>
        private string guid;

        private string isAttchment;

        #endregion

        public void Init(string guid)
        {
            this.guid = guid;
        }

        public void Exceute()
        {
            // This check runs first because every later step reads Rdh.
            CheckIsExist();
            var currentAttatchemtns = GetCurrenrRdhAttatchments();
            // Existing attachments are never merged with or replaced by copied ones.
            if (currentAttatchemtns.Any())
            {
                return;
            }
            var fromAttatchmetns = GetFromRdhAttatchments();
            if (!fromAttatchmetns.Any())
            {
                return;
            }
            SyncRdhAttchments(fromAttatchmetns);
        }


        private List<AttachmentQueryDTO> GetCurrenrRdhAttatchments()
        {
            var keys = new List<string> { GetRelatedKey(Rdh) };
            return GetAttatchments(keys);
        }

        private List<AttachmentQueryDTO> GetFromRdhAttatchments()
        {
            var items = new List<AttachmentQueryDTO>();
            // Without a LOT_ATTR15 value there is nothing to match on, so no source is looked up.
            if (string.IsNullOrEmpty(Rdh.LOT_ATTR15) || !FromRdhs.Any())
            {
                return items;
            }
            var keys = new List<string>();
            // Keys follow FromRdhs order, newest CREATED_DATE first. The list includes the record
            // itself, since its LOT_ATTR15 matches, but by this point it has no attachments.
            FromRdhs.ForEach(a =>
            {
                keys.Add(GetRelatedKey(a));
            });
            var attatchemnts = GetAttatchments(keys);
            if (!attatchemnts.Any())
            {
                return items;
            }
            // Only one source record's attachments are returned: those of the first key, in
            // newest-first order, that has any. Example: with keys A (newest) and B, and
            // attachments only under B, the result is B's set. If no key matches, items ends as
            // the last empty result.
            foreach (var key in keys)
            {
                items = attatchemnts.Where(a => a.RELATED_KEY == key).ToList();
                if (items.Any())
                {
                    break;
                }
            }
            return items;
        }

        private void SyncRdhAttchments(List<AttachmentQueryDTO> attatchments)
        {
            var loginUser = UserContext.GetLoginUser();
            var realKey = GetRelatedKey(Rdh);
            foreach (var attatchment in attatchments)
            {
                // Each copy gets a fresh GUID in N format, which is 32 hexadecimal digits without
                // hyphens.
                var guid = Guid.NewGuid().ToString("N");
                // RELATED_KEY and RELATED_ID are both set to this record's key. FILE_PATH,
                // DOMAIN_NAME and type are kept, so the copy points at the same stored file.
                AttachmentEditDTO attachmentEditDTO = new AttachmentEditDTO
                {
                    GUID = guid,
                    RELATED_KEY = realKey,
                    RELATED_ID = realKey,
                    RELATED_TYPE = attatchment.RELATED_TYPE,
                    DISPLAY_NAME = attatchment.DISPLAY_NAME,
                    FILE_PATH = attatchment.FILE_PATH,
                    TT_ID = loginUser.TTID,
                    CREATED_BY = loginUser.UserID,
                    CREATED_DATE = System.DateTime.Now,
                    DOMAIN_NAME = attatchment.DOMAIN_NAME,
                    RELATED_FROM_TO = attatchment.RELATED_FROM_TO,
                };
                // Each attachment is saved with its own call through the configuration client
                // instance.
                SCM.WMS7.Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().SaveAttachment(attachmentEditDTO);
            }
        }

        private void UpdateAttchmentTag()
        {
            // 修改收货历史
            rdh.DAMAGE_REASON_SC = isAttchment;
            repo.Update(rdh);
            unitOfWork.Commit(true);
        }


        private receipt_detail_history Rdh
        {
            get
            {
                // Loaded by primary key from guid. A null result is queried again on the next
                // access.
                if (rdh == null)
                {
                    rdh = repo.GetByID<receipt_detail_history>(guid);
                }
                return rdh;
            }
        }

        private List<receipt_detail_history> FromRdhs
        {
            get
            {
                if (fromRdhs == null)
                {
                    // Matches on equal LOT_ATTR15, so the current record is among the results.
                    fromRdhs = repo.GetQueryableByQuery<receipt_detail_history>(a => a.LOT_ATTR15 == Rdh.LOT_ATTR15).ToList();
                }
                // The cached list stays unsorted; each access returns a new list ordered by
                // CREATED_DATE, newest first.
                return fromRdhs.ToList().OrderByDescending(a => a.CREATED_DATE).ToList();
            }
        }


        private List<AttachmentQueryDTO> GetAttatchments(List<string> keys)
        {
            return CommonMethod.GetAttatchmentDataList(keys).ToList();
        }

        private string GetRelatedKey(receipt_detail_history rdh)
        {
            // Current and source records go through the same helper, so their keys can be compared
            // against RELATED_KEY.
            return CommonMethod.GetAttachMentControl(rdh, this.unity);
        }

        private void CheckIsExist()
        {
            if (Rdh == null)
            {
                // The message names the GUID that was passed to Init.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("[{0}]收货信息不存在"), guid));
            }
        }
    }
}
