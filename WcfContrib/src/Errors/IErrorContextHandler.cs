using System;
using WcfContrib.Extensions;

namespace WcfContrib.Errors
{
    /// <summary>
    /// Handles the errors of hosted services; listed in the configuration's extensions.
    /// </summary>
    public interface IErrorContextHandler
    {
        void HandleError(Exception error, ActivationErrorContext errorContext);
        MessageAccessMode RequiredMessageAccess { get; }
    }
}
