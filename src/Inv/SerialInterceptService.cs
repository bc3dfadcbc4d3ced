/*
 * Keeps serial-number intercept records: it creates, edits, deletes, pages and looks them up, and
 * commits each change through the unit of work. A single current record is shared state, and
 * either SetSerialIntercept overload sets it. Create refuses while a current record is set, and
 * Edit writes onto that record, so a current record must be set before Edit. The intercept-type
 * code setting built in the constructor only supplies the type name for the duplicate message.
 */
using AutoMapper;
using Dapper;
using Quantum.Applications.PackingTypeConversion.DTO.Edit;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Controllers;
using SCM.Contract.Common.ViewModels;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.Inv
{
    public class SerialInterceptService : BaseService, ISerialInterceptService
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SerialInterceptService(Quantum.Framework.IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<Model.Models.scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            // The code setting is built once per service from the intercept-type key; CheckExist
            // uses it to turn INTERCEPT_TYPE_SC into a display name.
            this._serialInterceptType = new SysCodeSetting(SysCodeSetting.SERIAL_INTERCEP_TTYPE, unity);
        }
        //当前序列号拦截
        private serial_intercept _serialIntercept;
        //当前序列号拦截类型
        private SysCodeSetting _serialInterceptType;

        public string Create(SerialInterceptEditDTO serialInterceptModel)
        {
            // Validation runs before the duplicate check, so a blank serial number or type is
            // reported even when a current record is set.
            CheckValid(serialInterceptModel);
            CheckExist();
            serialInterceptModel.GUID = CommonMethod.GenerateGUID();
            // A null or empty STATUS defaults to enabled; any other value the caller gives is kept
            // as is.
            serialInterceptModel.STATUS = string.IsNullOrEmpty(serialInterceptModel.STATUS) ? SerialInterceptStatus.Enable : serialInterceptModel.STATUS;
            serialInterceptModel.IS_SYNC_FLG = "N";//同步标识
            AutoFillModelData(serialInterceptModel);
            // The DTO now holds the new GUID, status and sync flag; it is mapped onto a fresh
            // entity and inserted, and the GUID returned is the one set above.
            _crud.Insert(WmsAutoMapper.Mapper.Map<SerialInterceptEditDTO, serial_intercept>(serialInterceptModel, new serial_intercept()));
            _unitofWork.Commit(true);

            return serialInterceptModel.GUID;
        }

        private void CheckExist()
        {
            // Any non-null current record counts as a duplicate; the message shows its serial
            // number and the name of its intercept type.
            if (_serialIntercept != null)
                throw new BusinessException(string.Format(C.R("Inv_000257"), _serialIntercept.SERIAL_NO, _serialInterceptType.GetDetailName(_serialIntercept.INTERCEPT_TYPE_SC)));
        }

        private void CheckValid(SerialInterceptEditDTO serialInterceptModel)
        {
            if (String.IsNullOrWhiteSpace(serialInterceptModel.SERIAL_NO))
                throw new BusinessException(C.R("CustomsDeclaration_000135"));
            if (String.IsNullOrWhiteSpace(serialInterceptModel.INTERCEPT_TYPE_SC))
                throw new BusinessException(C.R("Inv_000258"));
        }

        public void Delete(List<string> guids)
        {
            // Removes every row whose GUID is in the list; an empty list matches nothing, and
            // GUIDs with no row raise no error.
            _crud.Delete<serial_intercept>(n => guids.Contains(n.GUID));
            _unitofWork.Commit(true);
        }

        public void Edit(SerialInterceptEditDTO serialInterceptModel)
        {
            CheckValid(serialInterceptModel);
            CheckNoExist();
            // Maps the DTO onto the current entity in place; no insert or update call follows,
            // only the commit.
            WmsAutoMapper.Mapper.Map<SerialInterceptEditDTO, serial_intercept>(serialInterceptModel, _serialIntercept);
            AutoFillModelData(_serialIntercept);
            _unitofWork.Commit(true);
        }

        private void CheckNoExist()
        {
            // Edit needs a current record, so it throws when none was set or when
            // SetSerialIntercept(guid) left null behind.
            if (_serialIntercept == null)
                throw new BusinessException(C.R("AssetsManager_000018"));
        }

        public List<serial_intercept> Search(SearchParameters searchParameters)
        {
            return _crud.GetByPage<serial_intercept>(searchParameters).ToList();
        }

        public serial_intercept GetSerialInterceptByGuid(string guid)
        {
            return _crud.GetByID<serial_intercept>(guid);
        }

        public void SetSerialIntercept(serial_intercept serialIntercept)
        {
            // Sets the shared current record that Create and Edit check; passing null clears it so
            // that Create can proceed.
            _serialIntercept = serialIntercept;
        }

        /// <summary>
        /// 设置当前序列号拦截
        /// </summary>
        /// <param name="guid"></param>
        public void SetSerialIntercept(string guid)
        {
            // Loads the record by GUID and makes it current, replacing any previous one.
            _serialIntercept = GetSerialInterceptByGuid(guid);
        }
    }
}
