/*
 * Receiving service for inbound receipts. It keeps the work context, unit-of-work wrappers and
 * repository, plus the cached receipt data and the current receipt, LPN, location and receive-type
 * state. Alongside these sit its pre-process, data-generation and additional-process helpers, and
 * the shown public entry returns the case-label print data built by the additional step.
 */
using Quantum.Applications.EF;
using Quantum.Framework;
using Quantum.Framework.Core.Interface;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extends;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Rel;
using SCM.WMS7.DTO.Rel.Report_V2;
using SCM.WMS7.DTO.ReportDataCollection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Parameter.Inbound;
using System.Collections.Generic;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.ThrowHelper;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    /// <summary>
    /// 收货服务
    /// </summary>
    public class ASNReceivingService
    {
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Receipt details, lots, equipment and serials are grouped per receipt, so moving to
        /// another receipt reads lists that were loaded once.
        /// </summary>
        protected CacheReceiptRelatedDataExtension relatedData;
        private string receiptId;
        private string lpnId;
        private string loc;
        private string serialFrom;
        private string currentReceiveType;
        private List<string> skuIds;
        private List<string> caseIds;
        private List<ReceiptDetailEditDTO> detailEditList;
        private ReceiptReceivingAppService receiptAppService;
        private ASNReceivingPreProcess preProcess;
        private ASNReceivingGenerateDataProcess generateDataProcess;
        /// <summary>
        /// 额外的业务处理
        /// </summary>
        private ASNReceivingAdditionalProcess additionalProcess;

        /// <summary>
        /// 获取打印箱签数据
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailEditDTO> GetPrintCaseData()
        {
            // Passes straight through to the additional process, so the result is whatever that
            // helper has gathered for printing.
            return additionalProcess.GetPrintData();
        }
    }
}
