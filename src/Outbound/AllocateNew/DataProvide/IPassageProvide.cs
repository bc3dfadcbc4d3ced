/*
 * Exposes Init plus Get and Set for one decimal value.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide;

/// <summary>
/// 通道信息提供器
/// </summary>
public interface IPassageProvide
{
    void Init();

    decimal Get();

    void Set(decimal p);
}
