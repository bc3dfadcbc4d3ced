/*
 * Holds the inventory service's context for one instance and offers inventory lookups by date. The
 * constructor keeps the work context, and the setting read and every SQL factory call later use
 * it. Several members are filled on first use and then reused by the same instance: the vinventory
 * property metadata, the options, and the list of snapshot summary fields. The three date queries
 * pass the date to an inventory SQL object built from the work context and return its rows
 * directly.
 */
using SCM.WMS7.Service.Common;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Actions;
using Quantum.FrameworkCore.Entity.FastWriter;
using Quantum.FrameworkCore.Extentions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.Common.MessageCenter.Messages;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.CommonModels.DTO;
using SCM.Contract.WMS7.CommonModels.DTO.CommonAction.Query;
using SCM.Contract.WMS7.CommonModels.Entity;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.QueryDTO;
using SCM.WMS7.DTO.QueryDTO.WMS;
using SCM.WMS7.DTO.QueryFilter;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.AllocateStrategy;
using SCM.WMS7.Service.Common.Cache.Entity;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.Excute;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Task;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using static SCM.WMS7.Service.Common.Cache.CacheAllocationStrategy;
using SCM.Contract.WMS7.CommonModels.DTO.Common.Query;
using Quantum.Exception.Exceptions;
using PropertyInfo = System.Reflection.PropertyInfo;
using SCM.WMS7.Service.ExecuteSql.Stock;
using System.Data.Common;
using SCM.WMS7.DTO.Inv;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Service methods for the Inv table.
    /// </summary>
    public partial class InvService : IInvService
    {
        /// <summary>
        /// Work context used by the setting lookup and by every SQL factory call below; the
        /// constructor assigns it before anything else runs.
        /// </summary>
        private IWmsWorkContext _unity;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private BaseService _baseService;
        private CrudRepositoryBase _repo;
        private PropertyInfo[] _properties;
        private WHConfigQueryDTO _whModel;
        private CacheOwnerInfo _cacheOwnerInfo;
        private DTO_LOGIN_USER_INFO _user;
        private string _ssId;
        private List<string> _packLevel;
        /// <summary>
        /// The success and error tallies start at zero for each new service instance.
        /// </summary>
        private int _invSucessCount = 0;
        private int _invErrorCount = 0;
        private string _invErrorMsg;
        private InvOptions options;
        private List<string> _invSnapshotSummaryFields;
        /// <summary>
        /// 表属性
        /// </summary>
        public PropertyInfo[] Properties
        {
            get
            {
                // Reflection over vinventory runs only on the first read; later reads on the same
                // instance return the same array.
                if (_properties == null)
                {
                    _properties = typeof(vinventory).GetProperties();
                }
                return _properties;
            }
        }


        /// <summary>
        /// 来源事物与库存同步交易码转换, 左边添加， 右边减少库存量
        /// </summary>
        public Dictionary<string, string> SourceTransType => new Dictionary<string, string>
        {
            {"AdjAdd", "AdjAdd" },{"PickSub", "PickAdd" },{"ShippingSub", "ShippingAdd" },{ "ReceiptSub", "ReceiptAdd"},{"PutawaySub","PutawayAdd" },
            {"TransferSub","TransferAdd" },{"OTransferSub","OTransferAdd" },{"MoveSub","MoveAdd" },{"AssemblySub","AssemblyAdd" },{"RPutawaySub","RPutawayAdd" },
            {"DisassemblySub","DisassemblyAdd"},{ "RDisAssemblySub","RDisAssemblyAdd" },{"VasSub","VasAdd" },{"PickAdd", "PickSub" },{"ShippingAdd", "ShippingSub" },{"ReceiptAdd", "ReceiptSub"},{ "PutawayAdd","PutawaySub" },
            {"TransferAdd","TransferSub"},{"OTransferAdd","OTransferSub" },{"MoveAdd","MoveSub" },{"AssemblyAdd","AssemblySub" },{"RPutawayAdd","RPutawaySub" },
            {"DisassemblyAdd","DisassemblySub" },{ "RDisAssemblyAdd","RDisAssemblySub" },{"VasAdd","VasSub" },{"RPickSub", "RPickAdd" },{"RPickAdd", "RPickSub" }
        };

        public InvService(IWmsWorkContext unity)
        {
            // The context is assigned before InitUnity runs, so that call already sees it.
            _unity = unity;
            InitUnity();
        }

        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return _user;
            }
        }

        public string SSID
        {
            get
            {
                return _ssId;
            }
        }

        /// <summary>
        /// This property is expression-bodied, so each read builds a new list, and a caller that
        /// changes its copy does not affect other callers.
        /// </summary>
        public List<string> PackLevel => new List<string>() { "1", "3", "4" };

        private InvOptions Options
        {
            get
            {
                // Created on first read and kept for the life of the instance.
                if (options == null)
                {
                    options = new InvOptions();
                }
                return options;
            }
        }

        /// <summary>
        /// 获取配置的库存汇总快照字段
        /// </summary>
        private List<string> InvSnapshotSummaryFields
        {
            get
            {
                if (_invSnapshotSummaryFields == null)
                {
                    // Reads setting SYS-10158 through the work context.
                    var res = CacheSysSetting.GetSettingValue(_unity, "SYS-10158", null, false);
                    // An empty or whitespace-only setting leaves the field null. The property then
                    // returns null, and the setting is read again on the next access.
                    if (!string.IsNullOrWhiteSpace(res))
                    {
                        // The split is on commas with no trimming. For example, "Qty,Lot" gives
                        // "Qty" and "Lot", but "Qty, Lot" gives "Qty" and " Lot" with a leading
                        // space.
                        _invSnapshotSummaryFields = res.Split(',').ToList();
                    }
                }
                return _invSnapshotSummaryFields;
            }
        }

        /// <summary>
        /// 查询超保的库存(所有数据，不分页)
        /// </summary>
        public List<vinventory> SearchExipredByDate(DateTime date)
        {
            // Each call creates a new inventory SQL object and returns all matching rows with no
            // paging.
            return SqlFactory.CreateInstance<IInventorySql>(_unity).SearchExipredByDate(date);
        }

        /// <summary>
        /// 查询过期的库存
        /// </summary>
        public List<vinventory> SearchExipredByShelfLifeOTDays(DateTime date)
        {
            // Same delegation as the by-date query, but it calls the shelf-life search.
            return SqlFactory.CreateInstance<IInventorySql>(_unity).SearchExipredByShelfLifeOTDays(date);
        }


        /// <summary>
        /// 查询所有临期以及过期的库存
        /// </summary>
        public List<vinventory> SearchIncomingAndExipredByShelfLifeOTDays(DateTime date)
        {
            // Same delegation again: the date passes through unchanged and the result is not
            // paged.
            return SqlFactory.CreateInstance<IInventorySql>(_unity).SearchIncomingAndExipredByShelfLifeOTDays(date);
        }
    }//end Inv service
}
