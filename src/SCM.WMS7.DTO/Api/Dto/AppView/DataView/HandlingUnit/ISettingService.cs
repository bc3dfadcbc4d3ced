/*
 * Declares an interface with no members.
 */
namespace SCM.WMS7.DTO.Api.Dto.AppView.DataView.HandlingUnit
{
    public interface ISettingService
    {
    }
}
