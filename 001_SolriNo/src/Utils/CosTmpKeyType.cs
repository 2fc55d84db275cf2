/*
 * Chooses which set of temporary COS keys to use; Resources is zero.
 */
namespace SolriNo.Utils
{
    public enum CosTmpKeyType
    {
        Resources = default,//资源
        Data
    }
}
