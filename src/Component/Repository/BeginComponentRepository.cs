/*
 * Start node with no storage of its own: Create only supplies a fresh GUID for the tree, Delete
 * does nothing, and GetContent returns null.
 */
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Component.Repository
{
    public class BeginComponentRepository : IComponentRepository
    {
        public string Create(string componentContent)
        {
            return CommonMethod.GenerateGUID();
        }

        public void Delete(string componentId)
        {
        }

        public string GetContent(string componentId)
        {
            return null;
        }
    }
}
