/*
 * Maintains the local equipment_gps records that tie GPS handheld devices to a storage level, and
 * keeps the matching devices in the remote mobile service flagged as bound or unbound to a
 * warehouse. Each write path first changes the local table through the CRUD repository and commits
 * the unit of work. It then queries the mobile service for the affected devices and pushes back
 * their IS_BIND_WH flag: Y after a save or import, N after a delete. SearchGpsParameters builds
 * the paged search that callers extend with conditions before sending it. The import checks rows
 * one by one, collects failures instead of throwing, and commits each accepted row on its own.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.MappingWms;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork.IService;
using SCM.Mobile.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Single saves and deletes use the injected repository and unit of work, while the import
    /// resolves its own instances from the container.
    /// </summary>
    public class EquipmentGpsService : BaseService, SCM.WMS7.Service.IService.IEquipmentGpsService
    {

        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Each write method follows its changes through _crud with a call to _unitofWork.Commit.
        /// </summary>
        private CrudRepositoryBase _crud;
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        private NextNumGenService _nextNumberGenService;
        /// <summary>
        /// Work context handed to CommonMethod.AutoFillModelData when common entity fields are
        /// filled.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;

        public EquipmentGpsService(BaseDataServiceEx baseDataEx,
            CrudRepositoryBase crud,
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork,
            NextNumGenService nextNumberGenService, Quantum.Framework.IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitOfWork;
            this._nextNumberGenService = nextNumberGenService;
            this._unity = unity;
        }



        /// <summary>
        /// Fills common fields in two passes: CommonMethod with the work context first, then the
        /// base service. Where both passes set the same field, the base pass runs last.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 删除设备信息
        /// </summary>
        /// <param name="keylist"></param>
        /// <returns></returns>
        public string DeleteGpsByGuId(List<string> keylist)
        {
            // Only records whose GUID is in keylist are loaded, so unknown keys are ignored and an
            // empty list deletes nothing.
            var entitys = _crud.GetByQuery<SCM.WMS7.Model.Models.equipment_gps>(s => keylist.Contains(s.GUID)).ToList();

            foreach (var item in entitys)
            {

                _crud.Delete(item);
            }
            // Deletion is committed before the remote call, so a failure in the mobile service
            // leaves the local rows already removed.
            _unitofWork.Commit();

            // Devices are matched on the mobile side by GPS_GID, not by the local GUID. Distinct
            // avoids repeating an id when several deleted rows share one.
            var mobileGpsIds = entitys.Select(s => s.GPS_GID).Distinct().ToList();
            // 删除+修改仓库绑定状态
            var seachParameter = SearchGpsParameters();

            seachParameter.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "GPS_GID",
                Method = QueryMethod.IN,
                Value = mobileGpsIds.ToArray()
            });

            // Marks every matched device as no longer bound (N). The method returns an empty
            // string however many rows were deleted.
            UpdateGpsIsbindWh("N",seachParameter);

            return "";
        }
        /// <summary>
        /// 获取设备编辑实体
        /// </summary>
        /// <param name="gpsGuid"></param>
        /// <returns></returns>
        public EquipmentGpsEditDTO GetGpsEditDTOById(string gpsGuid)
        {
            // Loads the record by key and projects it onto the edit DTO through BaseDataServiceEx.
            var result = _baseDataEx.GetEditModel<SCM.WMS7.Model.Models.equipment_gps, SCM.WMS7.DTO.Edit.EquipmentGpsEditDTO>(gpsGuid);
            return result;
        }
        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns></returns>
        public List<EquipmentGpsQueryDTO> GetGpsQueryDTOByParam(SearchParameters seachParameters)
        {
            // Filtering, paging and projection to the query DTO are all driven by the caller's
            // search parameters.
            return _baseDataEx.GetQueryModeList<SCM.WMS7.Model.Models.equipment_gps, SCM.WMS7.DTO.Query.EquipmentGpsQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 保存设备信息
        /// </summary>
        /// <param name="gpsEqu"></param>
        /// <returns></returns>
        public string SaveGps(EquipmentGpsEditDTO gpsEqu)
        {
            string entityId = string.Empty;

            try
            {
                SCM.WMS7.Model.Models.equipment_gps entity = new SCM.WMS7.Model.Models.equipment_gps();

                // This is an upsert keyed on GPS_GID: an existing record with the same GPS_GID is
                // updated in place, even if the DTO carries a different GUID.
                var oldEquEntity = _crud.GetByQuery<SCM.WMS7.Model.Models.equipment_gps>(s => s.GPS_GID == gpsEqu.GPS_GID).FirstOrDefault();
                if (oldEquEntity != null)
                {
                    entity = oldEquEntity;
                    // Copying the stored GUID onto the DTO before mapping stops the mapper from
                    // replacing the entity key with whatever the caller sent.
                    gpsEqu.GUID = oldEquEntity.GUID;
                    WmsAutoMapper.Mapper.Map(gpsEqu, entity);
                    AutoFillModelData(entity);
                    _crud.Update(entity);
                    entityId = entity.GUID;
                    
                }
                else
                {
                    // Format N gives 32 hex digits without hyphens, the same form the import uses
                    // for new keys.
                    gpsEqu.GUID = Guid.NewGuid().ToString("N");

                    WmsAutoMapper.Mapper.Map(gpsEqu, entity);
                    AutoFillModelData(entity);
                    _crud.Insert(entity);
                    entityId = entity.GUID;
                }

                // Commits the insert or update before the remote flag change. If the mobile call
                // then throws, the record stays saved but the caller still receives an exception.
                _unitofWork.Commit();


                // 删除+修改仓库绑定状态
                var seachParameter = SearchGpsParameters();

                // Matches the device by its GPS_GID. No Method is set here, unlike the delete
                // path, which uses IN.
                seachParameter.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "GPS_GID",
                    Value = gpsEqu.GPS_GID
                });

                UpdateGpsIsbindWh("Y", seachParameter);
                
               

            }
            catch (Exception ex)
            {
                // Any failure, including one from the remote call, is rethrown as a
                // BusinessException carrying only the original message text.
                throw new BusinessException(ex.Message.ToString());
            }


            return entityId;
        }

        /// <summary>
        /// Fetches the devices matching the search from the mobile service, sets IS_BIND_WH on
        /// each, and sends the whole list back in one update. When the query returns null or
        /// nothing, no update call is made.
        /// </summary>
        private static void UpdateGpsIsbindWh(string isBindWh, SearchParameters searchParameter)
        {
            var GPSResult = SCMMobileClinet.GetInstance().GetGPSEquipmentByQueryList(searchParameter);
            if (GPSResult != null && GPSResult.Count > 0)
            {
                GPSResult.ForEach(s =>
                {
                    s.IS_BIND_WH = isBindWh;
                });
                SCMMobileClinet.GetInstance().UpdateGPSEquipmentByGid(GPSResult);
            }

        }

        /// <summary>
        /// Each call builds fresh parameters, because callers add conditions to QueryModel.Items
        /// and a shared instance would pile them up. It asks for page 1 with a page size of 9999,
        /// so matches beyond that count are neither fetched nor updated.
        /// </summary>
        private static SearchParameters SearchGpsParameters()
        {
            return new SearchParameters()
            {
                PageInfo
                = new PageInfo()
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 9999,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = 10
                }
            };
        }

        /// <summary>
        /// 导入设备信息
        /// </summary>
        /// <param name="items"></param>
        /// <returns>失败原因</returns>
        public List<object> ImportEquipmentGps(List<EquipmentGpsImportDTO> items)
        {
            // Dependencies come from the container here instead of the injected fields, so the
            // import uses whatever repository, unit of work and warehouse configuration the
            // container returns.
            var userInfo = Utility.GetLoginUser();
            var unity = UnityTool.GetUnityContainer();

            var crudRepositoryBase = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var wHConfigQueryDTO = unity.Resolve<WHConfigQueryDTO>();


            List<object> rtnFailInfoDr = new List<object>();
            if (items != null && items.Count > 0)
            {
                // The GPS_ID values from all rows drive one batch lookup of existing local records
                // and one remote device query, instead of a query per row.
                var gpsid = items.Select(n => n.GPS_ID).ToArray();
                SCM.WMS7.Model.Models.equipment_gps equEntity = null;
                var equList = crudRepositoryBase.GetByQuery<SCM.WMS7.Model.Models.equipment_gps>(n => gpsid.Contains(n.GPS_ID)).ToList();

                //手持
                var seachParameter = SearchGpsParameters();
                seachParameter.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "GPS_ID",
                    Method = QueryMethod.IN,
                    Value = gpsid
                });

                // Remote devices are limited to the logged-in user's TTID, so a GPS_ID under
                // another TTID is reported as not found further down.
                seachParameter.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "TTID",
                    Method = QueryMethod.Equal,
                    Value = userInfo.TTID
                });

                var GPSResult = SCMMobileClinet.GetInstance().GetGPSEquipmentByQueryList(seachParameter);
                // Zone and location names are collected only from rows whose level is exactly STA
                // or LOC, then loaded with one query each. Each list stays null when no row needs
                // it.
                List<string> zoneIds = items.Where(s => s.STORAGE_LEVEL == "STA").Select(s => s.LEVEL_NAME).Distinct().ToList();
                List<string> locIds = items.Where(s => s.STORAGE_LEVEL == "LOC").Select(s => s.LEVEL_NAME).Distinct().ToList();


                List<zone> zonelist = null;
                List<location> locationlist = null;

                if (zoneIds != null && zoneIds.Count > 0)
                {
                    zonelist = crudRepositoryBase.GetByIDs<zone>(s => s.ZONE_ID, zoneIds).ToList();
                }
                if (locIds != null && locIds.Count > 0)
                {
                    locationlist = crudRepositoryBase.GetByIDs<location>(s => s.LOC, locIds).ToList();
                }
                // Each row is checked in a fixed order and stops at its first failure. A failure
                // is recorded as a two-element list of the row and its message, and the loop moves
                // on.
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];

                    try
                    {
                        if (string.IsNullOrEmpty(item.STORAGE_LEVEL))
                        {
                            rtnFailInfoDr.Add(new List<object>() { item, R("AssetsManager_000005") }
                               );
                            continue;
                        }

                        Dictionary<string, string> checkStorageLevel = new Dictionary<string, string>();
                        checkStorageLevel.Add("STA", R("AssetsManager_000006"));
                        checkStorageLevel.Add("LOC", R("AssetsManager_000007"));
                        checkStorageLevel.Add("WH", R("仓库"));

                        // Accepted levels are STA, LOC and WH, compared after trimming. Only the
                        // dictionary's keys are consulted here.
                        if (!string.IsNullOrEmpty(item.STORAGE_LEVEL) && !checkStorageLevel.ContainsKey(item.STORAGE_LEVEL.Trim())
                            )
                        {
                            rtnFailInfoDr.Add(new List<object>() { item, R("AssetsManager_000008") }
                                );

                            continue;
                        }
                        if (string.IsNullOrEmpty(item.LEVEL_NAME))
                        {
                            rtnFailInfoDr.Add(new List<object>() { item, R("AssetsManager_000009") }
                                );
                            continue;
                        }
                        if (string.IsNullOrEmpty(item.GPS_ID))
                        {
                            rtnFailInfoDr.Add(new List<object>() { item, R("AssetsManager_000010") }
                                );
                            continue;
                        }
                        // An STA row needs a loaded zone whose ZONE_ID equals the trimmed
                        // LEVEL_NAME. If no zones were loaded at all, the row fails with the same
                        // message.
                        if (item.STORAGE_LEVEL.Trim() == "STA")
                        {
                            if (zonelist != null && zonelist.Count > 0)
                            {
                                var zoneEntity = zonelist.Where(s => s.ZONE_ID == item.LEVEL_NAME.Trim()).FirstOrDefault();
                                if (zoneEntity == null)
                                {
                                    rtnFailInfoDr.Add(new List<object>() { item, string.Format(R("AssetsManager_000011"),item.LEVEL_NAME)}
                               );
                                    continue;
                                }
                            }
                            else
                            {
                                rtnFailInfoDr.Add(new List<object>() { item, string.Format(R("AssetsManager_000011"), item.LEVEL_NAME) }
                              );
                                continue;
                            }


                        }

                        // LOC rows follow the same rule, checked against location.LOC.
                        if (item.STORAGE_LEVEL.Trim() == "LOC")
                        {
                            if (locationlist != null && locationlist.Count > 0)
                            {
                                var locationEntity = locationlist.Where(s => s.LOC == item.LEVEL_NAME.Trim()).FirstOrDefault();
                                if (locationEntity == null)
                                {
                                    rtnFailInfoDr.Add(new List<object>() { item, string.Format(R("AssetsManager_000011"), item.LEVEL_NAME) }
                               );
                                    continue;
                                }
                            }
                            else
                            {
                                rtnFailInfoDr.Add(new List<object>() { item, string.Format(R("AssetsManager_000011"), item.LEVEL_NAME) }
                               );
                                continue;
                            }
                        }
                        if (item.STORAGE_LEVEL.Trim() == "WH")
                        {
                            // A WH row must name the warehouse from the resolved configuration, so
                            // any other warehouse id fails the row.
                            if (item.LEVEL_NAME.Trim() != wHConfigQueryDTO.WH_ID)
                            {
                                rtnFailInfoDr.Add(new List<object>() { item, "层级名称与当前仓库不匹配" }
                                  );
                                continue;
                            }
                        }

                        // Field-level rules on the DTO run last. All their errors are joined with
                        // commas into one message, each prefixed by what R returns for its field
                        // name.
                        var checkResult = item.ToValidate();
                        if (!checkResult.IsValid)
                        {
                            rtnFailInfoDr.Add(new List<object>() { item, string.Join(",", checkResult.Validators.Select(s => R(s.Field) + s.ErrorMessage).ToArray()) }
                         );

                            continue;
                        }



                        // equList was loaded once before the loop. An entity inserted for an
                        // earlier row is added to it, so a later row with the same GPS_ID takes
                        // the update branch.
                        equEntity = equList.FirstOrDefault(n => n.GPS_ID == item.GPS_ID);

                        #region 验证手持
                        GPSEquipmentQueryDTO equResult = null;

                        if (GPSResult != null && GPSResult.Count > 0)
                        {
                            equResult = GPSResult.Where(s => s.GPS_ID == item.GPS_ID).FirstOrDefault();
                        }
                        // A row whose GPS_ID is missing from the remote devices fetched above
                        // fails, even when a local record for it already exists.
                        if (equResult == null)
                        {
                            rtnFailInfoDr.Add(new List<object>() { item, string.Format(R("AssetsManager_000012"),item.GPS_ID) }
                    );

                            continue;
                        }

                        #endregion



                        if (equEntity == null)
                        {
                            var isBindWh = equResult.IS_BIND_WH;
                            // Only new records check the remote bind flag. A device already marked
                            // Y, in any letter case, is refused, while a row updating an existing
                            // record proceeds whatever the flag.
                            if (!string.IsNullOrEmpty(isBindWh) && isBindWh.ToUpper() == "Y")
                            {
                                rtnFailInfoDr.Add(new List<object>() { item, string.Format(R("AssetsManager_000013"), item.GPS_ID) }
                                );

                                continue;
                            }

                            #region 插入
                            equEntity = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.equipment_gps>(item);
                            equEntity.GUID = Guid.NewGuid().ToString("N");
                            // For example, TTID T1, domain name D and GPS_ID A01 give GPS_GID
                            // T1.D.A01, the key SaveGps and the delete path use to match devices.
                            equEntity.GPS_GID = $"{userInfo.TTID}.{userInfo.DomainName}.{item.GPS_ID}";

                            // A blank name falls back to the name the mobile service holds for the
                            // device.
                            if (string.IsNullOrEmpty(equEntity.GPS_NAME))
                            {
                                equEntity.GPS_NAME = equResult.GPS_NAME;
                            }

                            CommonMethod.AutoFillModelData(equEntity, unity, true);
                            crudRepositoryBase.Insert(equEntity);
                            equList.Add(equEntity);
                            #endregion
                        }
                        else
                        {
                            // Existing records are mapped in place onto the loaded entity, and no
                            // explicit Update call is made here, unlike in SaveGps.
                            WmsAutoMapper.Mapper.Map(item, equEntity);

                            if (string.IsNullOrEmpty(equEntity.GPS_NAME))
                            {
                                equEntity.GPS_NAME = equResult.GPS_NAME;
                            }
                        }
                        CommonMethod.AutoFillModelData(equEntity, unity, true);
                        // Because each row is committed separately, earlier accepted rows stay
                        // saved even if a later row fails or throws.
                        unitOfWork.Commit();

                        // 删除+修改仓库绑定状态
                        var seachParameter2 = SearchGpsParameters();

                        // The remote flag is set by GPS_ID within the user's TTID, not by GPS_GID
                        // as in SaveGps.
                        seachParameter2.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "GPS_ID",
                            Value = item.GPS_ID
                        });

                        seachParameter2.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "TTID",
                            Method = QueryMethod.Equal,
                            Value = userInfo.TTID
                        });

                        UpdateGpsIsbindWh("Y", seachParameter2);
                    }
                    catch (Exception ex)
                    {

                        // Any exception, whether from mapping, the commit or the remote call,
                        // becomes a failure entry for that row, and rows already committed stay in
                        // place.
                        rtnFailInfoDr.Add(new List<object>() { item, ex.Message });
                    }

                }
            }

            // The list is empty when every row succeeded or when items was null or empty.
            return rtnFailInfoDr;
        }
    }
}
