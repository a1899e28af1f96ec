/*
 * Builds four hosts in code instead of from configuration, then reduces a two-element double
 * vector element-wise to rank 1. Each host has a net.tcp text binding. The client channel factory
 * and the service endpoint of each host both get a serializer that knows double[]. The group is
 * started and waited on, then disposed when the using block ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using Xunit;

namespace Mpi.Tests
{
    /// <summary>
    /// The vector Reduce sends T[] inside Message.Data, so T[] must be a known type of the
    /// serializer on both ends: the caller builds its hosts with that WCF configuration.
    /// </summary>
    public class VectorReduceTests
    {
        /// <summary>
        /// Overrides both CreateSerializer overloads so that whichever one WCF calls adds double[]
        /// to the known types. It adds to a copy of the given list rather than changing the list
        /// itself.
        /// </summary>
        class DoubleArraysKnown : DataContractSerializerOperationBehavior
        {
            public DoubleArraysKnown(OperationDescription operation) : base(operation) { }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return base.CreateSerializer(type, name, ns, new List<Type>(knownTypes) { typeof(double[]) });
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return base.CreateSerializer(type, name, ns, new List<Type>(knownTypes) { typeof(double[]) });
            }
        }

        static void KnowDoubleArrays(ContractDescription contract)
        {
            foreach (OperationDescription operation in contract.Operations)
            {
                // The default behavior is removed first so that the replacement behavior creates
                // the operation's serializer.
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new DoubleArraysKnown(operation));
            }
        }

        [Fact]
        public void ReduceVectorElementWiseToRootOnHostsBuiltInCode()
        {
            Binding binding = new CustomBinding(new TextMessageEncodingBindingElement(), new TcpTransportBindingElement());
            List<Host> hosts = new List<Host>();
            for (int i = 0; i < 4; i++)
            {
                // Ports 9200 to 9203, with paths Vector0 to Vector3. Each address is both where
                // the service listens and where the factory connects.
                string address = "net.tcp://localhost:" + (9200 + i) + "/Vector" + i;
                ChannelFactory<IMpiService> factory = new ChannelFactory<IMpiService>(binding, address);
                // Both the sending and the receiving contract need the known type.
                KnowDoubleArrays(factory.Endpoint.Contract);
                ServiceHost service = new ServiceHost(new MpiService());
                KnowDoubleArrays(service.AddServiceEndpoint(typeof(IMpiService), binding, address).Contract);
                // Each host joins only the World comm, so the ranks follow the order of this list.
                hosts.Add(new Host(new ChannelPool<IMpiService>(factory), service, new[] { "World" }));
            }

            using (ProcessorGroup group = new ProcessorGroup(new Environment(hosts), comms =>
            {
                Comm world = comms["World"];
                // Rank r sends {r, 1.0}, so root 1 gets {0+1+2+3, 4.0} and the other ranks get
                // null.
                double[] sum = world.Reduce<double>(1, new double[] { world.Rank, 1.0 }, (left, right) => left + right);
                if (world.Rank == 1)
                {
                    Assert.Equal(new[] { 0.0 + 1 + 2 + 3, 4.0 }, sum);
                }
                else
                {
                    Assert.Null(sum);
                }
            }))
            {
                // Start launches the processors, and WaitForCompletion blocks until they are done.
                group.Start();
                group.WaitForCompletion();
            }
        }
    }
}
