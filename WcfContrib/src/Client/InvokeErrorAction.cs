/*
 * Lists None, Throw and Suppress as choices for an invoke error.
 */
namespace WcfContrib.Client
{
    public enum InvokeErrorAction
    {
        None,
        Throw,
        Suppress
    }
}
