/*
 * Log severity levels, numbered from Debug at zero up to Error.
 */
namespace SolriNo
{
    public  enum  CalvilorLogLevel
    {
        Debug= 0,
        Info,
        Warn,
        Error,
    }
}
