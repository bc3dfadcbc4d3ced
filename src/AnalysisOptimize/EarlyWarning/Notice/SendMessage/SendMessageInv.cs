/*
 * Sends inventory early-warning notices. The attachment lists the inventory results, and the
 * process and the event log use fixed ES GUID and event code strings for inventory notices.
 */
using Aspose.Cells;
using Quantum.Framework;
using Quantum.FrameWorkCore.FileEx;
using SCM.WMS7.Model.Models;
using System.IO;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage
{
    public class SendMessageInv : SendMessageBase
    {
        public SendMessageInv(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void BuildExcel(Stream response, SaveFormat saveFormat)
        {
            string errorMessage;
            // Writes only the inventory results, always in Excel 97-2003 format, as UploadFile's
            // .xls name expects.
            OperExcel.WriteExportExcelByType(Results.OfType<early_warning_result_inv>().ToList(), response, out errorMessage, null, SaveFormat.Excel97To2003);
        }

        protected override string GetEsGuid()
        {
            return "库存预警通知-PUBLIC";
        }

        protected override string GetEventCode()
        {
            return "库存预警通知";
        }
    }
}
