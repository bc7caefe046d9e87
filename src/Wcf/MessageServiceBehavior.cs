/*
 * A WCF service behavior that can also be registered as a configuration extension element. When
 * the host applies it, every endpoint of every channel dispatcher gets a MessageServiceInspector
 * that logs requests and fault replies. The binding-parameter and validation hooks do nothing.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Collections.ObjectModel;

namespace VALRELIO.Services.AccessGate.Common.Wcf
{
    public class MessageServiceBehavior : BehaviorExtensionElement, IServiceBehavior
    {
        public override Type BehaviorType
        {
            get
            {
                // Tells the configuration system which behavior type CreateBehavior produces.
                return typeof(MessageServiceBehavior);
            }
        }

        protected override object CreateBehavior()
        {
            return new MessageServiceBehavior();
        }
        #region IServiceBehavior Members

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (var ed in channelDispatcher.Endpoints)
                {
                    // Each endpoint gets its own inspector instance, while all instances write to
                    // the same static log.
                    ed.DispatchRuntime.MessageInspectors.Add(new MessageServiceInspector());
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
        #endregion
    }
}
