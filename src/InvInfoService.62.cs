/*
 * Builds move-detail edit rows by combining the user's saved edits with the full rows held in the
 * session. The save JSON supplies GUIDs and the edited move fields. Matching session rows take
 * those fields. The merged rows are then turned into T and mapped to InvMoveDetailEditDTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Cloud.Base;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Excel;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Models.Fields;
using SCM.Contract.Cloud.Response;
using SCM.Contract.WMS7.Service.Enums;
using SCM.Contract.Base.Extensions;
using SCM.WMS7.Repository;
using SCM.Contract.Message;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region > 移库明细转移

        /// <summary>
        /// 移库明细转移
        /// </summary>
        /// <typeparam name="T">明细行类型</typeparam>
        /// <param name="savejson">保存的明细JSON</param>
        /// <returns>移库明细编辑数据</returns>
        public List<SCM.WMS7.DTO.Edit.InvMoveDetailEditDTO> GetInvMoveDetailSaveData<T>(string savejson)
        {
            CacheManager.GetCache();

            // Each saved entry is read dynamically and must carry a GUID, which is the only key
            // used to pair it with a session row.
            var SaveCollection = JsonConvert.DeserializeObject<List<dynamic>>(savejson);
            var guids = SaveCollection.Select(s => s.GUID).ToList();
            // Only session rows whose GUID appears in the save payload are kept, in session order.
            // Saved GUIDs with no session row produce no output.
            var SessionCollection = JsonConvert.DeserializeObject<List<dynamic>>(SessionEx.NewInstanceEachCall.GetSession<string>("VInvSkuLocLpnCaseQueryDTO").ToString()).Where(w => guids.Contains(w.GUID)).ToList();


            foreach (var item in SessionCollection)
            {
                // If a GUID appears more than once in the payload, only its first entry is
                // applied.
                var Index = SaveCollection.FirstOrDefault(f => f.GUID == item.GUID);
                if (Index != null)
                {
                    // Only these five move fields are overwritten; every other column keeps its
                    // session value.
                    item.MOVE_QTY = Index.MOVE_QTY;
                    item.TO_LOC = Index.TO_LOC;
                    item.TO_LPN_ID = Index.TO_LPN_ID;
                    item.TO_CASE_ID = Index.TO_CASE_ID;
                    item.MOVE_ID = Index.MOVE_ID;
                }
            }

            // The merged dynamic rows are serialized and read back as List<T>, so T's properties
            // must match the session row fields before the mapper converts them.
            var rs = AutoMapperTool.Map<List<T>, List<SCM.WMS7.DTO.Edit.InvMoveDetailEditDTO>>(JsonConvert.DeserializeObject<List<T>>(JsonConvert.JsonSerializer(SessionCollection, false)));

            return rs;
        }

        #endregion
    }
}
