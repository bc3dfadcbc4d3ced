/*
 * Copies contract and logistics attachments onto owners, and moves old inventory snapshots into a
 * backup table. SyncAttachmentByOwner drives the attachment flow. It validates the owner IDs,
 * loads the owners and their existing attachments, and builds (type, owner) pairs that decide
 * where each owner's source attachments come from: type 2 from the local contract list, and types
 * 1 and 3 from OMS contract applications through GetOMSContractAttachment. Every collected
 * attachment is then passed to CopyAttachment, which sends a re-keyed copy to the configuration
 * service. BackupInventoryHistory runs on its own, deleting a bounded batch of old snapshot rows
 * and inserting their mapped copies before one commit.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.CommonModels;
using SCM.WMS7.Contract.CommonModels;
using Quantum.FrameWorkCore.Reflection;
using cm = SCM.WMS7.Contract.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Contract.TaltarexTool;
using System.Net.Http;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.TimeTask.SenderHelper;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using SCM.MobileApi.Common;
using Quantum.FrameWorkCore.Log;
using AutoMapper;
using Quantum.FrameWorkCore.Common.DataFileService;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService : BaseService, ITorbezaService
    {
        /// <summary>
        /// 获取OMS的合同附件
        /// </summary>
        private List<Tuple<string, AttachmentQueryDTO>> GetOMSContractAttachment(List<string> ownerIds, List<Tuple<int, string>> ownerAttactDatas)
        {
            var rsview = new List<Tuple<string, AttachmentQueryDTO>>();
            var searchpar = new SearchParameters();
            // The page size of 500 limits how many contract applications one call returns.
            searchpar.PageInfo.PageSize = 500;
            searchpar.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "CompanyName",
                Method = QueryMethod.Any,
                Value = ownerIds.Distinct().ToArray(),
            });
            var queryData = SCMOMSClient.GetInstance().TorbezaGetContractApplyList(searchpar);
            // With no matching contract there is nothing to look up attachments for, so an empty
            // list is returned before the attachment query runs.
            if (queryData == null || queryData.Any() == false) return new List<Tuple<string, AttachmentQueryDTO>>();
            // The same parameters are reused for the attachment query, so the owner condition must
            // be cleared first, or attachments would also be filtered by CompanyName.
            searchpar.QueryModel.Items.Clear();
            searchpar.PageInfo.PageSize = 1000;
            // Attachments are keyed as TTID.ApplyId; with TTID T1 and ApplyId 42 the key is
            // "T1.42", and the same format is rebuilt when matching below.
            searchpar.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "RELATED_KEY",
                Method = QueryMethod.Any,
                Value = queryData.Select(s => { return string.Format("{0}.{1}", LoginUser.TTID, s.ApplyId); }).ToArray()
            });
            searchpar.QueryModel.Items
                .Add(new ConditionItem()
                {
                    Field = "RELATED_TYPE",
                    Method = QueryMethod.Any,
                    Value = new List<string> { "Buslc", "JurId" }
                });

            //附件查询
            var attaData = SCMConfigrationClinet.GetInstance().GetAttatchmentByQuery(searchpar);

            if (attaData == null || attaData.Any() == false)
                return new List<Tuple<string, AttachmentQueryDTO>>();

            searchpar = null;

            // The loop runs over the raw ownerIds, so a repeated owner ID adds its attachments
            // twice.
            foreach (var item in ownerIds)
            {
                // Contracts are taken newest first by UpdatedDate, so each owner's attachments
                // appear in that order in the result.
                var getQueryData = queryData
                    .Where(w => w.CompanyName == item)
                    .OrderByDescending(o => o.UpdatedDate)
                    .ToList();

                foreach (var citem in getQueryData)
                {
                    var catta = attaData
                        .Where(f => f.RELATED_KEY == string.Format("{0}.{1}", LoginUser.TTID, citem.ApplyId))
                        .ToList();
                    foreach (var ctitem in catta)
                    {
                        // An attachment is kept only if the owner has a pair whose number matches
                        // its type: Buslc maps to 1, and any other type, such as JurId, maps to 3.
                        // An owner paired only with 1 therefore receives Buslc files and not JurId
                        // ones.
                        var excludeData = ownerAttactDatas.Any(a => a.Item2 == item && a.Item1 == (ctitem.RELATED_TYPE == "Buslc" ? 1 : 3));//1为合同附件，3物流附件
                        if (excludeData)
                        {
                            rsview.Add(new Tuple<string, AttachmentQueryDTO>(item, ctitem));
                        }
                    }
                }

            }

            return rsview;
        }

        /// <summary>
        /// 复制附件
        /// </summary>
        private void CopyAttachment(string ownerId, AttachmentQueryDTO attaData)
        {
            //拷贝附件
            var copyView = new AttachmentEditDTO();
            // Extend fills the copy from the source attachment; the assignments below then
            // overwrite its identity, relation and audit values.
            copyView.Extend(attaData, null, false, null);

            // A fresh GUID in "N" format (32 hex digits, no hyphens) makes the copy a new record
            // rather than reusing the source's identifier.
            copyView.GUID = Guid.NewGuid().ToString("N");

            // The copy is tied to the owner under the PUBLIC domain; for TTID T1 and owner O9 the
            // key is "T1.PUBLIC.O9".
            copyView.RELATED_KEY = string.Format("{0}.{1}.{2}", LoginUser.TTID, "PUBLIC", ownerId);
            copyView.RELATED_ID = ownerId;
            // Type codes are translated: "600" becomes "2", "Buslc" becomes "1", and every other
            // value, including "JurId", becomes "3".
            copyView.RELATED_TYPE = attaData.RELATED_TYPE == "600" ? "2" : attaData.RELATED_TYPE == "Buslc" ? "1" : "3";
            copyView.CREATED_BY = LoginUser.UserID;
            copyView.CREATED_DATE = DateTime.Now;
            copyView.DOMAIN_NAME = "PUBLIC";
            copyView.RELATED_FROM_TO = "10";

            SCMConfigrationClinet.GetInstance().CopyAttachment(copyView);
        }

        /// <summary>
        /// 同步合同及物流附件
        /// </summary>
        public void SyncAttachmentByOwner(List<string> ownerIds)
        {
            CheckSyncAttachmentParams(ownerIds);

            //检查并查询存在的Owner
            var queryData = CheckGetByOwner(ownerIds);

            //查询货主的附件
            var attData = GetOwnerAttachment(queryData.Select(s => { return s.OwnerGID; }).Distinct().ToList());

            //构建同步附件数据
            var grpAttaData = BuildSyncAttatchementDatas(queryData, attData);

            //查询需要同步合同附件的货主
            var needAttOwner = grpAttaData.Where(w => w.Item1 == 2).Select(s => { return s.Item2; }).ToList();

            //查询合同列表附件
            var attaData = GetContractAttachment(needAttOwner);

            //取的需要查询OMS的货主
            var omsownerIds = grpAttaData.Where(w => w.Item1 == 1 || w.Item1 == 3).Select(s => { return s.Item2; }).Distinct().ToList();

            // OMS is queried only when some owner needs type 1 or 3, and its results are appended
            // to the local ones.
            if (omsownerIds.Any())
                attaData.AddRange(GetOMSContractAttachment(omsownerIds, grpAttaData));

            // Finding nothing to copy is raised as a business error rather than finishing
            // silently.
            if (attaData == null || attaData.Any() == false)
                throw new BusinessException("未查找到需要同步的合同附件信息");

            // Each attachment is copied with its own service call; if one call throws, the loop
            // stops and the remaining attachments are not copied.
            foreach (var item in attaData)
            {
                CopyAttachment(item.Item1, item.Item2);
            }

        }

        /// <summary>
        /// 备份BACK 库存快照 
        /// </summary>
        public void BackupInventoryHistory(int days, int limitCount)
        {
            DateTime a = DateTime.Now;
            LogEx.LogInfo(String.Format("本次开始时间{0}---------", a));
            // The cutoff is midnight of today minus days, so with days = 30, rows created before
            // midnight thirty days ago qualify, whatever the current time of day.
            DateTime createDate = DateTime.Now.Date.AddDays(-days).Date;
            // Oldest rows are taken first and limitCount caps a single run, so repeated runs work
            // through a large backlog in batches.
            List<inventory_history> allNeedBackupData = _repo.GetQueryableByQuery<inventory_history>(c => c.CREATED_DATE < createDate, isNoTracking: false).OrderBy(c => c.CREATED_DATE).Take(limitCount).ToList();
            LogEx.LogInfo($"查询库存快照记录:{allNeedBackupData.Count}条");
            if (allNeedBackupData.Count == 0)
            {
                return;
            }
            // The GUIDs pin down the selected batch, so the delete removes exactly those rows and
            // not everything older than the cutoff.
            List<string> guids = allNeedBackupData.Select(c => c.GUID).ToList();


            _repo.BatchDelete<inventory_history>(c => guids.Contains(c.GUID));
            //遍历插入到Back表中 
            List<inventory_history_bak> addDatas = WmsAutoMapper.Mapper.Map<List<inventory_history>, List<inventory_history_bak>>(allNeedBackupData);
            _repo.BatchInsert(addDatas.ToArray());
            // The delete and the insert are both followed by this single commit.
            _unitofWork.Commit(true);
            DateTime d = DateTime.Now;
            LogEx.LogInfo(String.Format("本次开始时间{0}---------", d));
            // Elapsed time is logged in milliseconds, from the start stamp to now.
            LogEx.LogInfo(String.Format("本次同步耗时{0}---------", (d - a).TotalMilliseconds));
        }


    }
}
