/*
 * Reports pallet lines whose receipt detail is over-received. The code groups the given pallet
 * lines by purchase order, order line and SKU, and looks up an open receipt detail for each group.
 * It writes an Excel row when that detail's palletized-over-expected amount is at least the
 * group's smallest pallet quantity. When any row results, it writes the workbook locally, uploads
 * it by FTP under the user's TTID folder, and sends the user a message with a download link. It
 * then deletes the local copy, and that delete logs failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Inventory.Helper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Filter;
using Quantum.FrameWorkCore.EFEx.Pagination;
using Quantum.FrameWorkCore.EFEx.Sort;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Select;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Service.IService;
using SCM.Message.DTO.MsgDTO;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.FileEx;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        private void ExportExceededReceiptDetailToMessage(List<vReceiptDetailLpnEditDTO> itemDtoList, CrudRepositoryBase crud)
        {
            var msgId = Guid.NewGuid().ToString("N");
            var globalFilePath = UserContext.GetFileDownloadUrl();
            // The minute timestamp plus a GUID keeps file names distinct even when several exports
            // run within the same minute.
            string fileName = $"码盘超收明细{DateTime.Now.ToString("yyyyMMddHHmm")}{Guid.NewGuid()}.xlsx";
            string localFilePath = AppDomain.CurrentDomain.BaseDirectory + fileName;

            DataSet xls = new DataSet();
            DataTable dtbl = new DataTable("码盘超收明细");
            dtbl.Columns.AddRange(new DataColumn[]
            {
                new DataColumn("订单采购单号"),
                new DataColumn("订单采购单行号"),
                new DataColumn("货品代码"),
                new DataColumn("可收数量"),
                new DataColumn("码盘数量"),
                new DataColumn("LPN"),
                new DataColumn("供应商ID"),
                new DataColumn("销售订单号"),
                new DataColumn("销售订单行号"),
                new DataColumn("超收数量")
            });
            foreach (var itemDtoGroup in itemDtoList.GroupBy(a => new
            {
                PO_ID = a.PO_ID,
                PO_LINE_ID = a.PO_LINE_ID,
                SKU_ID = a.SKU_ID,

            }))
            {
                // The pallet line with the smallest palletized quantity supplies the threshold and
                // the LPN shown. A null quantity sorts first here and then counts as zero in the
                // check below.
                vReceiptDetailLpnEditDTO item = itemDtoGroup.OrderBy(a => a.PALLETIZED_QTY).FirstOrDefault();
                // Closed receipt details are excluded, and with no ordering, any one matching open
                // detail may be returned.
                receipt_detail detail = crud.GetQueryableByQuery<receipt_detail>(
                       a => a.PO_ID == itemDtoGroup.Key.PO_ID
                       && a.PO_LINE_ID == (decimal?)itemDtoGroup.Key.PO_LINE_ID
                       && a.SKU_ID == itemDtoGroup.Key.SKU_ID
                       && a.RECEIPT_STATUS_SC != CommonStatus.Closed
                       ).FirstOrDefault();
                // Example: expected 100 and palletized 120 give 20 over. With a smallest group
                // quantity of 15 the row is added; with 25 it is skipped.
                if (detail != null && detail.PALLETIZED_QTY - detail.EXPECTED_QTY >= item?.PALLETIZED_QTY.GetValueOrDefault())
                {
                    // The lot is looked up by the detail's receipt and line IDs to fill the
                    // sales-order columns.
                    receipt_detail_lot lot = crud.GetByID<receipt_detail_lot>(detail.RECEIPT_ID, detail.LINE_ID);

                    DataRow dr = dtbl.NewRow();
                    dr["订单采购单号"] = detail.PO_ID;
                    dr["订单采购单行号"] = detail.PO_LINE_ID;
                    dr["货品代码"] = detail.SKU_ID;
                    dr["可收数量"] = detail.EXPECTED_QTY;
                    dr["码盘数量"] = detail.PALLETIZED_QTY;
                    dr["LPN"] = item?.LPN_ID;
                    dr["供应商ID"] = detail.VENDOR_ID;
                    dr["销售订单号"] = lot.LOT_ATTR01;
                    dr["销售订单行号"] = lot.LOT_ATTR02;
                    dr["超收数量"] = detail.PALLETIZED_QTY - detail.EXPECTED_QTY;
                    dtbl.Rows.Add(dr);
                }
            }

            xls.Tables.Add(dtbl);
            // With no qualifying rows, nothing is written, uploaded or messaged.
            if (dtbl.Rows.Count > 0)
            {
                OperExcel.WriteExcelFromDataSet(xls, localFilePath);
                var ftpClient = new FtpClient();
                var now_user = UserContext.GetLoginUser();
                string ttid = now_user.TTID;
                string folderPath = $"SCM_WMS/{ttid}/TEMP/";
                string filePath = $"SCM_WMS/{ttid}/TEMP/{fileName}";
                LogEx.LogInfo($"开始FTP上传{filePath}");
                // The upload folder and file name must match the path embedded in the download
                // link below.
                ftpClient.UpLoad(localFilePath, fileName, folderPath);
                LogEx.LogInfo("上传成功");
                // The link carries the message GUID and a URL built from the download base, TTID
                // and uploaded path.
                string body = string.Format("{0:yyyy-MM-dd HH:mm}-导出的码盘超收明细<a class=\"ex-msg\" onclick=\"top.Quantum.OpenMsgDownFile('{1}','{2}')\" href=\"#\">下载</a>",
                          DateTime.Now, msgId, globalFilePath + "?ttid=" + ttid + "&path=" + folderPath + fileName);
                LogEx.LogInfo($"开始发送消息{msgId}");
                var _SCMMessage = new DTOInsertPersonMsg()
                {
                    M_FROM = PersonMsgType.exportMsg.ToString(),
                    MSG_CONTENT = body,
                    M_TO = now_user.UserID,
                    IS_SYS = "Y",
                    IS_READ = "N",
                    IS_PUSHED = "N",
                    CREATED_DATE = DateTime.Now,
                    GUID = msgId
                };
                SCMMessageClinet.GetInstance().InsertPersonMsgRF(_SCMMessage);
                LogEx.LogInfo("开始发送消息");
                // This is reached only if the workbook write, upload and message insert all
                // complete without throwing.
                DeleteFile(localFilePath);
            }
        }
        public void DeleteFile(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                // Errors such as a locked file are logged at debug level and not rethrown, so
                // cleanup never fails the caller.
                LogEx.LogDebug(ex.Message);
            }
        }
    }
}
