/*
 * Declares the WCF service contract the client calls. Do, GetFoo1 and GetFoo2 each appear as a
 * synchronous operation and also as an AsyncPattern Begin/End pair, which WCF binds to the same
 * operation.
 */
using System;
using System.ServiceModel;

namespace Contracts
{
	[ServiceContract]
	internal interface IService
	{
		[OperationContract]
		void Do(Foo foo);

		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginDo(Foo foo, AsyncCallback callback, object asyncState);
		/// <summary>
		/// End methods carry no OperationContract attribute, because WCF pairs each one with its
		/// Begin method by name.
		/// </summary>
		void EndDo(IAsyncResult result);

		[OperationContract]
		Foo GetFoo1();

		[OperationContract(AsyncPattern=true)]
		IAsyncResult BeginGetFoo1(AsyncCallback callback, object asyncState);
		Foo EndGetFoo1(IAsyncResult result);

		[OperationContract]
		Foo GetFoo2(int id);
		
		[OperationContract(AsyncPattern = true)]
		IAsyncResult BeginGetFoo2(int id, AsyncCallback callback, object asyncState);
		Foo EndGetFoo2(IAsyncResult result);

		[OperationContract]
		Foo GetFoo3(int[] id);

		[OperationContract]
		Foo GetFoo4(Foo[] id);

		[OperationContract]
		Foo GetFoo5(Foo foo);
	}
}
