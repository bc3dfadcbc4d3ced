/*
 * Creates, reads, edits and deletes collaborate_share_data rows for quick search. Reads go through
 * the CRUD repository, and writes go through the unit of work and are committed straight away.
 * Edit and Delete first load the row by GUID into the shared shareData field through Init, and
 * CheckExist rejects a missing row. Create and Edit first require the title, data and content to
 * be non-empty. DTOs are mapped onto entities with WmsAutoMapper, and BaseService fills other
 * entity fields before each save.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.QuickSearch.CollaborateShare;

public class CollaborateShareService
{
    private IWmsWorkContext unity;

    private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
    private UnitOfWorkWrap<scmwmsContext> unitOfWork;
    private BaseService baseService;

    /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
    public CollaborateShareService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, BaseService baseService)
        => (this.unity, this.repo, this.unitOfWork, this.baseService) = (unity, repo, unitOfWork, baseService);

    /// <summary>
    /// Set by Init and read by Edit, Delete and CheckExist. It holds whatever the last Init loaded,
    /// so overlapping calls on one instance would share it.
    /// </summary>
    private collaborate_share_data shareData;
    /// <summary>
    /// 查询
    /// </summary>
    /// <param name="searchParameters"></param>
    /// <returns></returns>
    public List<collaborate_share_data> Search(SearchParameters searchParameters)
    {
        // Paging and filtering come from searchParameters, and the resulting page is materialized
        // into a list.
        return repo.GetByPage<collaborate_share_data>(searchParameters).ToList();
    }

    /// <summary>
    /// 获取共享数据
    /// </summary>
    /// <param name="guid"></param>
    /// <returns></returns>
    public collaborate_share_data Get(string guid)
    {
        return repo.GetByID<collaborate_share_data>(guid);
    }
    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="guid"></param>
    public void Init(string guid)
    {
        shareData = Get(guid);
    }

    /// <summary>
    /// 创建协作共享
    /// </summary>
    /// <param name="data"></param>
    public void Create(QuickSearchCollaborateShareDTO data)
    {
        CheckRequired(data);
        var insertData = WmsAutoMapper.Mapper.Map<QuickSearchCollaborateShareDTO, collaborate_share_data>(data);
        // The GUID is always generated here, overwriting any value mapped from the DTO.
        insertData.GUID = CommonMethod.GenerateGUID();
        baseService.AutoFillModelData(insertData);
        unitOfWork.Insert(insertData);
        // Insert and Commit happen together, so each Create is saved on its own.
        unitOfWork.Commit();
    }

    /// <summary>
    /// 编辑协作数据
    /// </summary>
    /// <param name="data"></param>
    public void Edit(QuickSearchCollaborateShareDTO data)
    {
        CheckRequired(data);
        // The DTO's GUID selects the row. A missing row fails at CheckExist before anything is
        // mapped or committed.
        Init(data.GUID);
        CheckExist();
        // Maps onto the loaded entity in place rather than onto a new one; no separate update call
        // is made before Commit.
        WmsAutoMapper.Mapper.Map<QuickSearchCollaborateShareDTO, collaborate_share_data>(data, shareData);
        baseService.AutoFillModelData(shareData);
        unitOfWork.Commit();
    }

    /// <summary>
    /// 删除协作共享数据
    /// </summary>
    /// <param name="guid"></param>
    public void Delete(string guid)
    {
        Init(guid);
        CheckExist();
        // The entity that Init loaded is what gets deleted, so Init must come before this step.
        unitOfWork.Delete(shareData);
        unitOfWork.Commit();
    }

    /// <summary>
    /// Checks run in field order, so only the first empty field is reported.
    /// </summary>
    private void CheckRequired(QuickSearchCollaborateShareDTO data)
    {
        if (string.IsNullOrEmpty(data.COLLABORATE_TITLE))
        {
            throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("COLLABORATE_TITLE")));
        }
        if (string.IsNullOrEmpty(data.COLLABORATE_DATA))
        {
            throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("COLLABORATE_DATA")));
        }
        if (string.IsNullOrEmpty(data.COLLABORATE_CONTENT))
        {
            throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("COLLABORATE_CONTENT")));
        }
    }

    /// <summary>
    /// Guards Edit and Delete after Init; the message is localized through C.R.
    /// </summary>
    private void CheckExist()
    {
        if (shareData == null)
        {
            throw new BusinessException(C.R("数据不存在或已被删除"));
        }
    }
}
