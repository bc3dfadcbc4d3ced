/*
 * Exposes a nullable StartDate, so null is a value that callers must handle.
 */
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.UserOperationSetting
{
    public interface IUserSettingManage
    {
        DateTime? StartDate { get; }
    }
}
