/*
 * Defines, in one part of the partial SolnoRenService class, three private enums that map
 * document-type and status codes to Chinese display labels held in DescriptionAttribute. Being
 * private, they can be used only inside SolnoRenService.
 */
using Dapper;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common.Utils;
using Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Log.AccessLog;
using Quantum.FrameWorkCore.Log.ServiceLog;
using SCM.Contract.Cloud.Models;
using SCM.Contract.Common;
using SCM.Contract.IIMS.IDTO;
using SCM.Contract.IIMS.IService;
using SCM.Contract.Message.Modes.Enum;
using SCM.Contract.RoleManage.Context;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.DTO.Communication;
using SCM.Contract.WMS7.DTO.StoreOut;
using SCM.Contract.WMS7.DTO.WaveTask;
using SCM.Contract.WMS7.Service;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BaseClass;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.General;
using SCM.WMS7.Service.General.Loading.Request;
using SCM.WMS7.Service.General.Loading.Response;
using SCM.WMS7.Service.General.Parameter;
using SCM.WMS7.Service.General.Wms;
using SCM.WMS7.Service.ReceiptVerification;
using SCM.WMS7.Service.StoreOut;
using SCM.WMS7.Service.StoreOut.YTO;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// Receipt types, where each member name is the code itself: TI03 is labelled
        /// material-requisition receipt and TO01 transfer receipt.
        /// </summary>
        private enum ReceiptType
        {
            [Description("领料入库")]
            TI03,
            [Description("调拨入库")]
            TO01,        }
        /// <summary>
        /// No explicit values are given, so Inprocessing is 0 and Completed is 1, and reordering
        /// the members would change those numbers.
        /// </summary>
        private enum ReceiptVerificationStatus
        {
            [Description("核销中")]
            Inprocessing,
            [Description("已核销")]
            Completed,        }

        /// <summary>
        /// Shipping order types. Members are not in code order (SO02 comes before SO01), so their
        /// implicit integers do not follow the codes: SO02 is 0 and SO01 is 1. Convert them by name
        /// rather than by number.
        /// </summary>
        private enum ShippingOrderType
        {
            [Description("三包出库")]
            SO02,
            [Description("销售出库")]
            SO01,
            [Description("赠送出库")]
            SO03,
            [Description("海外销售出库")]
            SO04,
            /// <summary>
            /// TO01 also appears in ReceiptType, but the two enums are separate types, so the names
            /// do not clash.
            /// </summary>
            [Description("调拨出库")]
            TO01,
            [Description("成本中心出库")]
            AO01,
            [Description("报废出库")]
            AO04,
            [Description("库内拆件出库")]
            OO03,
            [Description("采购退货出库")]
            PO01,
            [Description("公司间转储调拨出库")]
            TO03,
            [Description("调拨出库（工厂间）")]
            TO06,
            [Description("工厂间转储调拨出库")]
            TO07,
        }
    }
}
