/*
 * Sends contract early-warning notices. The attachment lists the contract results, and the process
 * and the event log use fixed ES GUID and event code strings for contract notices.
 */
using Aspose.Cells;
using Quantum.Framework;
using Quantum.FrameWorkCore.FileEx;
using SCM.WMS7.Model.Models;
using System.IO;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage
{
    public class SendMessageContract : SendMessageBase
    {
        public SendMessageContract(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void BuildExcel(Stream response, SaveFormat saveFormat)
        {
            string errorMessage;
            // Writes only the contract results, always in Excel 97-2003 format, as UploadFile's
            // .xls name expects.
            OperExcel.WriteExportExcelByType(Results.OfType<early_warning_result_contract>().ToList(), response, out errorMessage, null, SaveFormat.Excel97To2003);
        }

        protected override string GetEsGuid()
        {
            return "合同预警通知-PUBLIC";
        }

        protected override string GetEventCode()
        {
            return "合同预警通知";
        }
    }
}
