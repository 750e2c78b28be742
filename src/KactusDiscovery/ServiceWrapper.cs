using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the session channel to the service servicio of the app server at servidor (host:port).
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string servicio)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(Enlace.Crear(), new EndpointAddress("net.tcp://" + servidor + "/" + servicio));
            Enlace.AsignarTiposConocidos(factory.Endpoint.Contract);
            Channel = factory.CreateChannel();
        }
    }

    /// <summary>
    /// Binding and serializers shared by the client channel and the app server's host.
    /// </summary>
    public static class Enlace
    {
        /// <summary>
        /// The contract requires a session, which net.tcp gives; security is off, since no Windows
        /// account stands behind either end.
        /// </summary>
        public static NetTcpBinding Crear()
        {
            return new NetTcpBinding(SecurityMode.None);
        }

        /// <summary>
        /// Mono ignores [ServiceKnownType] on synchronous operations, so each operation gets a
        /// serializer that is handed the operation's own known types.
        /// </summary>
        public static void AsignarTiposConocidos(ContractDescription contrato)
        {
            foreach (OperationDescription operacion in contrato.Operations)
            {
                operacion.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operacion.Behaviors.Add(new SerializadorConTipos(operacion));
            }
        }

        private class SerializadorConTipos : DataContractSerializerOperationBehavior
        {
            private readonly OperationDescription operacion;

            public SerializadorConTipos(OperationDescription operacion) : base(operacion)
            {
                this.operacion = operacion;
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return new DataContractSerializer(type, name, ns, operacion.KnownTypes);
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new DataContractSerializer(type, name, ns, operacion.KnownTypes);
            }
        }
    }
}
