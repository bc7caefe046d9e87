/*
 * Tests the WCF hooks. A small echo service is hosted on a free local port, with
 * MessageServiceBehavior on the host and OperationServiceBehavior on each operation. It is called
 * once normally and once with a fault, and the log files are then searched for both calls. A
 * second test round-trips a fault-contract subclass through a DataContractSerializer built for the
 * WcfException base type.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using VALRELIO.Services.AccessGate.Common.Wcf;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);

        [OperationContract]
        string Fail(string text);
    }

    public class EchoService : IEchoService
    {
        public string Echo(string text)
        {
            return text;
        }

        public string Fail(string text)
        {
            // The client receives this as a SOAP fault carrying the given text.
            throw new FaultException(text);
        }
    }

    public class WcfTests
    {
        private static bool Logged(string text)
        {
            // Any .log file under LogRoot that contains the text counts as a match.
            return Directory.GetFiles(ConfigConstString.LogRoot, "*.log").Any(a => File.ReadAllText(a).Contains(text));
        }

        [Fact]
        public void RequestsAndFaultsAreLogged()
        {
            var address = "http://127.0.0.1:" + HttpDataTests.FreePort() + "/echo";
            using (var host = new ServiceHost(typeof(EchoService), new System.Uri(address)))
            {
                var endpoint = host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), "");
                // Behaviors have to be added before Open, because the host builds its dispatchers
                // when it opens.
                host.Description.Behaviors.Add(new MessageServiceBehavior());
                foreach (var operation in endpoint.Contract.Operations)
                    operation.Behaviors.Add(new OperationServiceBehavior());
                host.Open();

                var factory = new ChannelFactory<IEchoService>(new BasicHttpBinding(), address);
                var client = factory.CreateChannel();
                Assert.Equal("hi", client.Echo("hi"));
                // The fault reaches the client as a FaultException, and its logging is checked
                // below.
                Assert.Throws<FaultException>(() => client.Fail("broken"));
                factory.Close();

                var operations = host.ChannelDispatchers.OfType<System.ServiceModel.Dispatcher.ChannelDispatcher>()
                    .SelectMany(a => a.Endpoints).SelectMany(a => a.DispatchRuntime.Operations);
                // Both operations carry a ServiceParameterInspector, which shows that
                // OperationServiceBehavior installs one on each operation.
                Assert.Equal(2, operations.Count(a => a.ParameterInspectors.OfType<ServiceParameterInspector>().Any()));
            }

            // The entries may appear after the calls return, so WaitFor polls the files; the
            // Success entry names the address and the default tempuri action.
            Assert.True(TestEnvironment.WaitFor(() => Logged("\tSuccess\tAddress:" + address + " Action:http://tempuri.org/IEchoService/Echo")));
            Assert.True(TestEnvironment.WaitFor(() => Logged("\tError\tSOAP ERROR[Action:http://tempuri.org/IEchoService/Fail]")));
        }

        [Fact]
        public void FaultContractSubclassTravelsAsWcfException()
        {
            // The serializer is built for the base type only, so reading the subclass back shows
            // it is a known type of WcfException.
            var serializer = new DataContractSerializer(typeof(WcfException));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new LockTokenConnectExceptionMessage { Message = "lock", InnerException = new PlatSaasExceptionMessage { Message = "inner" } });
            stream.Position = 0;

            var fault = Assert.IsType<LockTokenConnectExceptionMessage>(serializer.ReadObject(stream));
            Assert.Equal("lock", fault.Message);
            // The inner fault must also come back as its own subclass.
            Assert.Equal("inner", Assert.IsType<PlatSaasExceptionMessage>(fault.InnerException).Message);
        }
    }
}
