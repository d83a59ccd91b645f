/*
 * Reports service errors by printing the exception's full type name in red to the console, and
 * asks for NoBody message access.
 */
using System;
using WcfContrib.Errors;

namespace WcfContrib.Showcase.Service
{
    /// <summary>
    /// Custom error handler.
    /// Writes errors to the console.
    /// </summary>
    class MyErrorHandler : IErrorContextHandler
    {
        #region Implementing IErrorHandler

         public void HandleError(Exception error, ActivationErrorContext errorContext)
        {
            Helpers.WriteLine(ConsoleColor.Red, "MyErrorHandler.HandleError:");
            // Only the exception's type name goes into the output, not its message text or the
            // error context.
            Helpers.WriteLine(ConsoleColor.Red, "Error occured! ({0}) I can access the error context to get more information",
                error.GetType().FullName);
        }
        #region Implementing IErrorContextHandler
        public WcfContrib.Extensions.MessageAccessMode RequiredMessageAccess
        {
            // NoBody is enough here because HandleError reads nothing from the message.
            get { return WcfContrib.Extensions.MessageAccessMode.NoBody; }
        }
        #endregion
        #endregion
    }
}
