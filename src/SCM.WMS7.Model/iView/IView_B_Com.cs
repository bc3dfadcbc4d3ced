/*
 * A marker interface that declares no members, so implementing it adds no code.
 */
namespace SCM.WMS7.Model.iView
{
    public interface IView_B_Com
    {
    }
}
