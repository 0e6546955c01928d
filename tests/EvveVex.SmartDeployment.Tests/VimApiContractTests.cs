/*
 * Loads each listed WCF port type as a ContractDescription and compares its operation names with
 * the interface's synchronous [OperationContract] methods. It then builds and opens a channel for
 * the contract without calling any operation.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using Xunit;

namespace EvveVex.SmartDeployment.Tests
{
    public class VimApiContractTests
    {
        [Theory]
        [InlineData(typeof(VimApi.PbmPortType))]
        [InlineData(typeof(VimApi.SmsPortType))]
        public void ContractLoadsWithEveryOperation(Type contractType)
        {
            var contract = ContractDescription.GetContract(contractType);
            // Begin methods are dropped because WCF folds a Begin/End pair into the operation of
            // the same name.
            var declared = contractType.GetMethods()
                .Where(m => m.IsDefined(typeof(OperationContractAttribute), false) && !m.Name.StartsWith("Begin"))
                .Select(m => m.Name)
                .OrderBy(n => n);

            Assert.Equal(declared, contract.Operations.Select(o => o.Name).OrderBy(n => n));

            // A channel applies the XmlSerializer behaviours to every message and fault type; no call is made.
            var factory = (ChannelFactory)Activator.CreateInstance(typeof(ChannelFactory<>).MakeGenericType(contractType),
                new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:1/sdk"));
            factory.GetType().GetMethod("CreateChannel", Type.EmptyTypes).Invoke(factory, null);
            // Abort tears the factory down without the close handshake of Close.
            factory.Abort();
        }
    }
}
