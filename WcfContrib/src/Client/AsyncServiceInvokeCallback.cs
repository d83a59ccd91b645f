using System;

namespace WcfContrib.Client
{
    /// <summary>
    /// The callback for a <see cref="ProxyFactory{TService}"/> to call when it's
    /// performing asynchronous call to the service
    /// </summary>
    /// <param name="result">The result of the operation</param>
    /// <param name="exception">The exception if the operation didn't succeed</param>
    /// <param name="exceptionStage">
    /// The stage where the exception origins. Will be <c>null</c> if 
    /// <paramref name="exception"/> is also <c>null</c>.
    /// </param>
    /// <param name="asyncState">
    /// The state you've passed to <see cref="ProxyFactory{TService}.InvokeAsync"/>
    /// </param>
    public delegate void AsyncServiceInvokeCallback(object result, Exception exception, AsyncInvokeStage? exceptionStage, object asyncState);
}
