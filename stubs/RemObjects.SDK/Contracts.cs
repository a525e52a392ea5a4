// Stand-in for the RemObjects SDK for .NET, written for ScaleServerService:
// the contracts its generated code and its service use.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace RemObjects.SDK
{
    public interface IROService
    {
    }

    public interface IROService_Async
    {
    }

    public interface ITypeActivator
    {
        object CreateInstance();
    }

    /// <summary>Names the activator that creates a remotable type when it is read.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class RemotableAttribute : Attribute
    {
        public Type ActivatorClass { get; set; }
    }

    /// <summary>The JSON wire format writes every string as UTF-8, whatever is asked.</summary>
    public enum StreamingFormat
    {
        Default = 0,
        UTF8 = 1
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class StreamAsAttribute : Attribute
    {
        public StreamAsAttribute(StreamingFormat format)
        {
            Format = format;
        }

        public StreamingFormat Format { get; private set; }
    }

    /// <summary>Disposes, when disposed, the objects added to it that are IDisposable.</summary>
    public sealed class ObjectDisposer : IDisposable
    {
        private readonly List<object> items;

        public ObjectDisposer(int capacity)
        {
            items = new List<object>(capacity);
        }

        public void Add(object item) => items.Add(item);

        public void Dispose()
        {
            foreach (object item in items)
            {
                (item as IDisposable)?.Dispose();
            }
            items.Clear();
        }
    }
}

namespace RemObjects.SDK.Types
{
    /// <summary>Base of the generated structs. Not IDisposable: services return live shared instances.</summary>
    [Serializable]
    public abstract class ComplexType : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void TriggerPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void ReadComplex(Serializer serializer)
        {
        }

        public virtual void WriteComplex(Serializer serializer)
        {
        }
    }
}

namespace RemObjects.SDK.Server
{
    public interface ISessionManager
    {
    }

    public interface IEventSinkManager
    {
    }

    public interface IServiceActivator
    {
        IROService CreateInstance();
    }

    /// <summary>What a server channel tells an invoker (nothing, in this stand-in).</summary>
    public interface IServerChannelInfo
    {
    }

    public enum ResponseOptions
    {
        roDefault,
        roNoResponse
    }

    /// <summary>Publishes a class as service Name; a call of METHOD runs InvokerClass.Invoke_METHOD.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }

        public Type InvokerClass { get; set; }

        public Type ActivatorClass { get; set; }
    }

    /// <summary>Base of a service implementation; the server disposes it after each call.</summary>
    public class Service : Component
    {
        public Service(ISessionManager sessionManager, IEventSinkManager eventSinkManager)
        {
            // No sessions or event sinks in this stand-in: the managers are accepted, not used.
        }
    }
}

namespace RemObjects.SDK.Server.ClassFactories
{
    /// <summary>A new service instance per call, which IpHttpServerChannel always does.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StandardClassFactoryAttribute : Attribute
    {
    }
}
