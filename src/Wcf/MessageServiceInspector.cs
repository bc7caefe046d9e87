/*
 * Logs, at the dispatcher, the address and action of every incoming message and the text of every
 * fault reply, together with the action of the request that caused it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using VALRELIO.Services.AccessGate.Common.Queueger;

namespace VALRELIO.Services.AccessGate.Common.Wcf
{
    /// <summary>
    /// 消息拦截配置类
    /// </summary>
    public class MessageServiceInspector : IDispatchMessageInspector
    {
        private static Queueger.Queueger log = new Queueger.Queueger(ConfigConstString.LogRoot, LogType.Weekly);

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            log.Write(string.Format("Address:{0} Action:{1}", request.Headers.To.AbsoluteUri, request.Headers.Action), MsgType.Success);
            // This return value comes back as correlationState in BeforeSendReply, so the fault
            // log can name the request's action.
            return request.Headers.Action;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            if (reply.IsFault)
            {
                // Only fault replies are logged; the reply is formatted through its ToString.
                log.Write(string.Format("SOAP ERROR[Action:{1}]:{0}", reply, correlationState), MsgType.Error);
            }
        }
    }
}
