/*
 * Saves stock transfer orders and imports their detail rows. SaveInvOtransferOrder saves and
 * commits the header through SaveInvOtransfer. When asked to allocate, it then saves the detail
 * rows and confirms the order, gathering all error text into one string. The import path runs
 * SaveImportInvOtransferInfo first: it checks the header is still New and has no details, and
 * gives each row the header ID. It then calls the two-argument SaveInvOtransferInfo, which
 * converts each row and saves it on its own, collecting failures as row-and-message pairs.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using Quantum.Applications.Helper;
using SCM.WMS7.Contract;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 调拨单保存接口
        /// </summary>
        /// <param name="InvModelDto">调拨对象</param>
        /// <param name="wh">接口调用方式需要赋值 wmsworkcontext上下文对象</param>
        /// <param name="allocation">Y：保存待配货状态，并调用配货接口。  ==N：保存新建状态。（默认）</param>
        public string SaveInvOtransferOrder(InvOtransferEditDTO InvModelDto, WHConfigQueryDTO wh = null, string allocation = "N")
        {
            // wh is passed by reference, so the later calls to SaveInvOtransfer and
            // OtransferConfirm get whatever value this call leaves in it.
            IWmsWorkContext cntx = UnityTool.GetUnityContainer(ref wh);
            var service = cntx.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            var result = SaveInvOtransfer(InvModelDto, wh, null, true);
            // The commit runs before the ID is read and before any detail is saved, so the header
            // stays saved even if the detail or confirm steps later report errors.
            service.Commit(true);

            var tid = InvModelDto.OTRANSFER_ID;
            // The detail and confirm steps run only if the header save returned null or whitespace
            // and allocation is exactly "Y". Any other value, such as the default "N", returns the
            // header result unchanged.
            if (string.IsNullOrWhiteSpace(result) && allocation == "Y")
            {
                var otransferDetails = InvModelDto.detailList;
                // Every detail row is given the header ID so the saved rows belong to this order.
                otransferDetails.ForEach(s => s.OTRANSFER_ID = tid);
                // A row fails when its IS_OK is anything but "Y". Messages are appended with no
                // separator, so "A" and "B" give "AB".
                var resultList = SaveInvOtransferInfo("", otransferDetails, cntx, null, allocation, service, true).FindAll(x => x.IS_OK != "Y");
                if (resultList.Any())
                {
                    foreach (var r in resultList)
                    {
                        result += r.ERROR_MSG;
                    }
                }

                if (string.IsNullOrEmpty(result))
                {
                    // Confirmation runs only when no header or detail errors were collected.
                    var resultList2 = OtransferConfirm(tid, wh).FindAll(x => x.IS_OK != "Y");
                    if (resultList2.Any())
                    {
                        foreach (var r in resultList2)
                        {
                            result += r.ERROR_MSG;
                        }
                    }
                }
            }
            // An empty result means success; any other text is the joined error messages.
            return result;
        }

        /// <summary>
        /// EXCEL导入明细方法
        /// </summary>
        /// <param name="id">单头ID</param>
        /// <param name="operation">操作</param>
        /// <param name="invOtransferDetailList">List(InvOtransferDetailEditDTO)</param>
        /// <returns></returns>
        public List<object> SaveImportInvOtransferInfo(string id,
                                                       string operation,
                                                       List<object> invOtransferDetailList)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new BusinessException(C.R("OTRANSFER_ID") + " " + C.R("VAS_000357"));
            }

            var cntx = UnityTool.GetUnityContainer();
            var invOtransferRepository = cntx.Resolve<CrudRepository<inv_otransfer>>();
            var invOtransferDetailRepository = cntx.Resolve<CrudRepository<inv_otransfer_detail>>();
            var repository = cntx.Resolve<CrudRepositoryBase>();

            var invOtransferByID = invOtransferRepository.GetByID(id);
            // Detail import is allowed only while the header is still in New status.
            if (invOtransferByID.OTRANSFER_STATUS_SC != CommonStatus.New)
            {
                throw new BusinessException(C.R("InboundInfoService_000048"));
            }

            // Import is refused if the header already has any detail rows, so it can fill an order
            // only once.
            var invOtransferDetailCheck = invOtransferDetailRepository.GetByQuery(q => q.OTRANSFER_ID == id, true, false);
            if (invOtransferDetailCheck != null && invOtransferDetailCheck.Count > 0)
            {
                throw new BusinessException(C.R("InvInfoService_000466"));
            }

            //批量检查检查
            foreach (var obj in invOtransferDetailList)
            {
                var line = obj as InvOtransferDetailEditDTO;
                // A row with its own non-empty ID that differs from id stops the whole import. The
                // return is a two-element list of that row and a message, and nothing is saved.
                // Rows with an empty ID take the header ID.
                if (!string.IsNullOrEmpty(line.OTRANSFER_ID) && id != line.OTRANSFER_ID)
                {
                    var obstrErrMsg = new List<object>();
                    obstrErrMsg.Add(line);
                    obstrErrMsg.Add(C.R("OTRANSFER_ID") + ":" + line.OTRANSFER_ID + "," + id + "," + C.R("InvInfoService_000361"));

                    return obstrErrMsg;
                }
                else
                {
                    line.OTRANSFER_ID = id;
                }
            }

            return this.SaveInvOtransferInfo(operation, invOtransferDetailList);
        }

        /// <summary>
        /// EXCEL导入明细方法
        /// </summary>
        /// <param name="operation">操作</param>
        /// <param name="invOtransferDetailList">List(InvOtransferDetailEditDTO)</param>
        public List<object> SaveInvOtransferInfo(string operation,
                                                       List<object> invOtransferDetailList)
        {
            var cntx = UnityTool.GetUnityContainer();
            var Import_SettingRepository = cntx.Resolve<CrudRepository<import_setting>>();
            var Import_Setting_DetailRepository = cntx.Resolve<CrudRepository<import_setting_detail>>();
            var unitOfWork = cntx.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            var results = new List<object>();
            //Model类型转化、检查检查为失败时返回给客户端错误结果
            var importSetting = operation.Contains("DTO") ? CommonMethod.GetImportSetting(Import_SettingRepository, Import_Setting_DetailRepository, operation) : null;

            //批量检查检查
            foreach (var obj in invOtransferDetailList)
            {
                var line = ((obj as InvOtransferDetailEditDTO)).ToConvertValue<InvOtransferDetailEditDTO>(false, 5);
                // Each row is saved in its own call with allocation "N" and no unit of work, so
                // one bad row does not stop the rest.
                var resultList = SaveInvOtransferInfo("", new List<InvOtransferDetailEditDTO>() { line }, cntx, importSetting, "N", null, true);
                var result = resultList.FirstOrDefault(f => f.IS_OK == "N");
                if (result != null)
                {
                    // Each failure is added as a pair of the original input object and its
                    // message.
                    results.Add(new List<object> { obj, result.ERROR_MSG });
                }
            }

            // An empty list means every row was saved.
            return results;
        }
    }
}
