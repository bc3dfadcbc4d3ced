/*
 * Saves a batch of appointment detail rows by splitting it into new rows and existing rows. New
 * rows go to ReceiptAppointmentDetailService.Create and existing rows to Edits. Both groups are
 * committed together by one Commit call after ProhibitCommit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.GuidEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.TimeEx;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Newtonsoft.Json;
using System.Data;
using Dapper;
using SCM.WMS7.Service.Common.ServiceProxy;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common.Document;
using SCM.WMS7.Service.Common.TableSplit;
using SCM.WMS7.DTO.Common.Printing;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inventory;
using Quantum.FrameWorkCore.Cache;
using System.Security.Cryptography.X509Certificates;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReceiptAppointmentDetailAppService : AppServiceBase
    {
        public ReceiptAppointmentDetailAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
        public void Save(List<ReceiptAppointmentDetailEditDTO> datas)
        {
            var service = this.Unity.Resolve<ReceiptAppointmentDetailService>();
            UnitOfWorkWrap.ProhibitCommit();
            // A LINE_ID above zero marks an existing row; for example, LINE_IDs [0, 5, -1] give
            // updates [5] and creates [0, -1]. A null datas throws ArgumentNullException here.
            var updateDatas = datas.Where(w => w.LINE_ID > 0).ToList();

            // Except is a set operation, so items equal to one another in the remainder are passed
            // to Create only once.
            var appendDatas = datas.Except(updateDatas).ToList();
            if (!StringHelper.IsEmpty(appendDatas))
            {
                //添加
                service.Create(appendDatas);
            }

            //修改
            if (!StringHelper.IsEmpty(updateDatas))
            {
                // Creates run before edits, and neither group is committed until the Commit below.
                service.Edits(updateDatas);
            }

            Commit();
        }
    }
}
