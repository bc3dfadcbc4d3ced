/*
 * After a move by LPN, records a performance entry for the users passed to Init, provided
 * BaseInfoService confirms them. One entry covers the whole batch of pick details. Init must
 * supply the user ids before Exceute is called.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Extensions;
using SCM.RoleManage.DTO;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.InvMove.AdditionalProcess
{
    public class MoveByLpnAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        private List<string> userIds;
        private IWmsWorkContext workContext;
        private BaseInfoService service;
        public MoveByLpnAdditionalProcess(IWmsWorkContext workContext, BaseInfoService service)
        {
            this.workContext = workContext;
            this.service = service;
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {
            InsertUserPerformance(data);
        }

        private void InsertUserPerformance(List<inv_move_pick_detail> datas)
        {
            if (userIds.IsEmpty())
            {
                return;
            }
            List<DTOQueryUserInfo> users = new List<DTOQueryUserInfo>();
            // JudgeUserIDS fills users through the ref argument. If it returns false, nothing is
            // recorded.
            if (!service.JudgeUserIDS(userIds, ref users))
            {
                return;
            }
            if(users.IsEmpty())
            {
                return;
            }
            // The move, owner and SKU come from the first detail, while the quantity is the sum
            // over all details. A null MOVE_QTY counts as 0. First throws if the list is empty.
            var data = datas.First();
            // Called on the service just before it inserts the performance entry.
            service.ProhibitCommit();
            service.InsertUserPerformance(users, data.MOVE_ID, "", data.OWNER_ID, data.SKU_ID, "20", "MV", "RF", datas.Sum(s => s.MOVE_QTY.GetValueOrDefault()),workContext);
        }

        public void Init(List<string> userIds)
        {
            this.userIds = userIds;
        }
    }
}
