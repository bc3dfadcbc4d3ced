/*
 * Zone maintenance: Init takes a zone id, ZoneId and Zone expose it, and Delete takes no id of its
 * own.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.LocationManage;

public interface IZoneProcessService
{
    void Init(string zoneId);
    string ZoneId { get; }
    zone Zone { get; }

    void Create(ZoneEditDTO editDTO);

    void Edit(ZoneEditDTO editDTO);

    void Delete();
}
