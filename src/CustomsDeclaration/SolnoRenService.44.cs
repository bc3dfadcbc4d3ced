/*
 * Nests three private enums inside SolnoRenService, so only this class can use them: receipt
 * types, receipt verification status and shipping order types. Each member name is a document-type
 * or status code, and its Description attribute holds a Chinese display label that can be read
 * through reflection. Calling ToString on a member returns the code name, not the label.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using SCM.Contract.Common.Common.ServiceResult;
using SCM.Contract.Common.Helpers.Http;
using SCM.WMS7.Contract.IService.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Dao;
using SCM.WMS7.Service.WMS.InboundMgmt.WarehouseReceipt;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.Enum;
using System.ServiceModel.Description;
using System.Xml.Serialization;
using Autofac;
using Quantum.Applications.Log;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Service.WMS.OutboundMgmt.ShippingOrderVer;
using SCM.WMS7.DTO.CustomsDeclaration.BelreRio;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using SCM.Contract.Common.Common;
using SCM.Contract.Common.Helpers.Tools;
using System.Security.Cryptography;
using Quantum.FrameWork.Infrastructure.ConvertValue;
using SCM.WMS7.Contract.IService.CustomsDeclaration.BelreRio;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService

    {
        /// <summary>
        /// 入库单类型
        /// 领料入库(TI03)   调拨入库(TO01)
        /// </summary>
        enum ReceiptType
        {
            /// <summary>
            /// Underlying values follow declaration order, so TI03 is 0 and TO01 is 1.
            /// </summary>
            [System.ComponentModel.Description("领料入库")]
            TI03,
            [System.ComponentModel.Description("调拨入库")]
            TO01
        }

        /// <summary>
        /// 核销状态
        /// 核销中   已核销
        /// </summary>
        enum ReceiptVerificationStatus
        {
            /// <summary>
            /// Inprocessing is 0, so it is also the default value of any uninitialized field of
            /// this type.
            /// </summary>
            [System.ComponentModel.Description("核销中")]
            Inprocessing,
            [System.ComponentModel.Description("已核销")]
            Completed
        }

        /// <summary>
        /// 出库单类型
        /// </summary>
        enum ShippingOrderType
        {
            /// <summary>
            /// SO02 is declared before SO01, so SO02 is 0 and SO01 is 1. Integer values do not
            /// follow the codes' numeric suffixes, and reordering members changes them.
            /// </summary>
            [System.ComponentModel.Description("三包出库")]
            SO02  ,
            [System.ComponentModel.Description("销售出库")]
            SO01,
            [System.ComponentModel.Description("赠送出库")]
            SO03,
            [System.ComponentModel.Description("海外销售出库")]
            SO04,
            /// <summary>
            /// This TO01 has value 4 and is distinct from ReceiptType.TO01, which has value 1, even
            /// though both share the same name.
            /// </summary>
            [System.ComponentModel.Description("调拨出库")]
            TO01,
            [System.ComponentModel.Description("成本中心出库")]
            AO01,
            [System.ComponentModel.Description("报废出库")]
            AO04,
            [System.ComponentModel.Description("库内拆件出库")]
            OO03,
            [System.ComponentModel.Description("采购退货出库")]
            PO01,
            [System.ComponentModel.Description("公司间转储调拨出库")]
            TO03,
             [System.ComponentModel.Description("调拨出库（工厂间）")]
            TO06,
            [System.ComponentModel.Description("工厂间转储调拨出库")]
            TO07
        }

        
    }
}
