/*
 * Plain data holder for an exported model's metadata; the version and removed fields are nullable,
 * so they may be absent.
 */
namespace SolriNo.Entity
{
    class ExportModelVo
    {
        public string id;
        public string alias;
        public int? modelVersion;
        public string modifyTime;
        public int? removed;
        public string removeTime;
        public string createTime;
        public string createBy;
    }
}
