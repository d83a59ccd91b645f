/*
 * A console test client that calls the service through MyClient, which wraps ClientChannel. Main
 * loads the channel runtime and creates one client. Each key press then runs TestClientCall, and
 * Enter ends the loop. TestClientCall starts four asynchronous calls that all report to
 * OnOperationComplete, then makes one blocking GetFoo1 call. Helpers writes coloured console
 * output and restores the previous colour afterwards.
 */
using System;
using System.Linq;
using Contracts;
using WcfContrib.Client;

namespace WcfContrib.Test.Client
{
	using System.Reflection;
	using System.ServiceModel;
	using System.Threading;

	internal class Program
	{
		private static void Main(string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			ClientChannel<IService>.LoadRuntime();

			var clientChannel = new MyClient(ChannelManageOptions.CanReturnFastDefault | ChannelManageOptions.CanRemoveBadChannel);

			// With repeat at 1 the single-call branch runs. A larger value starts that many
			// TestClientCall runs at once on thread-pool threads.
			var repeat = 1;

			while (true)
			{
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console.WriteLine("Press any key to make a call to the service, 'Enter' to exit'");

				if (Console.ReadKey().Key == ConsoleKey.Enter)
					break;

				try
				{
					if (repeat <= 1)
					{
						TestClientCall(clientChannel);
					}
					else
					{
						// concurrently execute our service client repeatedly
						var actions = Enumerable.Repeat<Action>(() => TestClientCall(clientChannel), repeat).ToArray();
						// Only each call's wait handle is kept, and WaitAll blocks until every
						// started call has finished. WaitAll accepts at most 64 handles.
						var handles = actions.Select(a => a.BeginInvoke(null, null).AsyncWaitHandle).ToArray();
						WaitHandle.WaitAll(handles);
					}
					Console.ForegroundColor = ConsoleColor.Green;
					Console.WriteLine("Service was called successfully");
				}
				catch (Exception err)
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("Error: " + err.ToString());
				}
			}

			// These empty using blocks only dispose objects: first the shared output cache
			// controller, then the client channel.
			using (WcfContrib.Extensions.Caching.OutputCacheController.Current)
			{
			}
			using (clientChannel)
			{
			}
		}

		/// <summary>
		/// Logs any exception that no code caught, in magenta.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Helpers.WriteLine(ConsoleColor.Magenta, "CurrentDomain_UnhandledException: {0}", e.ExceptionObject);
		}

		private static void TestClientCall(MyClient channel)
		{
			try
			{
				// example of how to use async operations
				var result = new Foo()
				{
					Id = 1,
					Name = "Some Foo"
				};

				// Each Begin call returns at once. The results arrive later on callback threads,
				// in no guaranteed order, and may arrive after the blocking GetFoo1 below has
				// returned.
				channel.Channel.BeginGetFoo1(OnOperationComplete, null);
				channel.Channel.BeginGetFoo2(result.Id, OnOperationComplete, null);
				channel.Channel.BeginGetFoo2(result.Id, OnOperationComplete, null);
				channel.Channel.BeginDo(result, OnOperationComplete, null);
				channel.Channel.BeginDo(result, OnOperationComplete, null);
				// This synchronous call blocks until the reply comes back or the call throws.
				result = channel.Channel.GetFoo1();
			}
			catch (Exception err)
			{
				Helpers.WriteLine(ConsoleColor.Red, "TestClientCall Error: {0}", err);
			}
		}

		private static void OnOperationComplete(IAsyncResult result)
		{
			// The cast assumes the client's async calls produce ChannelInvokeAsyncResult. An error
			// is checked before Result, and a null Result is reported apart from errors.
			var res = result as ChannelInvokeAsyncResult;
			if (res.HasError)
			{
				Helpers.WriteLine(ConsoleColor.Red, "OnOperationComplete: Error - {0} - {1}\r\n\r\n", res.Exception.GetType().Name, res.Exception.Message);
				return;
			}
			else if (res.Result == null)
			{
				Helpers.WriteLine(ConsoleColor.White, "OnOperationComplete: Result is null");
				return;
			}

			Helpers.WriteLine(ConsoleColor.White, "OnOperationComplete: {0}", res.Result);
		}

		private static void OnBuiltInAsyncComplete(IAsyncResult result)
		{
			// The channel must be passed as the Begin call's state, so that EndGetFoo1 can be
			// called on the same channel.
			var channel = result.AsyncState as IService;

			var returnResult = channel.EndGetFoo1(result);

			Helpers.WriteLine(ConsoleColor.White, "OnBuiltInAsyncComplete: Foo Id - {0}", returnResult.Id);

			// Close is tried first. If it throws, for example because the channel has faulted,
			// Abort is used instead.
			try
			{
				((ICommunicationObject)channel).Close();
			}
			catch (Exception)
			{
				((ICommunicationObject)channel).Abort();
			}
		}

		private static void OnOperationCallback(IAsyncResult result)
		{
			var res = result as ChannelInvokeAsyncResult;
			if (res.HasError)
			{
				Helpers.WriteLine(ConsoleColor.Red, "OnOperationCallback: Error - {0}\r\n\r\n", res.Exception.Message);
				return;
			}
			else if (res.Result == null)
			{
				Helpers.WriteLine(ConsoleColor.White, "OnOperationCallback: Result is null");
				return;
			}

			Helpers.WriteLine(ConsoleColor.White, "OnOperationComplete: {0}", res.Result);
		}

		private static IService GetChannel()
		{
			// The endpoint settings come from the configuration entry named "ServiceNetTcpEP".
			var factory = new System.ServiceModel.ChannelFactory<IService>("ServiceNetTcpEP");
			return factory.CreateChannel();
		}

		private static void CloseChannel(IService channel)
		{
			((ICommunicationObject)channel).Close();
		}
	}

	internal class MyClient : ClientChannel<MyClient, IService>
	{
		public MyClient(ChannelManageOptions managementOption) : base(managementOption) { }

		public MyClient() { }

		public IAsyncResult GetFoo1Async(AsyncCallback callback, object asyncState)
		{
			// This method's own MethodBase is passed to InvokeChannelAsync. Any operation
			// arguments follow callback and state: none here, id in GetFoo2Async.
			return this.InvokeChannelAsync(MethodBase.GetCurrentMethod(), callback, asyncState);
		}

		public IAsyncResult GetFoo2Async(int id, AsyncCallback callback, object asyncState)
		{
			return this.InvokeChannelAsync(MethodBase.GetCurrentMethod(), callback, asyncState, id);
		}

		protected override InvokeErrorAction OnInvokeException(ChannelExceptionEventArgs args)
		{
			// The base handling runs first, and then None is returned whatever the exception was.
			base.OnInvokeException(args);
			return InvokeErrorAction.None;
		}
	}// MyClient

	internal static class Helpers
	{
		/// <summary>
		/// Writes a colored text to the console
		/// </summary>
		/// <param name="color"></param>
		/// <param name="input"></param>
		internal static void WriteLine(ConsoleColor color, string input, params object[] format)
		{
			// The current colour is saved so it can be restored after writing. With no format
			// arguments the input is printed as-is, so text such as "{x}" is not treated as a
			// placeholder.
			var currentColor = Console.ForegroundColor;
			Console.ForegroundColor = color;
			if (format.Length > 0)
				Console.WriteLine(string.Format(input, format));
			else
				Console.WriteLine(input);

			Console.ForegroundColor = currentColor;
		}
	}// Helpers end
}
