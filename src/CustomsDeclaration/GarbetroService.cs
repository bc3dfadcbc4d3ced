/*
 * Saves a SKU's shelf-life settings, volume and weight, and pack details inside one database
 * transaction, and reports the outcome as a Y/N SyncResult instead of throwing. When volume and
 * weight are updated, the new values are also pushed to the configuration API. Pick-task lists for
 * the logged-in user are loaded lazily, and each result is cached on the instance. The owner and
 * SKU keys set by SetOwnerSku drive the cached SkuRule, Sku and Owner lookups. SetPackid has to
 * run before PackDetails is first read, because the cached properties are never reset in this
 * code.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MQ;
using Quantum.FrameWorkCore.QuantumProxy;
using Quantum.FrameWorkCore.SerializationEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.BusLogger;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Cancel;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.UserAuthority;
using SCM.WMS7.Service.Common.UserLisence;
using SCM.WMS7.Service.Common.WaveProcessing.Model;
using SCM.WMS7.Service.Common.WaveProcessing.Strategy;
using SCM.WMS7.Service.Common.WaveProcessing.Strategy.DistributeStrategy;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
	/// <summary>
	///  Garbetro 接口实现类.
	/// </summary>
	public partial class GarbetroService : BaseService, IGarbetroService, IAppService
	{
		#region  [字段]

		/// <summary>
		/// 工作上下文.
		/// </summary>
		private IWmsWorkContext _unity;

		/// <summary>
		/// 仓储.
		/// </summary>
		private CrudRepositoryBase _repo;

		/// <summary>
		/// 工作单元.
		/// </summary>
		private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

		/// <summary>
		/// Cache behind SkuRule, loaded for the current ownerid/skuid on first read.
		/// </summary>
		private sku_rule _skuRule;

		private SCM.WMS7.Model.Models.sku _sku;

		private List<pack_detail> _packDetails;

		/// <summary>
		/// Filter keys read by the SkuRule, Sku and Owner lookups; SetOwnerSku assigns them.
		/// </summary>
		private string ownerid;
		private string skuid;
		/// <summary>
		/// Pack ids that PackDetails loads; when this is null or empty, the SKU's default PACK_ID
		/// is used.
		/// </summary>
		private List<string> packids;

		private DTO_LOGIN_USER_INFO _user;

		private List<string> TaskIds
		{
			get
			{
				// Built once from _currentTasks; if _currentTasks is still null at the first read,
				// an empty list is cached and later reads keep returning it.
				if (this._currentTaskIds == null)
					this._currentTaskIds = this._currentTasks == null ? new List<string>() : this._currentTasks.Select(n => n.TASK_ID).ToList();
				return this._currentTaskIds;
			}
		}
		/// <summary>
		/// 工作单元.
		/// </summary>
		public UnitOfWork<Model.Models.scmwmsContext> UnitOfWork { get { return this._unitofWork; } }

		/// <summary>
		/// 基于工作单元提供的领域处理对象
		/// </summary>
		public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap {
			get
			{
				return this.unitOfWorkWrap;
			}
		}

		/// <summary>
		/// 当前登陆用户.
		/// </summary>
		private string _ssid;

		private List<wave_pick_task> _canPickTaskDatas;
		private List<wave_pick_task_detail> _canPickTaskDetails;
		private List<wave_pick_task_detail> _canBindingTaskDetails;
		private List<wave_pick_task_detail> _allPickTaskDetails;
		private List<wave_pick_task_detail> _wavePickTaskDetailList;
		private wave_pick_task _canPickTaskData;
		private string _nowLoc;
		private bool _IsNextLoc;
		private bool _IsPreLoc;
		private AllocationProcessor _allocationProc;
		private PickProcessor _pickProc;
		private List<inv_lot_loc_lpn_case> _invDatas;
		private List<vinventory> _invReadDatas;
		private WHConfigQueryDTO _whModel;
		private decimal _pickQty;
		private string _taskPickType;
		private bool _isTasking;
		private NextNumGenService _nextNumberGenService;
		private ShippingContainerService _containerService;
		private InvInfoService _invInfoService;
		private string _shippingContainerId;
		private string _cartonNo;
		private InvMoveEditDTO _invMove;
		private List<InvMoveDetailEditDTO> _invMoveDetails;
		private string _toLoc;
		private string _cancelContainerPickToLoc;
		private shipping_container _shippingContainer;
		private ISkuPackService _skuPackService;
		private OutboundCommonMethod _outboundCommonMethod;
		private CacheOwnerInfo _cacheOwnerInfo;
		private List<wave_pick_task_customer_loc_cg> _picklocConvergeDatas;
		private List<wave_pick_task_customer_split> _pickGridPortDatas;
		private bool _isAutoConverge;
		private QueryModel detailCondition;
		private Dictionary<string, decimal> _pickInfo;
		private DistributeService _distributeService;
		private DistributeRuleService _disRuleService;
		private InvMoveService _invMoveService;
		private BaseInfoService _baseService;
		private List<shipping_pick_detail> _pickDetails;
		private ReceivingProcessor _receivingProc;
		private InboundFunction _inboundfunction;
		private bool _IsScanPick;
		private string _invcountDetailType;
		private string _invcountId;
		private inv_count _invCount;
		private List<inv_count_detail> _canInvCountTaskDatas;
		private SysCodeSetting _InvcountStatus;
		private SysCodeSetting _invcountMode;
		private string _invcountTaskId;
		private string _loc;
		private string _skuId;
		private string _ownerId;
		private InvCountScanPara _scanInfo;
		private shipping_container _toShippingContainer;
		private List<ShippingContainerMoveSkuDTO> _splitMergeSkus;
		private string _taskStatus;
		private int? _taskMaxCount;
		private string _taskAssignRuleId;
		private QueryModel _query;
		private bool _isTaskQuery;
		private bool _isAsyncPick;
		private bool _isCheckNowUser;
		private InboundCommonMethod _incommonMethod;
		private OutboundFunction _outboundFunction;
		private bool isUpdateWave;
		private CacheParterData _cacheParterData;
		private int RetryCounter;
		private List<string> _taskIdList;
		private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;
		private List<string> returnInvSqls;
		private QueryModel filterQuery;
		private int batchCount;
		private Dictionary<string, List<wave_pick_task_detail>> allTaskDetails;
		private Dictionary<string, WavePickTaskEditDTO> allTaskMap;
		private List<string> skipPickGroupIds;
		private bool isGetAll;
		private string pickGroup;
		private Func<wave_pick_task_detail, string> pickGroupFunc;
		private Stack<string> pickGroupKeys;
		private string currPickGroupKey;
		private OutboundDataPrepare dataPrepare;
		private List<inv_lot> invLots;
		private List<string> freeLocIds;

		#endregion

		#region [属性]

		private sku_rule SkuRule
		{
			get
			{
				// A null result is not cached, so if GetSkuRule returns null, every later read
				// calls the cache again.
				if (this._skuRule == null)
				{
					this._skuRule = this._cacheOwnerInfo.GetSkuRule(this.ownerid, this.skuid);
				}
				return this._skuRule;
			}
		}

		private Model.Models.sku Sku
		{
			get
			{
				// As with SkuRule, a missing SKU is looked up again on each read; callers like
				// CheckSku rely on this to detect an absent SKU.
				if (this._sku == null)
				{
					this._sku = this._cacheOwnerInfo.GetSku(this.ownerid, this.skuid);
				}
				return this._sku;
			}
		}

		private owner _owner;
		private owner Owner
		{
			get
			{
				// Loaded from the owner cache on first use and kept for the life of the instance.
				if (this._owner == null)
				{
					this._owner = this._cacheOwnerInfo.GetOwner(this.ownerid);
				}
				return this._owner;
			}
		}

		/// <summary>
		/// 商品属性
		/// </summary>
		private List<pack_detail> PackDetails
		{
			get
			{
				if (this._packDetails == null)
				{
					// The fallback dereferences Sku, so the SKU must exist before this runs;
					// CheckSku guarantees that in SaveSkuPackData.
					if (this.packids == null || this.packids.Any() == false)
						this.packids = new List<string>() { this.Sku.PACK_ID };
					// Rows are read untracked, so edits to them are written only through the
					// explicit _repo.Update calls.
					this._packDetails = this._repo.GetByQuery<pack_detail>(q => this.packids.Contains(q.PACK_ID), asNoTracking: true);
				}
				return this._packDetails;
			}
		}

		private List<wave_pick_task> _currentTasks;
		private List<shipping_container> _taskContainers;
		private List<string> _currentTaskIds;
		private Dictionary<string, string> _taskContainerMap;

		/// <summary>
		/// 当前登陆用户.
		/// </summary>
		private DTO_LOGIN_USER_INFO LoginUser
		{
			get
			{
				if (this._user == null)
				{
					// The logged-in user is read from UserContext once, and the instance keeps
					// that value.
					this._user = UserContext.GetLoginUser();
				}
				return this._user;
			}
		}

		/// <summary>
		/// 当前登陆用户.
		/// </summary>
		private string UserSSID
		{
			get
			{
				if (this._ssid == null)
				{
					// The session id is fetched from UserContext once and reused.
					this._ssid = UserContext.GetUserSessionID();
				}
				return this._ssid;
			}
		}
		#endregion
		
		#region 方法实现

		/// <summary>
		/// 激活ownersku,查询环境以当前值为筛选条件.
		/// </summary>
		/// <param name="ownerid">货主.</param>
		/// <param name="skuid">商品.</param>
		private void SetOwnerSku(string ownerid, string skuid = null)
		{
			// Only the keys change; any _sku, _skuRule or _owner loaded for earlier keys stays
			// cached.
			this.ownerid = ownerid;
			this.skuid = skuid;
		}

		/// <summary>
		/// 激活包装,查询环境以当前值为筛选条件.
		/// </summary>
		/// <param name="packids">包装.</param>
		private void SetPackid(params string[] packids)
		{
			// An empty array leaves the previous packids in place, so PackDetails keeps its
			// earlier filter or falls back to the default pack.
			if (packids.Any())
			{
				this.packids = packids.ToList();
			}
		}

		/// <summary>
		/// 检查商品数据.
		/// </summary>
		private void CheckSku()
		{
			// Reading Sku triggers the cache lookup; a missing SKU becomes a BusinessException
			// with a localized message.
			if (this.Sku == null)
			{
				throw new BusinessException(C.R("CustomsDeclaration_000001"));
			}
		}

		/// <summary>
		///  保存商品信息 package信息.
		/// </summary>
		public DTO.Other.SyncResult SaveSkuPackData(DTO.Query.GarbetroSkuPackData skuPackDto, bool isUpdateSkuVolumeWeight)
		{
			// Must come first, because the checks and the SkuRule/Sku reads below all use these
			// keys.
			this.SetOwnerSku(skuPackDto.OWNER_ID, skuPackDto.SKU_ID);

			// The transaction is opened on the unit of work's context, so the repository updates
			// and Commit(true) below run inside it and can be rolled back together.
			var transaction = this._unitofWork.DataContext.Database.BeginTransaction();
			try
			{
				#region 数据检查
				this.CheckSku();
				// Both checks run before any entity is modified, so a failed check only leads to
				// the rollback path and an "N" result.
				this.CheckPackageMaxLimit(skuPackDto.PACK_DETAIL);
				#endregion
				
				//更新存储效期
				if (this.SkuRule != null)
				{
					// A zero in a DTO field means "leave unchanged", so a shelf life cannot be set
					// to 0 here; for example, SHELF_LIFE_DAYS = 0 with SHELF_LIFE_IN_DAYS = 30
					// updates only SHELF_LIFE_IN_DAYS.
					if (skuPackDto.SHELF_LIFE_DAYS != 0)
						this.SkuRule.SHELF_LIFE_DAYS = skuPackDto.SHELF_LIFE_DAYS;
					if (skuPackDto.SHELF_LIFE_IN_DAYS != 0)
						this.SkuRule.SHELF_LIFE_IN_DAYS = skuPackDto.SHELF_LIFE_IN_DAYS;
					if (skuPackDto.SHELF_LIFE_OT_DAYS != 0)
						this.SkuRule.SHELF_LIFE_OT_DAYS = skuPackDto.SHELF_LIFE_OT_DAYS;

					this.AutoFillModelData(this.SkuRule);

					this._repo.Update(this.SkuRule);
				}
				if (isUpdateSkuVolumeWeight)
				{
					// The same zero-means-unchanged rule applies to volume and gross weight.
					if (skuPackDto.SKU_VOLUME != 0)
						this.Sku.VOLUME = skuPackDto.SKU_VOLUME;
					if (skuPackDto.SKU_GROSS_WGT != 0)
						this.Sku.GROSS_WGT = skuPackDto.SKU_GROSS_WGT;

					this.AutoFillModelData(this.Sku);
					this._repo.Update(this.Sku);

					// The remote sync runs inside the try block; if it throws, the local updates
					// are rolled back and the error message is returned.
					SCMConfigrationApiServiceClient client = new SCMConfigrationApiServiceClient(UserContext.GetUserSessionID());

					var result = client.GarbetroSyncBatchItemStandard(new List<Configration.DTO.Query.ItemStandardQueryDTO>()
					{
						new Configration.DTO.Query.ItemStandardQueryDTO()
						{
							// The item key is TTID.PUBLIC.OWNER_ID.SKU_ID; for example, tenant T1,
							// owner O1 and SKU S1 give "T1.PUBLIC.O1.S1". A null weight or volume
							// is sent as 0.
							ItemGID =$"{this.LoginUser.TTID}.PUBLIC.{this.Sku.OWNER_ID}.{this.Sku.SKU_ID}",
							GrossWGT = this.Sku.GROSS_WGT??0,
							Volume = this.Sku.VOLUME??0
						}
					}, true);
				}


				//更新包装件
				if (skuPackDto.PACK_DETAIL != null && skuPackDto.PACK_DETAIL.Any())
				{
					var inPackids = skuPackDto.PACK_DETAIL.Select(s => s.PACK_ID).ToList();
					if (!string.IsNullOrEmpty(skuPackDto.PACK_ID))
						inPackids.Add(skuPackDto.PACK_ID);
					// A detail row with an empty PACK_ID stands for the SKU's default pack, so
					// that pack id is added to the set.
					if (inPackids.Any(string.IsNullOrEmpty))
						inPackids.Add(this.Sku.PACK_ID);
					// Restricts PackDetails to the packs named in the request plus the header
					// PACK_ID and, for rows without a pack, the SKU's default pack; this must
					// happen before PackDetails is first read, because the list is cached after
					// its first load.
					this.SetPackid(inPackids.RemoveNull().Distinct().ToArray());

					// The pack headers get no values from the DTO; each one is only passed through
					// AutoFillModelData and then updated.
					List<pack> packs = this._repo.GetByQuery<pack>(p => inPackids.Contains(p.PACK_ID), asNoTracking: true);
					if (packs != null && packs.Any())
					{
						foreach (var p in packs)
						{
							this.AutoFillModelData(p);
							this._repo.Update(p);
						}
					}

					// This is the first PackDetails read in this call, so it loads exactly the
					// pack ids set just above.
					if (this.PackDetails != null && this.PackDetails.Any())
					{
						foreach (var item in skuPackDto.PACK_DETAIL)
						{
							if (string.IsNullOrEmpty(item.PACK_ID))
							{
								// The request item is modified in place, so the PACK_ID matching
								// and the mapping below both see the default pack.
								item.PACK_ID = this.Sku.PACK_ID;
							}

							// Rows for which DTOValueIsNull reports PACK_ID or PACK_LEVEL as empty
							// are skipped.
							if (!item.DTOValueIsNull<PackDetailEditDTO>("PACK_ID", "PACK_LEVEL"))
							{
								// Existing details are matched on pack id and level, and a row
								// with no match is ignored rather than inserted; for example, P1
								// at level 3 is dropped when P1 has no stored level 3.
								var pack = this.PackDetails.FirstOrDefault(f => f.PACK_ID == item.PACK_ID && f.PACK_LEVEL == item.PACK_LEVEL);
								if (pack != null)
								{
									item.MapData<PackDetailEditDTO, pack_detail>(pack);
									this.AutoFillModelData(pack);
									this._repo.Update(pack);
								}
							}
						}
					}
				}


				// The unit of work is flushed first, then the surrounding database transaction is
				// committed.
				this._unitofWork.Commit(true);
				transaction.Commit();
			}
			catch (Exception err)
			{
				try
				{
					// If the rollback itself fails, that error is only logged at debug level, and
					// the caller still receives the original error.
					transaction.Rollback();
				}
				catch (Exception errRoll)
				{
					LogEx.LogDebug(errRoll.Message);
				}

				// Failures reach the caller as IS_OK "N" with the exception message, not as a
				// thrown exception.
				return new DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG = err.Message };
			}
			finally
			{
				// Runs on both the success and the failure path, after commit or rollback.
				transaction.Dispose();
			}

			return new DTO.Other.SyncResult() { IS_OK = "Y" };
		}

        #endregion

        #region ====== 拣货工作 - DataPrepare ======

        private List<wave_pick_task> CanPickTaskDatas
		{
			get
			{
				// Tasks already assigned to the current user are tried first. Only when there are
				// none, and _isTasking is false, does the code search for unassigned tasks. The
				// result is cached even when it is empty.
				if (this._canPickTaskDatas == null)
				{
					// The default statuses are Provide and Picking. A non-empty _taskStatus
					// narrows the search to that one status, and ProvideOnly is queried as
					// Provide.
					string[] status = new string[] { WaveTaskStatus.Provide, WaveTaskStatus.Picking };
                    if (!string.IsNullOrEmpty(this._taskStatus))
                    {
                        var queryStatus = this._taskStatus;
                        if (this._taskStatus == WaveTaskStatus.ProvideOnly)
                            queryStatus = WaveTaskStatus.Provide;
                        status = new string[] { queryStatus };
                    }

					string replenishmentStatus = ReplenishmentStatus.Conmplete.ToString();

                    var userid =this.LoginUser.UserID;
                    // Selects tasks of the current pick type in the chosen statuses that are
                    // assigned to this user, ordered by TASK_ID.
                    this._canPickTaskDatas = this._repo.GetQueryableByQuery<wave_pick_task>(q => q.PICK_TASK_TYPE == this._taskPickType && status.Contains(q.TASK_STATUS) && q.ASSIGN_BY==userid).OrderBy(o => o.TASK_ID).ToList();

                    if (!string.IsNullOrEmpty(this._taskPickType)) {
                        // For these four batch modes, only assigned tasks with WAVE_PICK_TASK_UDF9
                        // = "Y" are kept; the unassigned fallback below does not apply this
                        // filter.
                        if (this._taskPickType.IsIn(
                            ((int)WavePickTaskMode.CustBatchPick).ToString(),
                            ((int)WavePickTaskMode.CustBatchPlaceOrderPick).ToString(),
                            ((int)WavePickTaskMode.CustBatchShipmentOrderPick).ToString(),
                            ((int)WavePickTaskMode.CIMSOrderBatchPick).ToString()
                            ))
                        {
                            this._canPickTaskDatas = this._canPickTaskDatas.Where(p=>p.WAVE_PICK_TASK_UDF9=="Y").ToList();
                        }
                    }

                    // The fallback runs only when the caller is not already tasking and the user
                    // holds no assigned task.
                    if (!this._isTasking && !this._canPickTaskDatas.Any())
					{
						// Selects unassigned tasks of the same type and statuses whose
						// replenishment status is empty or complete.
						IQueryable<v_wave_pick_task_by_user> tasksQuery = this._repo.GetQueryableByQuery<v_wave_pick_task_by_user>(
							q => q.PICK_TASK_TYPE == this._taskPickType && status.Contains(q.TASK_STATUS)
							&& (string.IsNullOrEmpty(q.REPLENISHMENT_STATUS) || q.REPLENISHMENT_STATUS == replenishmentStatus)
							&& string.IsNullOrEmpty(q.ASSIGN_BY), false);

						List<IQueryable<v_wave_pick_task_by_user>> querys = new List<IQueryable<v_wave_pick_task_by_user>>();
						if (this._isTaskQuery && this._query != null)
						{
							// An optional caller-supplied filter, applied only when _isTaskQuery
							// is set.
							tasksQuery = tasksQuery.Where(this._query);
						}
						if (this.IsUseUserAuth)
						{
							var authService = this._unity.Resolve<UserAuthorityManager>();
							// Restricts the candidates to owners the user is authorized for.
							authService.AddOwnerAuthority();
							tasksQuery = authService.Append(tasksQuery);
						}

						if (this.UserLisenseOption != null)
						{
							var userLisence = this._unity.Resolve<UserLisenseManager>();
							userLisence.NoLocConvert();
							userLisence.Init("PK", "AREA", "ZONE");
							if (this.UserLisenseOption.IsLimitTaskNum != null)
							{
								if (!this.UserLisenseOption.IsLimitTaskNum.Value)
								{
									userLisence.NoLimitTaskNum();
								}
							}
							userLisence.CheckUserLisence();
							userLisence.SetCheckUserAreaAuth();
							userLisence.SetTheyBy("TASK_ID ASC");
							// The license manager can produce several ordered queries; the loop
							// below takes ids from the first one that returns rows.
							querys.AddRange(userLisence.AppendByQuery(tasksQuery));
						}
						else
						{
							querys.Add(tasksQuery.OrderBy(o => o.TASK_ID));
						}

						List<string> taskIds = new List<string>();
						for (int i = 0; i < querys.Count; i++)
						{
							var stQuery = querys[i];
							LogEx.LogInfo("[" + LoginUser.UserID + "][" + LoginUser.UserName + "]获取任务查询SQL," + stQuery.ToString());
							if (this._taskMaxCount != null)
							{
								// With _taskMaxCount set, each query is capped; for example, with
								// a maximum of 5, a first query that returns 0 rows and a second
								// that returns 3 yield those 3 ids.
								stQuery = stQuery.Take(this._taskMaxCount.Value);
								List<v_wave_pick_task_by_user> stTasksQuery = stQuery.ToList();
								LogEx.LogInfo("[" + LoginUser.UserID + "][" + LoginUser.UserName + "]获取任务结果," + JsonConvert.SerializeObject(stTasksQuery));
								if (stTasksQuery.Any())
								{
									taskIds.AddRange(stTasksQuery.Select(s => s.TASK_ID).Distinct().ToList());
									break;
								}
							}
							else
							{
								List<v_wave_pick_task_by_user> stTasksQuery = stQuery.ToList();
								LogEx.LogInfo("[" + LoginUser.UserID + "][" + LoginUser.UserName + "]获取任务结果," + JsonConvert.SerializeObject(stTasksQuery));
								if (stTasksQuery.Any())
								{
									// Without a cap, every id from the first non-empty query is
									// taken; duplicates are harmless because the reload below uses
									// Contains.
									taskIds.AddRange(stTasksQuery.Select(s => s.TASK_ID));
									break;
								}
							}
						}

						// Tasks are reloaded as tracked entities by id. An empty id list produces
						// an empty list, which is cached like any other result.
						this._canPickTaskDatas = this._repo.GetQueryableByQuery<wave_pick_task>(q => taskIds.Contains(q.TASK_ID), false).OrderBy(o => o.TASK_ID).ToList();
					
					}
				}
				return this._canPickTaskDatas;
			}
		}

		private List<wave_pick_task_detail> AllPickTaskDetails
		{
			get
			{
				if (this._allPickTaskDetails == null)
				{
					// _canPickTaskData must already be set; the details are loaded tracked and
					// sorted by PICKED_QTY, so the least-picked lines come first.
					string taskid = this._canPickTaskData.TASK_ID;
					this._allPickTaskDetails = this._repo.GetQueryableByQuery<wave_pick_task_detail>(q => q.TASK_ID == taskid, isNoTracking: false).OrderBy(o => o.PICKED_QTY).ToList();
				}
				return this._allPickTaskDetails;
			}
		}

		private List<wave_pick_task_detail> WavePickTaskDetailList
		{
			get
			{
				if (this._wavePickTaskDetailList == null)
				{
					// Details for the same task, read untracked, so they are separate from the
					// tracked AllPickTaskDetails rows and are cached independently.
					string taskid = this._canPickTaskData.TASK_ID;
					this._wavePickTaskDetailList = this._repo.GetByQuery<wave_pick_task_detail>(q => q.TASK_ID == taskid, asNoTracking: true);
				}
				return this._wavePickTaskDetailList;
			}
		}

	#endregion
	}
}
