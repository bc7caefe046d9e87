/*
 * An operation behavior that adds a ServiceParameterInspector on the service side only. The
 * client, binding-parameter and validation hooks are empty. It is neither an attribute nor a
 * configuration element, so it takes effect only when added to an operation description's
 * behaviors.
 */
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel;
using VALRELIO.Services.AccessGate.Common.Queueger;

namespace VALRELIO.Services.AccessGate.Common.Wcf
{
    /// <summary>
    /// 操作(方法)行为配置类
    /// </summary>
    public class OperationServiceBehavior : IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }

        /// <summary>
        /// 操作(方法)拦截配置
        /// </summary>
        /// <param name="operationDescription"></param>
        /// <param name="dispatchOperation"></param>
        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // Each operation it is applied to gets its own inspector instance.
            dispatchOperation.ParameterInspectors.Add(new ServiceParameterInspector());
        }

        public void Validate(OperationDescription operationDescription) { }
    }
}
