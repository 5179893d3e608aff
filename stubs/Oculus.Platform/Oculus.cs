// Stand-in for the Meta/Oculus Platform SDK (Oculus.Platform): the store's ownership check. Initialisation
// succeeds; the entitlement answer is always "not entitled". Callbacks run at once,
// inside OnComplete.
namespace Oculus.Platform.Models
{
    public class PlatformInitialize { }

    public class Error
    {
        public Error(string message) { Message = message; }
        public string Message { get; }
    }
}

namespace Oculus.Platform
{
    using Oculus.Platform.Models;

    public class Message
    {
        public delegate void Callback(Message message);
        readonly Error m_Error;
        public Message(Error error) { m_Error = error; }
        public bool IsError => m_Error != null;
        public Error GetError() => m_Error;
    }

    public class Message<T> : Message
    {
        public new delegate void Callback(Message<T> message);
        public Message(Error error) : base(error) { }
    }

    public class Request
    {
        internal readonly Error m_Error;
        internal Request(Error error) { m_Error = error; }
        public Request OnComplete(Message.Callback callback)
        {
            callback?.Invoke(new Message(m_Error));
            return this;
        }
    }

    public class Request<T> : Request
    {
        internal Request(Error error) : base(error) { }
        public Request<T> OnComplete(Message<T>.Callback callback)
        {
            callback?.Invoke(new Message<T>(m_Error));
            return this;
        }
    }

    public static class Core
    {
        /// <summary>
        /// The app id is ignored in this stub, while the real SDK initialises with the given id, or
        /// with the configured one when it is null.
        /// </summary>
        public static Request<PlatformInitialize> AsyncInitialize(string appId = null) =>
            new Request<PlatformInitialize>(null);
    }

    public static class Entitlements
    {
        public static Request IsUserEntitledToApplication() =>
            new Request(new Error("The user is not entitled to this application."));
    }
}
