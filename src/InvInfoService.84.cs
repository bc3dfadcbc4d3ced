/*
 * Holds the inventory service's query templates, its wiring and the lazily loaded state of a stock
 * move. The three SQL templates compute an available quantity per inventory row as INV_QTY minus
 * the ALLOCATED, PICKED, PUTAWAY, HOLD and TAKEUP quantities; for example, 100 − 20 − 10 − 0 − 5 −
 * 5 gives 60. The two grouped templates sum these quantities per owner, SKU, location, LPN, case
 * and lot attributes, and both leave @CONDITIONFIELD@, @CONDITIONWHERE@ and @ORDERBY@ placeholders
 * for callers to substitute. The constructor resolves the repositories and helper services that
 * the rest of the partial class uses. The Process, PrevProcess, Details and Processes properties
 * read rows for the move in _order on first access and cache them, so _order (and _orgStatus for
 * Process) must be set before they are read. Sort reorders in-memory inventory records into the
 * order a database query returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.IService;
using Quantum.Framework.WebApp.Filter.Exceptions;
using Quantum.FrameWorkCore.Models;

using SCM.WMS7.Service.Common.Cache;

using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using System.Data;
using SCM.WMS7.DTO.Enum.OperationTypeEnum;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess;
using SCM.WMS7.Service.Common.Processor.CommonPickingConfirm;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.GrayBox;
using Newtonsoft.Json;
using Quantum.Applications.DataPackage;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 临时静默库存Sql模板
        /// </summary>
        private string countInvSql = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.KEY_LOT,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.VENDOR_ID,VENDOR.VENDOR_NAME,
LOT_ATTR01,LOT_ATTR02,LOT_ATTR03,LOT_ATTR04,LOT_ATTR05,LOT_ATTR06,LOT_ATTR07,LOT_ATTR08,LOT_ATTR09,LOT_ATTR10,LOT_ATTR11,LOT_ATTR12,LOT_ATTR13,LOT_ATTR14,LOT_ATTR15,
    INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY AS AVAILABLE_QTY,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY 
FROM INV_LOT_LOC_LPN_CASE INV_LOT_LOC_LPN_CASE
    LEFT JOIN LOT_ATTRIBUTE LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
    LEFT JOIN SKU SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID 
    AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
    JOIN SKU_RULE ON SKU.OWNER_ID = SKU_RULE.OWNER_ID 
    AND SKU.SKU_ID = SKU_RULE.SKU_ID
    LEFT JOIN LOCATION LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
    LEFT JOIN ZONE ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID 
    LEFT JOIN VENDOR VENDOR ON VENDOR.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
WHERE
    1 = 1 
    AND INV_LOT_LOC_LPN_CASE.INV_QTY > 0 @CONDITIONWHERE@";

        /// <summary>
        /// 临时静默库存Sql(按LP聚合)模板
        /// </summary>
        private string countSql = @"SELECT INV_LOT_LOC_LPN_CASE.*,SKU.SKU_NAME,SKU.SKU_NAME2,SKU.PACK_ID FROM (SELECT OWNER_ID,SKU_OWNER_ID,SKU_ID,LOC,SUM(AVAILABLE_QTY) AS AVAILABLE_QTY,SUM(INV_QTY) AS INV_QTY,SUM(ALLOCATED_QTY) AS ALLOCATED_QTY,SUM(PICKED_QTY) AS PICKED_QTY,                           
            SUM(PUTAWAY_QTY) AS PUTAWAY_QTY,SUM(HOLD_QTY) AS HOLD_QTY,'' AS LOT,'' AS KEY_LOT,'' AS RECEIPT_LINEID,LPN_ID,CASE_ID,EXTERNAL_LOT,PRODUCE_DATE,EXPIRE_DATE,SKU_PROPERTY,VENDOR_ID,VENDOR_NAME,
            LOT_ATTR01,LOT_ATTR02,LOT_ATTR03,LOT_ATTR04,LOT_ATTR05,LOT_ATTR06,LOT_ATTR07,LOT_ATTR08,LOT_ATTR09,LOT_ATTR10,LOT_ATTR11,LOT_ATTR12,LOT_ATTR13,LOT_ATTR14,LOT_ATTR15,FACTORY_CODE,STORAGE_LOCATION               
            FROM (                          
            SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,                            
            INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY AS AVAILABLE_QTY,                            
            INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
            @CONDITIONFIELD@            
            FROM INV_LOT_LOC_LPN_CASE INV_LOT_LOC_LPN_CASE                          
            LEFT JOIN LOT_ATTRIBUTE LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
            LEFT JOIN SKU SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
            JOIN SKU_RULE ON SKU.OWNER_ID = SKU_RULE.OWNER_ID AND SKU.SKU_ID = SKU_RULE.SKU_ID                          
            LEFT JOIN LOCATION LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC                          
            LEFT JOIN ZONE ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
                        LEFT JOIN VENDOR vendor ON vendor.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
            WHERE 1=1 
@CONDITIONWHERE@                            
            ) T1                            
            GROUP BY OWNER_ID,SKU_OWNER_ID,SKU_ID,LOC,LPN_ID,CASE_ID,EXTERNAL_LOT,PRODUCE_DATE,EXPIRE_DATE,RECEIPT_ID,SKU_PROPERTY,VENDOR_ID,VENDOR_NAME,                         
            LOT_ATTR01,LOT_ATTR02,LOT_ATTR03,LOT_ATTR04,LOT_ATTR05,LOT_ATTR06,LOT_ATTR07,LOT_ATTR08,LOT_ATTR09,LOT_ATTR10,LOT_ATTR11,
            LOT_ATTR12,LOT_ATTR13,LOT_ATTR14,LOT_ATTR15,FACTORY_CODE,STORAGE_LOCATION ) INV_LOT_LOC_LPN_CASE
            LEFT JOIN SKU SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
            JOIN SKU_RULE ON SKU.OWNER_ID = SKU_RULE.OWNER_ID AND SKU.SKU_ID = SKU_RULE.SKU_ID                          
            LEFT JOIN LOCATION LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC                          
            LEFT JOIN ZONE ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
            LEFT JOIN LPN LPN ON INV_LOT_LOC_LPN_CASE.LPN_ID=LPN.LPN_ID @ORDERBY@";


        /// <summary>
        /// 临时静默，每周灰度临时存储区库存Sql(按LP聚合)模板
        /// </summary>
        private string grayBoxCountSql = @"SELECT INV_LOT_LOC_LPN_CASE.*,SKU.SKU_NAME,SKU.SKU_NAME2,SKU.PACK_ID FROM (SELECT OWNER_ID,SKU_OWNER_ID,SKU_ID,LOC,SUM(AVAILABLE_QTY) AS AVAILABLE_QTY,SUM(INV_QTY) AS INV_QTY,SUM(ALLOCATED_QTY) AS ALLOCATED_QTY,SUM(PICKED_QTY) AS PICKED_QTY,                           
            SUM(PUTAWAY_QTY) AS PUTAWAY_QTY,SUM(HOLD_QTY) AS HOLD_QTY,'' AS LOT,'' AS KEY_LOT,'' AS RECEIPT_LINEID,LPN_ID,CASE_ID,EXTERNAL_LOT,PRODUCE_DATE,EXPIRE_DATE,SKU_PROPERTY,VENDOR_ID,VENDOR_NAME,
            LOT_ATTR01,LOT_ATTR02,LOT_ATTR03,LOT_ATTR04,LOT_ATTR05,LOT_ATTR06,LOT_ATTR07,LOT_ATTR08,LOT_ATTR09,LOT_ATTR10,LOT_ATTR11,LOT_ATTR12,LOT_ATTR13,LOT_ATTR14,LOT_ATTR15,FACTORY_CODE,STORAGE_LOCATION                 
            FROM (                          
            SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,                            
            INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY AS AVAILABLE_QTY,                            
            INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
            @CONDITIONFIELD@            
            FROM INV_LOT_LOC_LPN_CASE INV_LOT_LOC_LPN_CASE                          
            LEFT JOIN LOT_ATTRIBUTE LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
            LEFT JOIN SKU SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
            INNER JOIN SKU_RULE ON SKU.OWNER_ID = SKU_RULE.OWNER_ID AND SKU.SKU_ID = SKU_RULE.SKU_ID                          
            INNER JOIN LPN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
            INNER JOIN LOCATION LOCATION ON LOCATION.LOC = LPN.PALLET_POSITION
            LEFT JOIN ZONE ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
                        LEFT JOIN VENDOR vendor ON vendor.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
            WHERE 1=1 
@CONDITIONWHERE@                            
            ) T1                            
            GROUP BY OWNER_ID,SKU_OWNER_ID,SKU_ID,LOC,LPN_ID,CASE_ID,EXTERNAL_LOT,PRODUCE_DATE,EXPIRE_DATE,RECEIPT_ID,SKU_PROPERTY,VENDOR_ID,VENDOR_NAME,                         
            LOT_ATTR01,LOT_ATTR02,LOT_ATTR03,LOT_ATTR04,LOT_ATTR05,LOT_ATTR06,LOT_ATTR07,LOT_ATTR08,LOT_ATTR09,LOT_ATTR10,LOT_ATTR11,
            LOT_ATTR12,LOT_ATTR13,LOT_ATTR14,LOT_ATTR15,FACTORY_CODE,STORAGE_LOCATION ) INV_LOT_LOC_LPN_CASE
            LEFT JOIN SKU SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
            INNER JOIN SKU_RULE ON SKU.OWNER_ID = SKU_RULE.OWNER_ID AND SKU.SKU_ID = SKU_RULE.SKU_ID                          
            INNER JOIN LPN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
            INNER JOIN LOCATION LOCATION ON LOCATION.LOC = LPN.PALLET_POSITION                        
            LEFT JOIN ZONE ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID @ORDERBY@";

        //是否解析条码
        private bool isParseBarcode = true;
        /// <summary>
        /// 设置是否自动提交
        /// </summary>
        /// <param name="isAutoCommit"></param>
        public void SetIsCommit(bool isAutoCommit)
        {
            // Only stores the flag. The constructor sets isCommit to true, so callers must call
            // this after construction to turn automatic committing off.
            this.isCommit = isAutoCommit;
        }
        #region Constructor
        /// <summary>
        /// The unit of work passed in is kept as _unitofWork, while _punitOfWork is resolved
        /// separately from the work context, so the class can hold two unit-of-work references.
        /// Sort queries through _punitOfWork.
        /// </summary>
        public InvInfoService(NextNumGenService nextNumGenService,
                           CrudRepository<sys_code_detail> sys_code_detailRepository,
                           CrudRepository<inv_adj> inv_adjRepository,
                           CrudRepository<inv_adj_detail> inv_adj_detailRepository,
                           CrudRepository<inv_adj_status> inv_adj_statusRepository,
                           CrudRepository<inv_count> inv_countRepository,
                           CrudRepository<inv_count_detail> inv_count_detailRepository,
                           CrudRepository<inv_count_status> inv_count_statusRepository,
                           CrudRepository<inv_serial> inv_serialRepository,
                           CrudRepository<vinventory> vinventoryRepository,
                           UnitOfWork<scmwmsContext> punitOfWork, IWmsWorkContext _pubunity)
        {
            _nextNumberGenService = nextNumGenService;
            _sys_code_detailRepository = sys_code_detailRepository;
            _inv_adjRepository = inv_adjRepository;
            _inv_adj_detailRepository = inv_adj_detailRepository;
            _inv_adj_statusRepository = inv_adj_statusRepository;
            _inv_countRepository = inv_countRepository;
            _inv_count_detailRepository = inv_count_detailRepository;
            _inv_count_statusRepository = inv_count_statusRepository;
            _inv_serialRepository = inv_serialRepository;
            _vinventoryRepository = vinventoryRepository;
            // Sort runs its raw SQL through this resolved instance's DataContext, not through the
            // punitOfWork argument.
            _punitOfWork = _pubunity.Resolve<WMSUnitOfWork>();
            pubunity = _pubunity;
            _unity = _pubunity;
            // Builds a MOVE_STATUS code setting once per service instance. The Process getter
            // builds its own instance instead of reusing this one.
            _sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, _pubunity);
            _udfmethod = _pubunity.Resolve<Common.UdfMethod>();
            // Read from the settings cache once, at construction. A change to that setting after
            // this point is not seen by this instance.
            skuPropertyDefaultValue = CacheMethod.GetSysSettingValueInCache(pubunity, "SYS-10127");
            _repo = _pubunity.Resolve<WMSCrudRepository>();
            _cacheOwnerInfo = pubunity.Resolve<CacheOwnerInfo>();
            _invcommonMethod = pubunity.Resolve<InvCommonMethod>();
            _skuPackService = pubunity.Resolve<ISkuPackService>();
            _unitofWork = punitOfWork;
            _operationLogProcessor = _pubunity.Resolve<IOperationLogProcessor>();
            // Automatic commit is the default until SetIsCommit changes it.
            isCommit = true;
        }
        #endregion

        #region Object&DataMembers

        /// <summary>
        /// Picks the move-status row that matches _orgStatus. If no row matches, it falls forward
        /// to the next step in the MOVE_STATUS code order. The result is cached in _process, so
        /// later changes to _orgStatus are not reflected.
        /// </summary>
        protected SCM.WMS7.Model.Models.inv_move_status Process
        {
            get
            {
                if (_process == null)
                {
                    _process = Processes.FirstOrDefault(q => q.STATUS == _orgStatus);
                    if (_process == null)
                    {
                        var detailProcess = new SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.MOVE_STATUS, _unity);
                        var curSysDetail = detailProcess.GetDetail(_orgStatus.ToString());
                        // Finds the code detail with the smallest SEQ_NO greater than the current
                        // one. For example, if the details are SEQ 1→"10", 2→"20", 3→"30" and
                        // _orgStatus is 20, this yields "30". First throws
                        // InvalidOperationException when the current status is already the last
                        // step, and Convert.ToInt32 throws if SYS_CODE is not numeric.
                        int status = Convert.ToInt32(detailProcess.Details.OrderBy(n => n.SEQ_NO).First(n => n.SEQ_NO > curSysDetail.SEQ_NO).SYS_CODE);
                        // Throws if the move has no status row with the derived status.
                        _process = Processes.First(q => q.STATUS == status);
                    }
                }
                return _process;
            }
        }

        /// <summary>
        /// Fetches the login user from the session on the first read and reuses that object for the
        /// rest of the service instance's life.
        /// </summary>
        protected DTO_LOGIN_USER_INFO loginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// The session id of the login user, read next to loginUser.
        /// </summary>
        protected string userssid => UserSession.UserContext.GetUserSessionID();

        /// <summary>
        /// Loads every detail row whose MOVE_ID equals that of _order. This is only correct after
        /// _order is assigned, because reading it earlier dereferences a null _order.
        /// </summary>
        protected List<inv_move_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    // The list is cached. Detail rows added or removed in the database after the
                    // first read are not seen here.
                    _details = _repo.GetByQuery<inv_move_detail>(q => q.MOVE_ID == _order.MOVE_ID);
                }
                return _details;
            }
        }

        /// <summary>
        /// Returns null while the current step is New. Otherwise it returns the step immediately
        /// before Process in SEQ_NO order.
        /// </summary>
        protected inv_move_status PrevProcess
        {
            get
            {
                if (_prevProcess == null && Process.STATUS != InvMoveStatus.New)
                {
                    // Processes is sorted by SEQ_NO ascending, so Last with a smaller SEQ_NO is
                    // the direct predecessor; for SEQ 1, 2, 3 and a current SEQ of 3, this gives
                    // SEQ 2. Last throws if no earlier step exists.
                    _prevProcess = Processes.Last(q => q.SEQ_NO < Process.SEQ_NO);
                }
                return _prevProcess;
            }
        }

        /// <summary>
        /// Holds the move's full status chain, sorted by SEQ_NO ascending. Process and PrevProcess
        /// both rely on this ordering.
        /// </summary>
        protected List<inv_move_status> Processes
        {
            get
            {
                if (_allProcess == null)
                {
                    // The ordering is applied in the query, so the cached list keeps SEQ_NO order
                    // for every later read.
                    _allProcess = _repo.GetQueryableByQuery<inv_move_status>(q => q.ORDER_ID == _order.MOVE_ID).OrderBy(n => n.SEQ_NO).ToList();
                }
                return _allProcess;
            }
        }

        #endregion

        #region 从库存移动

        /// <summary>
        /// 库存移动类变量
        /// </summary>
        protected readonly IWmsWorkContext _unity;
        /// <summary>
        /// The move record that keys Details and Processes through its MOVE_ID. It must be assigned
        /// before those properties are read.
        /// </summary>
        protected inv_move _order;

        /// <summary>
        /// Cache behind Processes; it stays null until Processes is first read.
        /// </summary>
        private List<inv_move_status> _allProcess;

        private readonly SysCodeSetting _sysCode;

        /// <summary>
        /// Resolved from the work context in the constructor and shared by the inventory operations
        /// of this class.
        /// </summary>
        private Inv.InvCommonMethod _invcommonMethod;
        /// <summary>
        /// Cache behind Details.
        /// </summary>
        private List<inv_move_detail> _details;

        /// <summary>
        /// Cache behind Process; it is filled once and not recomputed from _orgStatus afterwards.
        /// </summary>
        private inv_move_status _process;
        /// <summary>
        /// Cache behind PrevProcess; it stays null while the current step is New.
        /// </summary>
        private inv_move_status _prevProcess;
        #endregion

        /// <summary>
        /// Cache behind loginUser.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        private readonly NextNumGenService _nextNumberGenService;
        private readonly CrudRepository<sys_code_detail> _sys_code_detailRepository;
        private readonly CrudRepository<inv_adj> _inv_adjRepository;
        private readonly CrudRepository<inv_adj_detail> _inv_adj_detailRepository;
        private readonly CrudRepository<inv_adj_status> _inv_adj_statusRepository;
        private readonly CrudRepository<inv_serial> _inv_serialRepository;
        public bool _IsClearFrom;
        /// <summary>
        /// The status that Process looks up in the move's status chain, or steps forward from when
        /// that status has no row.
        /// </summary>
        private int _orgStatus;
        private readonly CrudRepository<vinventory> _vinventoryRepository;
        /// <summary>
        /// Resolved WMSUnitOfWork whose database connection Sort uses to run its key query.
        /// </summary>
        private WMSUnitOfWork _punitOfWork;
        /// <summary>
        /// Automatic commit flag, true after construction and changeable through SetIsCommit.
        /// </summary>
        private bool isCommit;
        private Common.UdfMethod _udfmethod;
        private string inventroyByInvcountSql;
        private List<string> secInventroyByInvcountSql;
        /// <summary>
        /// Value of the SYS-10127 system setting, captured once in the constructor.
        /// </summary>
        private string skuPropertyDefaultValue;
        /// <summary>
        /// Owner information cache resolved in the constructor.
        /// </summary>
        private CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// SKU pack service resolved in the constructor.
        /// </summary>
        private ISkuPackService _skuPackService;
        #region 补货相关字段

        /// <summary>
        /// 补货生成的Inv和vInv一一对应关系
        /// </summary>
        private Dictionary<ReplenishmentRenturnInv, vinventory> invMap;

        /// <summary>
        /// 按库位分组的补货单
        /// </summary>
        private List<replenishmentInv> locGroupReplenishmentInvs;

        /// <summary>
        /// 补货确认后续业务
        /// </summary>
        private IConfirmReplenishmentAdditionalProcess replenishmentAdditionalProcess;
        private List<inv_move_pick_detail> invmovePicks;

        #endregion

        #region 盘点

        /// <summary>
        /// 盘点调整操作项
        /// </summary>
        private InvAdjOptions invAdjOptions;
       

        /// <summary>
        /// 库存操作时当前单据锁定时状态
        /// </summary>
        private inv_count_status currentInvCountStatus;
        /// <summary>
        /// 盘点单一个SKU是否允许在盘点多次
        /// </summary>
        private bool isAllowInvCountAfterREC;

        /// <summary>
        /// 盘点相关缓存信息
        /// </summary>
        private CacheInvCountRelatedData cacheInvCountRelatedData;

        #endregion
        /// <summary>
        /// 返回原始查询语句
        /// </summary>
        private string originalInvSql;


        /// <summary>
        /// 自动填充实体数据
        /// </summary>
        /// <param name="oraModel"></param>
        /// <param name="isConvertNull"></param>
        public void AutoFillModelData<T>(T oraModel, bool isConvertNull = true)
        {
            // The false and null arguments are fixed here, and only isConvertNull is forwarded
            // from the caller. The shared fill runs first and the base-class fill runs second, so
            // any field that both set ends with the base-class value.
            CommonMethod.AutoFillModelData(oraModel, pubunity, false, isConvertNull, null);
            base.AutoFillModelData(oraModel);
        }

        #region 库存查询条件拼接

        /// <summary>
        /// 临时存储批次属性
        /// </summary>
        /// <param name="lotAttribute">例如：{"ATTR05":80,"PRODUCE_DATE":50}</param>
        public void SetLotAttribute(LotAttributeApiDTO lotAttribute)
        {
            // Keeps the lot-attribute weights on the instance for later inventory queries. The
            // value stays in place until this is called again.
            _lotAttribute = lotAttribute;
        }

        /// <summary>
        /// [库存查询专用]库存排序
        /// <para>注意：无关库位锁定和库位是否可用</para>
        /// </summary>
        /// <param name="invs">待排序的库存记录</param>
        /// <param name="where"></param>
        /// <param name="sort"></param>
        /// <returns>已排序的库存记录列表</returns>
        public List<vinventory> Sort(List<vinventory> invs, string where, string sort)
        {
            // Reorders the given records into the order the GET_REP_INV_ALL query returns for
            // them. A record whose key the query does not return is dropped from the result.
            var unitOfWork = _punitOfWork;
            // A null or empty list gives a new empty list without touching the database.
            if (invs == null || invs.Count == 0)
            {
                return new List<vinventory>();
            }
            // Only the first record's OWNER_ID and SKU_ID go into the query, so callers pass
            // records of one owner and SKU.
            var firstInv = invs.First();
            // An empty sort adds no ORDER BY, which leaves the row order to the database.
            if (!string.IsNullOrEmpty(sort))
            {
                sort = " ORDER BY " + sort;
            }
            // Limits the query to the LPNs present in the input; duplicate LPNs are collapsed
            // first.
            var lpns = invs.Select(n => n.LPN_ID).Distinct().ToList();
            where = " AND " + SCM.WMS7.Service.Common.Repository.RepositoryCondition.RepositoryConditionUtil.UnionWhere(new List<string>() { where, $"INV_LOT_LOC_LPN_CASE.LPN_ID IN ('{CommonMethod.GetSqlIn(lpns)}')" });
            var sql = DBSql.GetRepInvSql("GET_REP_INV_ALL", unitOfWork.DataContext.Database, null, new[] { firstInv.OWNER_ID, firstInv.SKU_ID, where, sort });
            // Indexes the input by LOT, LOC, LPN_ID and CASE_ID. ToDictionary throws
            // ArgumentException if two input records share all four values.
            var dic = invs.ToDictionary(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID), n => n);
            // Each returned row carries only the four key columns, and these are matched back to
            // the input records below.
            var keys = CommonMethod.GetDataObjectList<InvKey>(unitOfWork.DataContext, sql);
            var result = new List<SCM.WMS7.Model.Models.vinventory>();
            // Walks the query rows in their returned order, so the output follows the database
            // order. For example, with inputs A(LOT1, LOC1, P1) and B(LOT2, LOC1, P1) and returned
            // keys B then A, the result is [B, A].
            foreach (var item in keys)
            {
                var key = CommonMethod.GenerateUniqueKey(item.LOT, item.LOC, item.LPN_ID, item.CASE_ID);
                // Rows that the query returns but that are not in the input are skipped. If the
                // query returns the same key twice, the matching record is added twice.
                if (dic.ContainsKey(key))
                {
                    result.Add(dic[key]);
                }
            }
            return result;
        }

        #endregion

    }
}
