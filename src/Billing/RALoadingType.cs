/*
 * Defines three integer-valued loading modes: None, EachLine and All.
 */
namespace Billing
{
    public enum RALoadingType
    {
        None = 0,
        EachLine = 1,
        All = 2
    }
}
