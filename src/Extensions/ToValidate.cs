/*
 * Declares the class ToValidate, which has no members, in the Extensions namespace.
 */
namespace SCM.WMS7.Service.Extensions
{
    public class ToValidate
    {
    }
}
