/*
 * Severity levels that Exit maps to Trace calls when it logs.
 */
namespace Enterprise.Spotlight.Web.Source.HttpModule
{
    public enum TraceType : int
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3
    }
}
