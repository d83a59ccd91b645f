/*
 * Names the step of an async call, Begin or End.
 */
namespace WcfContrib.Client
{
    public enum AsyncInvokeStage
    {
        Begin,
        End
    }
}
