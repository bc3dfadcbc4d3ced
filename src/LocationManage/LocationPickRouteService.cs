/*
 * Manages pick routes (货位组), their containers and per-user authorizations. Public save and delete
 * calls run their work inside RetrunSimpleJsonData, which turns an ArgumentException into a
 * failure message and logs any other exception with a transaction ID. InsertOrUpdate and
 * InsertOrUpdateContainer first validate through the matching CheckParameter overload, then insert
 * or update and commit through the unit of work. Import saves every route first and their nested
 * containers afterwards, and collects per-row errors instead of throwing. A second, stateful set
 * of methods needs Init first; UpdateLocation and SetTaskTag then change the loaded entity without
 * committing.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.DynamicLinq;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.LocationManage
{	 
	/// <summary>
    /// 货位组
    /// </summary>
	public class LocationPickRouteService : BaseService, ILocationPickRouteService, IHasUdfSetting
	{
        /// <summary>
        /// Commits what has been staged through _dbContext; the write paths below call Commit once,
        /// after staging all their rows.
        /// </summary>
        private readonly UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private readonly WMSCrudRepository _dbContext;
		private CacheEquipmentManagementData cacheEquipmentManagementData;

        //======缓存用户ID和用户名
        //<货位组ID，<POST用户，用户名称>>
        private static readonly Dictionary<string, Dictionary<string, string>> TemporaryUserInfo = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Guards TemporaryUserInfo, which is static and so shared by every instance.
        /// QueryAuthorization holds the lock around GetUserId and the name lookup, so another
        /// thread cannot clear the cache between the two reads.
        /// </summary>
        private static readonly object TemporaryUserInfoLock = new object();
        /// <summary>
        /// Set only by SetUdf; when it is still null, UpdateUdf leaves the entity's extension
        /// fields alone.
        /// </summary>
        private UDFSettingDTO udf;
        //缓存分拣单位
        private Dictionary<string, string> PackageLevel;
        //缓存容器类型
        private Dictionary<string, string> ContainersType;
        //存在的LocGroup
        private HashSet<string> LocGroups;

	    /// <summary>
	    /// Both fields are set by Init and used by UpdateLocation, SetTaskTag and their error
	    /// messages.
	    /// </summary>
	    private string pickRouteId;
	    private location_pick_route locationPickRoute;
	    /// <summary>
	    /// Null before Init is called, or when Init found no row for the ID.
	    /// </summary>
	    public location_pick_route Order => locationPickRoute;

		
		public LocationPickRouteService(UnitOfWork<Model.Models.scmwmsContext> unitofWork, WMSCrudRepository dbContext
			, CacheEquipmentManagementData cacheEquipmentManagementData
			, Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap
            ) 
        {
            this._unitofWork = unitofWork;
            this._dbContext = dbContext;
			this.cacheEquipmentManagementData = cacheEquipmentManagementData;
			
		}
        #region 保存功能
        public SimpleJsonData Save(LocationPickRouteEditDTO data)
        {
            return RetrunSimpleJsonData(
                () => InsertOrUpdate(data)
                );
        }        
	    
	    /// <summary>
	    /// Example: "3,,5,3" gives the IDs 3 and 5. A non-numeric entry throws FormatException
	    /// before anything is deleted, and the caller sees the unknown-error message with a log ID.
	    /// </summary>
	    public SimpleJsonData Delete(string ids)
        {
            return RetrunSimpleJsonData(() =>
               {
                   if (string.IsNullOrWhiteSpace(ids))
                   {
                       throw new ArgumentException("删除的ID不能为空！");
                   }
                   var deleteIds = Array.ConvertAll(ids.Split(',', StringSplitOptions.RemoveEmptyEntries), x => int.Parse(x)).Distinct();
                   // Only location_pick_route rows are removed by this call.
                   _dbContext.BatchDelete<location_pick_route>(x => deleteIds.Contains(x.ID));
                   _unitofWork.Commit();
               }
                );
        }
	    #endregion
	    #region 保存容器
	    public SimpleJsonData DeleteContainer(string ids)
	    {
	        return RetrunSimpleJsonData(() =>
	           {
	               if (string.IsNullOrWhiteSpace(ids))
	               {
	                   throw new ArgumentException("删除的ID不能为空！");
	               }
	               // Parsed the same way as in Delete, but these are container row IDs, not route
	               // IDs.
	               var deleteIds = Array.ConvertAll(ids.Split(',', StringSplitOptions.RemoveEmptyEntries), x => int.Parse(x)).Distinct();
	               _dbContext.BatchDelete<location_pick_route_container>(x => deleteIds.Contains(x.ID));
	               _unitofWork.Commit();
	           }
	            );
	    }

	    /// <summary>
	    /// The save can turn into an update of the existing main container, or it can be rejected.
	    /// CheckParameter(container) decides which.
	    /// </summary>
	    public SimpleJsonData SaveContainer(LocationPickRouteContainerEditDTO data)
	    {
	        return RetrunSimpleJsonData(
	            () => InsertOrUpdateContainer(data)
	            );
	    }
	    #endregion

	    #region 用户授权配置
	    /// <summary>
	    /// Joins three sources: cached user names for the route, the role service's user-role rows,
	    /// and the authorization table. Each returned role row becomes one DTO. IS_AUTHORIZATION is
	    /// "Y" when an authorization row exists for that user and route.
	    /// </summary>
	    public List<LocationPickRouteAuthorizationQueryDTO> QueryAuthorization(SearchParameters searchParameters, string pickRouteId)
	    {
	        var result  = new List<LocationPickRouteAuthorizationQueryDTO>();
            string[] userId;
            Dictionary<string, string> userNames;
            // GetUserId may clear and rebuild the shared cache, so the call and the read of the
            // inner dictionary must happen under one lock.
            lock (TemporaryUserInfoLock)
            {
                userId = this.GetUserId(pickRouteId);
                userNames = userId == null ? null : TemporaryUserInfo[pickRouteId];
            }
	        // Null means the user service returned no users. The cache is then left empty.
	        if (userId == null)
	        {
	            return result;
	        }
            //缩小范围
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "USER_ID", Method = QueryMethod.In, Value = userId });
            var userWareHouseInfoList = SCMRoleManageClinet.GetInstance().GetUsersRoleByWareHouse(searchParameters);
            if (userWareHouseInfoList == null || !userWareHouseInfoList.Any())
            {
                return result;
            }
            // Narrows the ID list to users the role service actually returned. This keeps the
            // authorization query small.
            userId = userWareHouseInfoList.Select(x => x.USER_ID).ToArray();
	        // The result is only used to test membership, so a user with duplicate authorization
	        // rows still counts once.
	        var auth = this._dbContext.GetByQuery<location_pick_route_authorization>(x => x.PICK_ROUTE_ID == pickRouteId && userId.Contains(x.USER_ID)).Select(x => x.USER_ID) 
	                   ?? new List<string>();
	        var userAuth = new HashSet<string>(auth);
	        foreach (var warehouse in userWareHouseInfoList)
	        {
	            var dto = new LocationPickRouteAuthorizationQueryDTO()
	            {
	                USER_ID = warehouse.USER_ID,
	                USER_NAME = userNames[warehouse.USER_ID],
                    PICK_ROUTE_ID =  pickRouteId,
                    ROLE_ID = warehouse.ROLE_ID,
                     IS_AUTHORIZATION = userAuth.Contains(warehouse.USER_ID) ? "Y" : "N" 
	            };
	            result.Add(dto);
            }
	        return result;
	    }

        /// <summary>
        /// 设置或取消授权
        /// </summary>
        /// <param name="pickRouteId"></param>
        /// <param name="userIds"></param>
        /// <param name="options">1为授权,否则为取消</param>
        /// <returns></returns>
        public SimpleJsonData SetAuthorization(string pickRouteId, string userIds, int options)
        {
            return RetrunSimpleJsonData(() =>
            {
                // Any options value other than 1 becomes 0, so every other number means cancel.
                var userids = CheckParameter(pickRouteId, userIds, ref options);
                if (options == 1)
                {
                    //授权
                    var data = this._dbContext.GetByQuery<location_pick_route_authorization>(x => x.PICK_ROUTE_ID == pickRouteId && userids.Contains(x.USER_ID));
                    if (data != null && data.Any())
                    {
                        var userIdQuery = data.Select(x => x.USER_ID);
                        // Example: a request for u1,u2,u3 where u2 is already authorized inserts
                        // only u1 and u3. Except also removes repeated IDs.
                        userids = userids.Except(userIdQuery)?.ToArray();
                        // Every requested user already has a row, so this returns without
                        // inserting or committing.
                        if (userids == null || !userids.Any())
                        {
                            //不需要操作
                            return;
                        }
                    }
                    List<location_pick_route_authorization> insertData = new List<location_pick_route_authorization>();
                    foreach (var userId in userids)
                    {
                        var add = new location_pick_route_authorization()
                        {
                            PICK_ROUTE_ID = pickRouteId,
                            USER_ID = userId
                        };
                        this.AutoFillModelData(add);
                        insertData.Add(add);
                    }
                    // All new rows go out in one batch insert and one commit. A failure therefore
                    // stores none of them.
                    this._dbContext.BatchInsert(insertData.ToArray());
                    this._unitofWork.Commit();
                }
                else
                {
                    //取消授权
                    this._dbContext.BatchDelete<location_pick_route_authorization>(x => x.PICK_ROUTE_ID == pickRouteId && userids.Contains(x.USER_ID));
                    this._unitofWork.Commit();
                }
            });
        }

        /// <summary>
        /// 检查数据
        /// </summary>
        /// <param name="pickRouteId"></param>
        /// <param name="userIds"></param>
        /// <param name="options">授权操作</param>
        private string[] CheckParameter(string pickRouteId, string userIds, ref int options)
        {
            if (string.IsNullOrWhiteSpace(pickRouteId))
            {
                throw new ArgumentException("货位组ID不能为空！");
            }
            if (string.IsNullOrWhiteSpace(userIds))
            {
                throw new ArgumentException("用户ID不能为空！");
            }
            // A string of only commas, such as ",,", passes the blank check above but splits to
            // nothing. It is rejected here.
            var ids = userIds.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (!ids.Any())
            {
                throw new ArgumentException("用户ID不能为空！");
            }
            options = options == 1 ? 1 : 0;
            return ids;
        }
	    #endregion

	    #region 导入
	    /// <summary>
	    /// Returns one [row, message] pair per failed route or container; an empty list means
	    /// everything was saved. Rows are saved and committed one by one, so rows before a failure
	    /// stay saved.
	    /// </summary>
	    public List<object> Import(List<object> data)
	    {
	        //缓存准或错误消息
	        var dataMessages = new List<object>();
	        var transactionId = LogEx.GetTransactionId();
	        // Loaded once per import and kept in fields, so the CheckParameter overloads do not
	        // reload system codes for each row. They stay set on this instance after the import.
	        PackageLevel = GetSysCodes("PackageLevel");
	        ContainersType = GetSysCodes("ContainersType");
	        //行对象<主键Key，对象>
	        List<LocationPickRouteContainerEditDTO> importContainerData = new List<LocationPickRouteContainerEditDTO>();
	        //行错误信息
	        var dataMessage = new Dictionary<string, LocationPickRouteEditDTO>();
	        foreach (var item in data)
	        {
	            // An item that is not a LocationPickRouteEditDTO becomes null. The exception this
	            // causes lands in the unknown-error branch.
	            var obj = item as LocationPickRouteEditDTO;
	            try
	            {
	                //用于重构LOC_GPOUP时返回错误
	                if (!dataMessage.ContainsKey(obj.PICK_ROUTE_ID))
	                {
	                    // Keeps the first row seen for each route ID. Container errors are
	                    // reported against this row.
	                    dataMessage.Add(obj.PICK_ROUTE_ID, obj);
	                }
	                if (obj.PickRouteContainers != null && obj.PickRouteContainers.Any())
	                {
	                    // Containers are only collected here. They are saved after all routes, so
	                    // a container's route row has been written first when that route saved
	                    // without error.
	                    importContainerData.AddRange(obj.PickRouteContainers);
	                }
	                InsertOrUpdate(obj);
	            }
                //认为业务异常错误
                catch (ArgumentException ex)
	            {
	                dataMessages.Add(new List<object>() { obj, ex.Message });
	            }
                //未知异常
	            catch (Exception ex)
	            {
	                LogEx.LogError(ex);
	                dataMessages.Add(new List<object>() {obj,"未知异常：" + ex.Message + "；日志ID：[" + transactionId + "]" });
                }
	        }
	        //成功导入的话，尝试重构LOC_GROUP
	        if (importContainerData.Any())
	        {
	            // A container is still tried when its route failed. It only saves if a route row
	            // with that ID already exists or CheckParameter passes anyway.
	            foreach (var obj in importContainerData)
	            {
	                try
	                {
	                    InsertOrUpdateContainer(obj);
	                }
	                catch (ArgumentException ex)
	                {
	                    // Errors for a container whose PICK_ROUTE_ID matches no route in this
	                    // batch are dropped from the result.
	                    if (dataMessage.ContainsKey(obj.PICK_ROUTE_ID))
	                    {
	                        dataMessages.Add(new List<object>() { dataMessage[obj.PICK_ROUTE_ID] ,ex.Message});
	                    }
	                }
	                catch (Exception ex)
	                {
	                    LogEx.LogError(ex);
	                    if (dataMessage.ContainsKey(obj.PICK_ROUTE_ID))
	                    {
	                        dataMessages.Add(new List<object>()
	                            {dataMessage[obj.PICK_ROUTE_ID], "未知异常：" + ex.Message + "；日志ID：[" + transactionId + "]"});
	                    }
	                }
	            }
	        }
	       
	        return dataMessages;
	    }
	    #endregion

	    #region BLL     
	   
		 
		/// <summary>
		/// 处理LOC_GROUP
		/// </summary>
		/// <param name="locGroup"></param>
		/// <returns></returns>
	    public SimpleJsonData ProcessLOC_GROUP(string locGroup)
	    {
	        return RetrunSimpleJsonData(() =>
	           {
	               if (string.IsNullOrWhiteSpace(locGroup))
	               {
	                   return;
	               }
	               //尝试初始化
	               if (LocGroups == null)
	               {
	                   // Loaded once per instance from the whole table. After that the set only
	                   // grows with this instance's own inserts, so rows added elsewhere later are
	                   // not seen.
	                   var allLocGroups = this._dbContext.SqlQuery("SELECT PICK_ROUTE_ID FROM location_pick_route");
	                   this.LocGroups = allLocGroups != null && allLocGroups.Any() ? new HashSet<string>(allLocGroups) : new HashSet<string>();
	               }
	               //已存在
	               if (LocGroups.Contains(locGroup))
	               {
	                   return;
	               }
	               //开始插入
	               var data = new location_pick_route()
	               {
	                   PICK_ROUTE_ID = locGroup,
	               };
	               AutoFillModelData(data);
	               this._dbContext.Insert<location_pick_route>(data);
	               this._unitofWork.Commit();
	               // Added only after Commit returns, so a failed insert does not mark the group
	               // as existing.
	               this.LocGroups.Add(locGroup);
	           }
	            );
	    }
	    #endregion

	    #region 组装数据

	    /// <summary>
	    /// Fills each DTO's main container code and description in one query over all listed
	    /// routes. Routes without a main container are left unchanged.
	    /// </summary>
	    public void AssemblyData(List<LocationPickRouteQueryDTO> list)
	    {
	        if (list == null || !list.Any())
	        {
	            return;
	        }
	        var pickRouteIds = list.Select(x => x.PICK_ROUTE_ID);
	        var container = this._dbContext.GetByQuery<location_pick_route_container>(
	            x => pickRouteIds.Contains(x.PICK_ROUTE_ID) && x.IS_MAIN == "Y", true, false);
            if (container == null || !container.Any())
	        {
	            return;
	        }
	        // ToDictionary throws on a duplicate key. This relies on at most one IS_MAIN="Y"
	        // container per route, which CheckParameter(container) enforces when saving.
	        var map = container.ToDictionary(x => x.PICK_ROUTE_ID, x => x);
	        foreach (var dto in list)
	        {
	            if (map.ContainsKey(dto.PICK_ROUTE_ID))
	            {
	                dto.MAIN_CONTAINER_SYS_CODE = map[dto.PICK_ROUTE_ID].CONTAINER_SYS_CODE;
	                dto.MAIN_CONTAINER_SYS_NAME = map[dto.PICK_ROUTE_ID].CONTAINER_DESCRIPTION;
	            }
	        }
	    }
	    #endregion

	    #region 抽取的方法
	    /// <summary>
	    /// 检查解析参数
	    /// </summary>
	    /// <param name="data"></param>
	    /// <returns></returns>
	    private location_pick_route CheckParameter(LocationPickRouteEditDTO data)
        {
            if (data == null)
            {
                throw new ArgumentException("传入的数据不能为空！");
            }
            if (string.IsNullOrWhiteSpace(data.PICK_ROUTE_ID))
            {
                throw new ArgumentException("货位组ID不能为空！");
            }
            
            //检测分拣单位是否正确，这里不进行自动补充
            if (!string.IsNullOrWhiteSpace(data.PACKAGE_LEVEL))
            {
                // Example: "A,,B,A" splits to A, B, A, drops the repeat, and is written back as
                // "A,B". Codes are only checked, not added.
                IEnumerable<string> strings = data.PACKAGE_LEVEL.Split(',', StringSplitOptions.RemoveEmptyEntries);
                //去除重复
                strings = strings.Distinct();
                // Uses the import's cached codes when present; otherwise it queries them on each
                // call.
                var keyValues = PackageLevel ?? GetSysCodes("PackageLevel");
                // Any code not among the active PackageLevel system codes rejects the whole row.
                if (strings.Except(keyValues.Keys).Any())
                {
                    throw new ArgumentException("选择的分拣单位:有不存在于系统代码中");
                }
                //重构去除没用的分拣单位和重复的
                data.PACKAGE_LEVEL =  string.Join(",",strings);
            }

            if (string.IsNullOrWhiteSpace(data.IS_ACTIVE))
            {
                //为自动赋予Y
                data.IS_ACTIVE = "Y";
            }

            return this._dbContext.Get<location_pick_route>(x => x.PICK_ROUTE_ID == data.PICK_ROUTE_ID);
        }
		
		/// <summary>
		/// 检查解析参数
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private location_pick_route_container CheckParameter(LocationPickRouteContainerEditDTO data)
		{
			if (data == null)
			{
				throw new ArgumentException("传入的数据不能为空！".R());
			}
			if (string.IsNullOrWhiteSpace(data.PICK_ROUTE_ID))
			{
				throw new ArgumentException("货位组ID不能为空！".R());
			}
			if (string.IsNullOrWhiteSpace(data.CONTAINER_SYS_CODE))
			{
				throw new ArgumentException("容器代码类型不能为空！".R());
			}
			var containerDescriptions = ContainersType ?? GetSysCodes("ContainersType");
			if (!containerDescriptions.Keys.Contains(data.CONTAINER_SYS_CODE))
			{
				throw new ArgumentException(("容器类型代码:" + data.CONTAINER_SYS_CODE + "不存在!").R());
			}

			// The description is always replaced by the system code's description; whatever the
			// caller sent is overwritten.
			data.CONTAINER_DESCRIPTION = containerDescriptions[data.CONTAINER_SYS_CODE];
            if (string.IsNullOrWhiteSpace(data.IS_MAIN))
            {
                //为自动赋予N
                data.IS_MAIN = "N";
            }
			//主容器检测
			if ("Y".Equals(data.IS_MAIN))
			{
				// Only one main container is allowed per route. Another main with a different code
				// makes this throw.
				var mainData = this._dbContext.Get<location_pick_route_container>(x => x.PICK_ROUTE_ID == data.PICK_ROUTE_ID && "Y".Equals(x.IS_MAIN));
				if (mainData != null)
				{
					if (mainData.CONTAINER_SYS_CODE == data.CONTAINER_SYS_CODE)
					{
						// The same code is already the main container, so that row is returned and
						// the save becomes an update.
						return mainData;
					}
					throw new ArgumentException(("存在主容器：" + mainData.CONTAINER_SYS_CODE + "!").R());
				}
			}

		    // Marking a container as non-main never conflicts, so an existing main can be demoted
		    // here.
		    return this._dbContext.Get<location_pick_route_container>(x => x.PICK_ROUTE_ID == data.PICK_ROUTE_ID && x.CONTAINER_SYS_CODE == data.CONTAINER_SYS_CODE);
		}

		
		/// <summary>
		/// 生成JSon对象进行返回
		///（异常处理代码）
		/// </summary>
		/// <param name="func"></param>
		/// <returns></returns>
		private SimpleJsonData RetrunSimpleJsonData(Action func)
        {
            // Flag stays true unless func throws. ArgumentException messages go back as they are;
            // other exceptions are logged and their message carries the transaction ID.
            var jsonData = new SimpleJsonData() {Flag = true};
            try
            {
                func.Invoke();
            }
            catch (ArgumentException e)
            {
                jsonData.Flag = false;
                jsonData.Msg = e.Message;
            }
            catch (Exception e)
            {
                var transactionId = LogEx.GetTransactionId();
                LogEx.LogError(e);
                jsonData.Flag = false;
                jsonData.Msg = ("未知异常：" + e.Message + "；日志ID：[" + transactionId + "]").R();
            }
            return jsonData;
        }

        /// <summary>
        /// 获取user_id，缓存组装合并嵌套方法
        /// </summary>
        /// <returns></returns>
        private string[] GetUserId(string pickRouteId)
	    {
	        string[] ids;
            // A hit returns the names loaded earlier for this route. A miss loads them again.
            if (TemporaryUserInfo.ContainsKey(pickRouteId))
            {
                ids = TemporaryUserInfo[pickRouteId].Keys.ToArray();
            }
            else
            {
                //清空所有缓存！
                TemporaryUserInfo.Clear();
                var userInfo = UserContext.GetLoginUser();
                // A single page of 99999 is meant to fetch every matching user in one call.
                var searchParameters = new SearchParameters()
                {
                    PageInfo = new PageInfo()
                    {
                        CurrentPage = 1,
                        IsPaging = true,
                        PageSize = 99999
                    }
                };
                // Filters on a fixed UserIdentity value and the login user's TTID. With no login
                // user, TTID is compared with null.
                searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "UserIdentity", Method= QueryMethod.Equal, Value = "30"});
                searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Equal, Value = userInfo?.TTID });
                var users = SCMRoleManageClinet.GetInstance().GetUsers(searchParameters);
                if (users == null || !users.Any())
                {
                    // The cache stays cleared here, so the next call queries the service again.
                    return null;
                }

                // Grouping on ID and name removes exact duplicates. An ID that came back with two
                // different names would still make ToDictionary throw.
                var map = users.GroupBy(x => new {x.UserID, x.UserName}).Select(x => new
                {
                    x.Key.UserID,
                    x.Key.UserName
                }).ToDictionary(x => x.UserID, x=>x.UserName);
                TemporaryUserInfo.Add(pickRouteId, map);
                ids = map.Keys.ToArray();
            }
	        return ids;
	    }

        #endregion

	    private void CheckRelatedEquipmentExist(LocationPickRouteEditDTO data)
	    {
		    if (string.IsNullOrEmpty(data.RELATED_EQUIPMENT_CODE))
		    {
				return;
		    }
		    // The lookup runs on the shared equipment cache after SetActiveOnly. A null result
		    // means the code is reported as missing. A blank code skips the check.
		    cacheEquipmentManagementData.SetActiveOnly();
		    if (cacheEquipmentManagementData.GetEquipment(data.RELATED_EQUIPMENT_CODE) is null)
		    {
                throw new BusinessException(string.Format("{0}[{1}]不存在或已删除".R(), "EQUIPMENT_ID".R(), data.RELATED_EQUIPMENT_CODE));
            }
	    }
		
	    

        /// <summary>
        /// 插入或者更新
        /// </summary>
        private void InsertOrUpdate(LocationPickRouteEditDTO data, bool isCommit = true)
        {
            // Order matters. CheckParameter normalizes PACKAGE_LEVEL and IS_ACTIVE, and the
            // equipment check and SetDefault must run before the DTO is mapped or copied. Any of
            // them can throw before anything is staged.
            var model = CheckParameter(data);
			CheckRelatedEquipmentExist(data);
			SetDefault(data);
			if (model == null)
            {
                model = AutoMapperTool.Map<LocationPickRouteEditDTO, location_pick_route>(data);
                AutoFillModelData(model);
                this._dbContext.Insert(model);
            }
            else
            {
                // On update, AutoFillModelData runs on the DTO, not the entity. Only the fields
                // copied below reach the entity, so PICK_ROUTE_ID and other unlisted columns keep
                // their stored values.
                AutoFillModelData(data);
                model.PICK_ROUTE_NAME = data.PICK_ROUTE_NAME;
                model.PACKAGE_LEVEL = data.PACKAGE_LEVEL;
                model.AREA_ID = data.AREA_ID;
                model.ZONE_ID = data.ZONE_ID;
                model.IS_ACTIVE = data.IS_ACTIVE;
                model.UDF1 = data.UDF1;
                model.UDF2 = data.UDF2;
                model.UDF3 = data.UDF3;
                model.UDF4 = data.UDF4;
                model.UDF5 = data.UDF5;
                model.UPDATED_BY = data.UPDATED_BY;
                model.UPDATED_DATE = DateTime.Now;
                model.PICK_ROUTE_POSITION = data.PICK_ROUTE_POSITION;
                model.LOC_GROUP_WH_STATUS = data.LOC_GROUP_WH_STATUS;
                model.RELATED_EQUIPMENT_CODE = data.RELATED_EQUIPMENT_CODE;
                model.PICK_ROUTE_TYPE = data.PICK_ROUTE_TYPE;
                this._dbContext.Update(model);
            }
            // isCommit defaults to true, and every call in this class uses the default.
            if (isCommit)
            {
                this._unitofWork.Commit();
            }
        }

		/// <summary>
		/// Runs after validation and before mapping, so a new or updated route never has an empty
		/// LOC_GROUP_WH_STATUS.
		/// </summary>
		private void SetDefault(LocationPickRouteEditDTO data)
		{
			if (string.IsNullOrEmpty(data.LOC_GROUP_WH_STATUS))
			{
				data.LOC_GROUP_WH_STATUS = "10";
			}
		}

        /// <summary>
        /// 插入或者更新
        /// </summary>
        private void InsertOrUpdateContainer(LocationPickRouteContainerEditDTO data, bool isCommit = true)
        {
            // When CheckParameter returns an existing row, CONTAINER_SYS_CODE and the description
            // are not copied below. The row keeps its stored code.
            var model = CheckParameter(data);
            if (model == null)
            {
                model = AutoMapperTool.Map<LocationPickRouteContainerEditDTO, location_pick_route_container>(data);
                AutoFillModelData(model);
                this._dbContext.Insert(model);
            }
            else
            {
                // As in InsertOrUpdate, audit filling runs on the DTO. UPDATED_BY then reaches the
                // entity only through the copy below.
                AutoFillModelData(data);
                model.WEIGHT_LIMIT = data.WEIGHT_LIMIT;
                model.VOLUME_LIMIT = data.VOLUME_LIMIT;
                model.IS_MAIN = data.IS_MAIN;
                model.UDF1 = data.UDF1;
                model.UDF2 = data.UDF2;
                model.UDF3 = data.UDF3;
                model.UDF4 = data.UDF4;
                model.UDF5 = data.UDF5;
                model.UPDATED_BY = data.UPDATED_BY;
                model.UPDATED_DATE = DateTime.Now;
                this._dbContext.Update(model);
            }

            if (isCommit)
            {
                this._unitofWork.Commit();
            }
        }

        /// <summary>
        /// 获取系统代码
        /// </summary>
        /// <param name="codeType"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetSysCodes(string codeType)
        {
            // A blank type returns an empty map, so every code check against it fails.
            if (string.IsNullOrWhiteSpace(codeType))
            {
                return new Dictionary<string, string>();
            }
            // Maps active codes of one type, code to Chinese description. If one code has two
            // different active descriptions, ToDictionary throws.
            return this._dbContext.GetByQuery<sys_code_detail>(x => codeType.Equals(x.SYS_CODE_TYPE) && "Y".Equals(x.IS_ACTIVE)).GroupBy(x => new
            {
                x.SYS_CODE,
                x.SYS_CODE_DESCR_CH
            }).Select(x => new
            {
                x.Key.SYS_CODE,
                x.Key.SYS_CODE_DESCR_CH
            }).ToDictionary(x => x.SYS_CODE, x => x.SYS_CODE_DESCR_CH);
        }

		public location_pick_route Get(string pickRouteId)
		{
			return _dbContext.Get<location_pick_route>(p => p.PICK_ROUTE_ID == pickRouteId);
		}

		/// <summary>
		/// Must be called before UpdateLocation or SetTaskTag. An unknown ID leaves
		/// locationPickRoute null, which CheckExist then reports.
		/// </summary>
		public void Init(string pickRouteId)
		{
			this.pickRouteId = pickRouteId;
			this.locationPickRoute = Get(pickRouteId);
		}

		/// <summary>
		/// Changes the in-memory entity only. This method calls neither Update nor Commit.
		/// </summary>
		public void UpdateLocation(ContainerLocation location)
		{
			CheckExist();
			// No change is made, and no audit data is filled, when the status already matches.
			if (locationPickRoute.LOC_GROUP_WH_STATUS == location.OrdinalCode())
            {
				return;
			}

			locationPickRoute.LOC_GROUP_WH_STATUS = location.OrdinalCode();
			AutoFillModelData(locationPickRoute);
		}

		/// <summary>
		/// Claims the route for a task. The tag is required, setting the same tag again does
		/// nothing, and a different tag is refused while one is held. The change is staged with
		/// Update but not committed.
		/// </summary>
		public void SetTaskTag(string taskTag)
		{
			CheckExist();
			CheckTaskTagRequired(taskTag);
			// Example: a route holding "T1" that is asked for "T1" returns here. Asked for "T2",
			// it goes on and CheckTaskTagIsEmpty throws.
			if (locationPickRoute.TASK_TAG == taskTag)
			{
				return;
			}
			CheckTaskTagIsEmpty();
			locationPickRoute.TASK_TAG = taskTag;
			// Extension fields are applied only when SetUdf ran on this instance before this call.
			UpdateUdf();
			AutoFillModelData(locationPickRoute);
			_dbContext.Update(locationPickRoute);
		}

		private void UpdateUdf()
		{
			if (udf is null)
			{
				return;
			}
			locationPickRoute.Extend(udf);
		}

		public void SetUdf(UDFSettingDTO udf)
		{
			this.udf = udf;
		}

		private void CheckTaskTagRequired(string taskTag)
		{
			if (string.IsNullOrEmpty(taskTag))
			{
				throw new BusinessException(string.Format("{0}[{1}]{2}不能为空".R(), "PICK_ROUTE_ID".R(), pickRouteId, "TASK_TAG".R()));
			}
		}

		private void CheckTaskTagIsEmpty()
		{
			if (!string.IsNullOrEmpty(locationPickRoute.TASK_TAG))
			{
				throw new BusinessException(string.Format("{0}[{1}]{2}已被任务占用".R(), "PICK_ROUTE_ID".R(), pickRouteId, "TASK_TAG".R()));
			}
		}

		/// <summary>
		/// Called first by UpdateLocation and SetTaskTag, so neither touches a null entity.
		/// </summary>
		private void CheckExist()
		{
			if (locationPickRoute is null)
			{
				throw new BusinessException(("货位组" + pickRouteId + "不存在或已删除").R());
			}
		}
	}
}
