/*
 * Connects remote callers to a scale service over RemObjects SDK messages. On the client side, a
 * blocking proxy and an asynchronous proxy each turn a call into a request message under library
 * "ScaleLibrary", write the arguments by name, dispatch it over the client channel, and read back
 * a field named "Result". The Co* classes are factories that return those proxies through their
 * interfaces. On the server side, the invoker reads the same named arguments from the incoming
 * message, calls the matching method on the service instance, and writes the response into that
 * same message. Argument names and read/write kinds must match on both sides, because values are
 * looked up by name.
 */
namespace ScaleServerService {
	
	using RemObjects.SDK;
	using RemObjects.SDK.Server;
	
	#pragma warning disable 1591
	
	
	/// <summary>
	/// Lets the SDK build ScaleData objects through ITypeActivator when it needs one, such as while
	/// reading a "Result" field. Each CreateInstance call returns a new default-constructed object.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude=true, ApplyToMembers=false)]
	public class ScaleData_Activator : ITypeActivator {
		
		public ScaleData_Activator() {
		}
		
		public object CreateInstance() {
			return new ScaleData();
		}
	}
	
	/// <summary>
	/// Blocking client for the service. Each method returns only after Dispatch has come back, and
	/// it reads its result from the same message object it sent.
	/// </summary>
	public class ScaleService_Proxy : Proxy, IScaleService, IROService {
		
		public ScaleService_Proxy(IMessage message, IClientChannel clientChannel) : 
				base(message, clientChannel) {
		}
		
		public ScaleService_Proxy(IMessage message, IClientChannel clientChannel, string interfaceName) : 
				base(message, clientChannel, interfaceName) {
		}
		
		public ScaleService_Proxy(IRemoteService remoteService) : 
				base(remoteService) {
		}
		
		public ScaleService_Proxy(IRemoteService remoteService, string interfaceName) : 
				base(remoteService, interfaceName) {
		}
		
		public ScaleService_Proxy(System.Uri uri) : 
				base(uri) {
		}
		
		public ScaleService_Proxy(string url) : 
				base(url) {
		}
		
		/// <summary>
		/// This is the service name the invoker also writes into each of its response messages.
		/// </summary>
		public override string InterfaceName {
			get {
				return "ScaleService";
			}
		}
		
		/// <summary>
		/// The message from ___GetMessage is always handed back through ___ClearMessage in finally,
		/// even when Dispatch or Read throws. The order is fixed: initialize, write arguments,
		/// finalize, dispatch, then read. Result fields exist only after Dispatch has filled in the
		/// response.
		/// </summary>
		public virtual ScaleData[] GetScales() {
			var ___Message = ___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "GetScales");
				___Message.FinalizeMessage();
				ClientChannel.Dispatch(___Message);
				// Reads a whole ScaleData array from the response; its elements are typed objects
				// that ScaleData_Activator can create.
				ScaleData[] Result = ((ScaleData[])(___Message.Read("Result", typeof(ScaleData[]), 0)));
				return Result;
			}
			finally {
				___ClearMessage(___Message);
			}
		}
		
		/// <summary>
		/// The Guid goes out under the name "Scale", which is the key Invoke_GetScale reads it back
		/// with.
		/// </summary>
		public virtual ScaleData GetScale(System.Guid Scale) {
			var ___Message = ___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "GetScale");
				___Message.WriteGuid("Scale", Scale);
				___Message.FinalizeMessage();
				ClientChannel.Dispatch(___Message);
				ScaleData Result = ((ScaleData)(___Message.Read("Result", typeof(ScaleData), 0)));
				return Result;
			}
			finally {
				___ClearMessage(___Message);
			}
		}
		
		public virtual bool ZeroScale(System.Guid Scale, string Password) {
			var ___Message = ___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "ZeroScale");
				___Message.WriteGuid("Scale", Scale);
				// The password is written as an ANSI string, and Invoke_ZeroScale reads it with
				// ReadAnsiString. Changing the string kind on only one side would break the
				// exchange.
				___Message.WriteAnsiString("Password", Password);
				___Message.FinalizeMessage();
				ClientChannel.Dispatch(___Message);
				bool Result = ___Message.ReadBoolean("Result");
				return Result;
			}
			finally {
				___ClearMessage(___Message);
			}
		}
		
		/// <summary>
		/// Same wire layout as ZeroScale (Guid "Scale", ANSI "Password", Boolean "Result"); only
		/// the method name in the request differs.
		/// </summary>
		public virtual bool Reboot(System.Guid Scale, string Password) {
			var ___Message = ___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "Reboot");
				___Message.WriteGuid("Scale", Scale);
				___Message.WriteAnsiString("Password", Password);
				___Message.FinalizeMessage();
				ClientChannel.Dispatch(___Message);
				bool Result = ___Message.ReadBoolean("Result");
				return Result;
			}
			finally {
				___ClearMessage(___Message);
			}
		}
		
		/// <summary>
		/// Nothing is read after Dispatch. The server side marks this call roNoResponse, so the
		/// response carries no "Result" field.
		/// </summary>
		public virtual void Refresh() {
			var ___Message = ___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "Refresh");
				___Message.FinalizeMessage();
				ClientChannel.Dispatch(___Message);
			}
			finally {
				___ClearMessage(___Message);
			}
		}
	}
	
	/// <summary>
	/// Factory that hides ScaleService_Proxy behind IScaleService; each overload forwards its
	/// arguments to the matching proxy constructor.
	/// </summary>
	public class CoScaleService {
		
		public static IScaleService Create(IMessage message, IClientChannel clientChannel) {
			return new ScaleService_Proxy(message, clientChannel);
		}
		
		public static IScaleService Create(IRemoteService remoteService) {
			return new ScaleService_Proxy(remoteService);
		}
		
		public static IScaleService Create(System.Uri uri) {
			return new ScaleService_Proxy(uri);
		}
		
		public static IScaleService Create(string url) {
			return new ScaleService_Proxy(url);
		}
	}
	
	#region Async Support
	
	/// <summary>
	/// Asynchronous client. Each Begin method builds and sends a request and returns an
	/// IAsyncResult. The matching End method takes the message from that result, reads the reply
	/// and clears the message. Each *Async method wraps the pair in a Task.
	/// </summary>
	public class ScaleService_AsyncProxy : AsyncProxy, IScaleService_Async, IROService_Async, IROService {
		
		public ScaleService_AsyncProxy(IMessage message, IClientChannel clientChannel) : 
				base(message, clientChannel) {
		}
		
		public ScaleService_AsyncProxy(IMessage message, IClientChannel clientChannel, string interfaceName) : 
				base(message, clientChannel, interfaceName) {
		}
		
		public ScaleService_AsyncProxy(IRemoteService remoteService) : 
				base(remoteService) {
		}
		
		public ScaleService_AsyncProxy(IRemoteService remoteService, string interfaceName) : 
				base(remoteService, interfaceName) {
		}
		
		public ScaleService_AsyncProxy(System.Uri uri) : 
				base(uri) {
		}
		
		public ScaleService_AsyncProxy(string url) : 
				base(url) {
		}
		
		public override string InterfaceName {
			get {
				return "ScaleService";
			}
		}
		
		#region BeginGetScales/EndGetScales
		
		/// <summary>
		/// If dispatch succeeds, the message is deliberately not cleared here, because the reply
		/// still has to be read. Only EndGetScales clears it, so every Begin call must be paired
		/// with its End call. On an exception before dispatch returns, the message is cleared at
		/// once and the exception is thrown again.
		/// </summary>
		public virtual System.IAsyncResult BeginGetScales(System.AsyncCallback ___callback, object ___userData) {
			var ___Message = this.___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "GetScales");
				___Message.FinalizeMessage();
				return ClientChannel.AsyncDispatch(___Message, ___callback, ___userData);
			}
			catch (System.Exception ___exception) {
				this.___ClearMessage(___Message);
				throw ___exception;
			}
		}
		
		public virtual ScaleData[] EndGetScales(System.IAsyncResult ___asyncResult) {
			// The cast needs the IAsyncResult returned by the matching Begin call; any other
			// IAsyncResult implementation throws InvalidCastException here.
			var ___Message = ((IClientAsyncResult)(___asyncResult)).Message;
			try {
				ScaleData[] Result = ((ScaleData[])(___Message.Read("Result", typeof(ScaleData[]), 0)));
				return Result;
			}
			finally {
				this.___ClearMessage(___Message);
			}
		}
		
		public virtual System.Threading.Tasks.Task<ScaleData[]> GetScalesAsync() {
			// FromAsync starts the request right away through BeginGetScales(null, null) and runs
			// EndGetScales when it completes. That way the message is read and cleared without any
			// user callback.
			return System.Threading.Tasks.Task<ScaleData[]>.Factory.FromAsync(this.BeginGetScales(null, null), this.EndGetScales);
		}
		
		#endregion
		
		#region BeginGetScale/EndGetScale
		
		/// <summary>
		/// Same Begin pattern as BeginGetScales, with the Guid written under "Scale" before
		/// finalizing.
		/// </summary>
		public virtual System.IAsyncResult BeginGetScale(System.Guid Scale, System.AsyncCallback ___callback, object ___userData) {
			var ___Message = this.___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "GetScale");
				___Message.WriteGuid("Scale", Scale);
				___Message.FinalizeMessage();
				return ClientChannel.AsyncDispatch(___Message, ___callback, ___userData);
			}
			catch (System.Exception ___exception) {
				this.___ClearMessage(___Message);
				throw ___exception;
			}
		}
		
		public virtual ScaleData EndGetScale(System.IAsyncResult ___asyncResult) {
			var ___Message = ((IClientAsyncResult)(___asyncResult)).Message;
			try {
				ScaleData Result = ((ScaleData)(___Message.Read("Result", typeof(ScaleData), 0)));
				return Result;
			}
			finally {
				this.___ClearMessage(___Message);
			}
		}
		
		public virtual System.Threading.Tasks.Task<ScaleData> GetScaleAsync(System.Guid Scale) {
			return System.Threading.Tasks.Task<ScaleData>.Factory.FromAsync(this.BeginGetScale(Scale, null, null), this.EndGetScale);
		}
		
		#endregion
		
		#region BeginZeroScale/EndZeroScale
		
		/// <summary>
		/// The arguments are written in the same order and under the same names as the blocking
		/// ZeroScale, so the server cannot tell which proxy sent the request.
		/// </summary>
		public virtual System.IAsyncResult BeginZeroScale(System.Guid Scale, string Password, System.AsyncCallback ___callback, object ___userData) {
			var ___Message = this.___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "ZeroScale");
				___Message.WriteGuid("Scale", Scale);
				___Message.WriteAnsiString("Password", Password);
				___Message.FinalizeMessage();
				return ClientChannel.AsyncDispatch(___Message, ___callback, ___userData);
			}
			catch (System.Exception ___exception) {
				this.___ClearMessage(___Message);
				throw ___exception;
			}
		}
		
		public virtual bool EndZeroScale(System.IAsyncResult ___asyncResult) {
			var ___Message = ((IClientAsyncResult)(___asyncResult)).Message;
			try {
				bool Result = ___Message.ReadBoolean("Result");
				return Result;
			}
			finally {
				this.___ClearMessage(___Message);
			}
		}
		
		public virtual System.Threading.Tasks.Task<bool> ZeroScaleAsync(System.Guid Scale, string Password) {
			return System.Threading.Tasks.Task<bool>.Factory.FromAsync(this.BeginZeroScale(Scale, Password, null, null), this.EndZeroScale);
		}
		
		#endregion
		
		#region BeginReboot/EndReboot
		
		public virtual System.IAsyncResult BeginReboot(System.Guid Scale, string Password, System.AsyncCallback ___callback, object ___userData) {
			var ___Message = this.___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "Reboot");
				___Message.WriteGuid("Scale", Scale);
				___Message.WriteAnsiString("Password", Password);
				___Message.FinalizeMessage();
				return ClientChannel.AsyncDispatch(___Message, ___callback, ___userData);
			}
			catch (System.Exception ___exception) {
				this.___ClearMessage(___Message);
				throw ___exception;
			}
		}
		
		public virtual bool EndReboot(System.IAsyncResult ___asyncResult) {
			var ___Message = ((IClientAsyncResult)(___asyncResult)).Message;
			try {
				bool Result = ___Message.ReadBoolean("Result");
				return Result;
			}
			finally {
				this.___ClearMessage(___Message);
			}
		}
		
		public virtual System.Threading.Tasks.Task<bool> RebootAsync(System.Guid Scale, string Password) {
			return System.Threading.Tasks.Task<bool>.Factory.FromAsync(this.BeginReboot(Scale, Password, null, null), this.EndReboot);
		}
		
		#endregion
		
		#region BeginRefresh/EndRefresh
		
		public virtual System.IAsyncResult BeginRefresh(System.AsyncCallback ___callback, object ___userData) {
			var ___Message = this.___GetMessage();
			try {
				___Message.InitializeRequestMessage(ClientChannel, "ScaleLibrary", ActiveInterfaceName, "Refresh");
				___Message.FinalizeMessage();
				return ClientChannel.AsyncDispatch(___Message, ___callback, ___userData);
			}
			catch (System.Exception ___exception) {
				this.___ClearMessage(___Message);
				throw ___exception;
			}
		}
		
		/// <summary>
		/// There is no reply field to read. The body only exists so the message is still cleared,
		/// which is why EndRefresh must be called even though it returns nothing.
		/// </summary>
		public virtual void EndRefresh(System.IAsyncResult ___asyncResult) {
			var ___Message = ((IClientAsyncResult)(___asyncResult)).Message;
			try {
			}
			finally {
				this.___ClearMessage(___Message);
			}
		}
		
		/// <summary>
		/// Uses the non-generic Task factory because Refresh has no result.
		/// </summary>
		public virtual System.Threading.Tasks.Task RefreshAsync() {
			return System.Threading.Tasks.Task.Factory.FromAsync(this.BeginRefresh(null, null), this.EndRefresh);
		}
		
		#endregion
	}
	
	/// <summary>
	/// Factory that hides ScaleService_AsyncProxy behind IScaleService_Async, with the same four
	/// overloads as CoScaleService.
	/// </summary>
	public class CoScaleServiceAsync {
		
		public static IScaleService_Async Create(IMessage message, IClientChannel clientChannel) {
			return new ScaleService_AsyncProxy(message, clientChannel);
		}
		
		public static IScaleService_Async Create(IRemoteService remoteService) {
			return new ScaleService_AsyncProxy(remoteService);
		}
		
		public static IScaleService_Async Create(System.Uri uri) {
			return new ScaleService_AsyncProxy(uri);
		}
		
		public static IScaleService_Async Create(string url) {
			return new ScaleService_AsyncProxy(url);
		}
	}
	#endregion
	
	#region Invoke Handlers
	/// <summary>
	/// Static server-side handlers, one per operation. Each receives the service instance and the
	/// incoming message, casts the instance to IScaleService, and reuses the message to hold the
	/// response. It then sets ___oResponseOptions, which is an out parameter and so must be
	/// assigned on every normal return.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude=true)]
	public class ScaleService_Invoker {
		
		public static void Invoke_GetScales(IROService ___Instance, IMessage ___Message, IServerChannelInfo ___ServerChannelInfo, out ResponseOptions ___oResponseOptions) {
			// The returned ScaleData array is added to the disposer after the service call. The
			// finally block then releases it once it has been written to the response, or if
			// writing fails.
			var ___disposer = new ObjectDisposer(1);
			try {
				ScaleData[] Result = ((IScaleService)(___Instance)).GetScales();
				___disposer.Add(Result);
				___Message.InitializeResponseMessage(___ServerChannelInfo, "ScaleLibrary", "ScaleService", "GetScalesResponse");
				___Message.Write("Result", Result, typeof(ScaleData[]), 0);
				___Message.FinalizeMessage();
				___oResponseOptions = ResponseOptions.roDefault;
			}
			finally {
				___disposer.Dispose();
			}
		}
		
		public static void Invoke_GetScale(IROService ___Instance, IMessage ___Message, IServerChannelInfo ___ServerChannelInfo, out ResponseOptions ___oResponseOptions) {
			var ___disposer = new ObjectDisposer(1);
			try {
				// "Scale" must be read before InitializeResponseMessage, since that call turns the
				// same message into the response.
				System.Guid Scale = ___Message.ReadGuid("Scale");
				ScaleData Result = ((IScaleService)(___Instance)).GetScale(Scale);
				___disposer.Add(Result);
				___Message.InitializeResponseMessage(___ServerChannelInfo, "ScaleLibrary", "ScaleService", "GetScaleResponse");
				___Message.Write("Result", Result, typeof(ScaleData), 0);
				___Message.FinalizeMessage();
				___oResponseOptions = ResponseOptions.roDefault;
			}
			finally {
				___disposer.Dispose();
			}
		}
		
		/// <summary>
		/// No disposer here: a Guid, a string and a bool hold nothing that needs releasing.
		/// </summary>
		public static void Invoke_ZeroScale(IROService ___Instance, IMessage ___Message, IServerChannelInfo ___ServerChannelInfo, out ResponseOptions ___oResponseOptions) {
			System.Guid Scale = ___Message.ReadGuid("Scale");
			string Password = ___Message.ReadAnsiString("Password");
			bool Result = ((IScaleService)(___Instance)).ZeroScale(Scale, Password);
			___Message.InitializeResponseMessage(___ServerChannelInfo, "ScaleLibrary", "ScaleService", "ZeroScaleResponse");
			___Message.WriteBoolean("Result", Result);
			___Message.FinalizeMessage();
			___oResponseOptions = ResponseOptions.roDefault;
		}
		
		public static void Invoke_Reboot(IROService ___Instance, IMessage ___Message, IServerChannelInfo ___ServerChannelInfo, out ResponseOptions ___oResponseOptions) {
			System.Guid Scale = ___Message.ReadGuid("Scale");
			string Password = ___Message.ReadAnsiString("Password");
			bool Result = ((IScaleService)(___Instance)).Reboot(Scale, Password);
			___Message.InitializeResponseMessage(___ServerChannelInfo, "ScaleLibrary", "ScaleService", "RebootResponse");
			___Message.WriteBoolean("Result", Result);
			___Message.FinalizeMessage();
			___oResponseOptions = ResponseOptions.roDefault;
		}
		
		/// <summary>
		/// Refresh takes no arguments, so nothing is read before calling the service.
		/// </summary>
		public static void Invoke_Refresh(IROService ___Instance, IMessage ___Message, IServerChannelInfo ___ServerChannelInfo, out ResponseOptions ___oResponseOptions) {
			((IScaleService)(___Instance)).Refresh();
			___Message.InitializeResponseMessage(___ServerChannelInfo, "ScaleLibrary", "ScaleService", "RefreshResponse");
			___Message.FinalizeMessage();
			// roNoResponse matches the client proxies, which read nothing after dispatching
			// Refresh.
			___oResponseOptions = ResponseOptions.roNoResponse;
		}
	}
	#endregion
	
	/// <summary>
	/// Gives the server a service object on request; each CreateInstance call creates a new
	/// ScaleService.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude=true, ApplyToMembers=false)]
	public class ScaleService_Activator : RemObjects.SDK.Server.IServiceActivator {
		
		public ScaleService_Activator() {
		}

		public IROService CreateInstance() {
			return new ScaleService();
		}
	}

	#pragma warning restore 1591
}
