/*
 * Gives the application-service base a concrete type with no members of its own: the constructor
 * only hands the work context and both unit-of-work objects to AppServiceBase.
 */
using mysql = MySql.Data.MySqlClient;
using System.Data.Common;
using System.Transactions;
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.SysEx;
using Quantum.Framework;
using SCM.WMS7.DataInsulation;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Post;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.MQ;
using SCM.WMS7.MQ.DataToTMS;
using SCM.WMS7.MQ.DataToWeb;
using SCM.WMS7.MQ.Dispatcher.Impl;
using SCM.WMS7.MQ.Sender.Impl;
using SCM.WMS7.QueryProcessor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting.WarehouseDistrictLocator.Impl;
using SCM.WMS7.WavePick.Impl;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class DataInsulateAppService : AppServiceBase
    {
        /// <summary>
        /// Adds nothing beyond the base constructor call, so whatever this service does comes from
        /// AppServiceBase.
        /// </summary>
        public DataInsulateAppService(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
