// Stand-in for the RemObjects SDK for .NET, written for ScaleServerService:
// the client side, proxies and an HTTP client channel (HttpClient) posting the JSON wire format.
using System;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RemObjects.SDK
{
    public interface IClientChannel
    {
        /// <summary>Sends the request and fills the message from the answer; throws on an error answer.</summary>
        void Dispatch(IMessage message);

        /// <summary>Dispatch without blocking the caller; returns an IClientAsyncResult.</summary>
        IAsyncResult AsyncDispatch(IMessage message, AsyncCallback callback, object userData);
    }

    public interface IClientAsyncResult : IAsyncResult
    {
        IMessage Message { get; }
    }

    public interface IRemoteService
    {
        IMessage Message { get; }

        IClientChannel ClientChannel { get; }
    }

    public abstract class Proxy
    {
        private readonly IMessage message;
        private readonly string interfaceName;

        protected Proxy(IMessage message, IClientChannel clientChannel)
            : this(message, clientChannel, null)
        {
        }

        protected Proxy(IMessage message, IClientChannel clientChannel, string interfaceName)
        {
            this.message = message ?? throw new ArgumentNullException(nameof(message));
            ClientChannel = clientChannel ?? throw new ArgumentNullException(nameof(clientChannel));
            this.interfaceName = interfaceName;
        }

        protected Proxy(IRemoteService remoteService)
            : this(remoteService, null)
        {
        }

        protected Proxy(IRemoteService remoteService, string interfaceName)
            : this(remoteService.Message, remoteService.ClientChannel, interfaceName)
        {
        }

        /// <summary>A JsonMessage and an HTTP channel posting to uri (e.g. http://host:6003/json).</summary>
        protected Proxy(Uri uri)
            : this(new JsonMessage(), new HttpClientChannel(uri), null)
        {
        }

        protected Proxy(string url)
            : this(new Uri(url))
        {
        }

        public abstract string InterfaceName { get; }

        public string ActiveInterfaceName => string.IsNullOrEmpty(interfaceName) ? InterfaceName : interfaceName;

        public IClientChannel ClientChannel { get; private set; }

        /// <summary>A fresh copy of the proxy's message, so that calls share no state.</summary>
        protected IMessage ___GetMessage() => (message as Message)?.CreateCopy() ?? message;

        protected void ___ClearMessage(IMessage message) => (message as Message)?.Clear();
    }

    public abstract class AsyncProxy : Proxy
    {
        protected AsyncProxy(IMessage message, IClientChannel clientChannel)
            : base(message, clientChannel)
        {
        }

        protected AsyncProxy(IMessage message, IClientChannel clientChannel, string interfaceName)
            : base(message, clientChannel, interfaceName)
        {
        }

        protected AsyncProxy(IRemoteService remoteService)
            : base(remoteService)
        {
        }

        protected AsyncProxy(IRemoteService remoteService, string interfaceName)
            : base(remoteService, interfaceName)
        {
        }

        protected AsyncProxy(Uri uri)
            : base(uri)
        {
        }

        protected AsyncProxy(string url)
            : base(url)
        {
        }
    }

    internal sealed class HttpClientChannel : IClientChannel
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private static readonly HttpClient Http = new HttpClient();
        private readonly Uri targetUri;

        public HttpClientChannel(Uri targetUri)
        {
            this.targetUri = targetUri ?? throw new ArgumentNullException(nameof(targetUri));
        }

        public void Dispatch(IMessage message)
        {
            SendAsync(message).GetAwaiter().GetResult();
        }

        public IAsyncResult AsyncDispatch(IMessage message, AsyncCallback callback, object userData)
        {
            ClientAsyncResult result = new ClientAsyncResult(message, userData);
            SendAsync(message).ContinueWith(task =>
            {
                result.Complete(task.Exception?.InnerException);
                callback?.Invoke(result);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return result;
        }

        private async Task SendAsync(IMessage message)
        {
            Message request = message as Message ?? throw new ArgumentException("Not a RemObjects.SDK.Message.");
            StringContent content = new StringContent(request.Text, Utf8, "application/json");
            using (HttpResponseMessage response = await Http.PostAsync(targetUri, content).ConfigureAwait(false))
            {
                string answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // An error answer comes with HTTP 500; its JSON tells the error.
                request.ParseAnswer(answer, response.IsSuccessStatusCode ? null
                    : new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase + ": " + answer));
            }
        }
    }

    internal sealed class ClientAsyncResult : IClientAsyncResult
    {
        private readonly IMessage message;
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private volatile bool completed;
        private ExceptionDispatchInfo failure;

        public ClientAsyncResult(IMessage message, object asyncState)
        {
            this.message = message;
            AsyncState = asyncState;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle => done;

        public bool CompletedSynchronously => false;

        public bool IsCompleted => completed;

        /// <summary>Waits for the call; a failed call throws here, so every End... method reports it.</summary>
        public IMessage Message
        {
            get
            {
                done.WaitOne();
                failure?.Throw();
                return message;
            }
        }

        internal void Complete(Exception error)
        {
            failure = error == null ? null : ExceptionDispatchInfo.Capture(error);
            completed = true;
            done.Set();
        }
    }
}
