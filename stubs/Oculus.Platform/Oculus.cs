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
        public Message(T data, Error error) : base(error) { Data = data; }
        public T Data { get; }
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
        readonly T m_Data;
        internal Request(T data, Error error) : base(error) { m_Data = data; }
        public Request<T> OnComplete(Message<T>.Callback callback)
        {
            callback?.Invoke(new Message<T>(m_Data, m_Error));
            return this;
        }
    }

    public static class Core
    {
        public static Request<PlatformInitialize> AsyncInitialize(string appId = null) =>
            new Request<PlatformInitialize>(new PlatformInitialize(), null);
    }

    public static class Entitlements
    {
        public static Request IsUserEntitledToApplication() =>
            new Request(new Error("The user is not entitled to this application."));
    }
}
