/*
 * Hosts a WCF web service and adds Access-Control-Allow-Origin: * to every reply. It does this by
 * attaching a message inspector to each endpoint once the runtime is built. The inspector ignores
 * requests and changes only the outgoing HTTP response properties.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace ElbeRo.Shellma.Cors
{
    /// <summary>
    /// Lets pages of any origin read every reply, faults included.
    /// </summary>
    public class CorsEnabledServiceHost : WebServiceHost
    {
        public CorsEnabledServiceHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {
        }

        protected override void InitializeRuntime()
        {
            // The base call must come first because it creates the channel dispatchers that the
            // loop walks.
            base.InitializeRuntime();
            foreach (ChannelDispatcher channelDispatcher in ChannelDispatchers)
                foreach (var endpointDispatcher in channelDispatcher.Endpoints)
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CorsInspector());
        }

        private class CorsInspector : IDispatchMessageInspector
        {
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext) => null;

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                // A reply may not carry an HTTP response property yet; one is created so that the
                // header is never skipped.
                if (!reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out var property))
                {
                    property = new HttpResponseMessageProperty();
                    reply.Properties.Add(HttpResponseMessageProperty.Name, property);
                }

                ((HttpResponseMessageProperty) property).Headers.Add("Access-Control-Allow-Origin", "*");
            }
        }
    }
}
