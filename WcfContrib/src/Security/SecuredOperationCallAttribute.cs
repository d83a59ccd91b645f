/*
 * Base attribute for operation-call checks: Execute asks CanExecute, which permits every call
 * unless overridden, and throws the fault from GetUnauthorizedException when it refuses.
 */
namespace WcfContrib.Security
{
	using System;
	using Exceptions;
	using Extensions;

	[AttributeUsage(AttributeTargets.Method)]
	public abstract class SecuredOperationCallAttribute : OperationCallActionAttribute
	{
		protected virtual Exception GetUnauthorizedException()
		{
			return FaultExceptionBase.CreateAccessDeniedFault();
		}

		protected virtual bool CanExecute(string operationName, object[] inputs)
		{
			return true;
		}

		protected override void Execute(string operationName, object[] inputs, object context)
		{
			if (!CanExecute(operationName, inputs))
			{
				throw GetUnauthorizedException();
			}
		}
	}
}
