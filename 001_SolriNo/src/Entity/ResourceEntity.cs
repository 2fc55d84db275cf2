/*
 * Holds a resource's id, file URL, name and target type, all private.
 */
namespace SolriNo.Entity
{
    class ResourceEntity
    {
        private string id;
        private string fileUrl;
        private int targetType;
        private string fileName;
    }
}
