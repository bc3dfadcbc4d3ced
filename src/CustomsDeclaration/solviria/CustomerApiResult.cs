/*
 * Generic response envelope: a status code string, a typed payload and a message text.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{

    public class CustomerApiResult<T>
    {
        public string codeString { get; set; }

        public T DataObject { get; set; }

        public string msgString { get; set; }
    }
}
