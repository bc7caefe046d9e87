using System.ServiceModel.Dispatcher;

namespace VALRELIO.Services.AccessGate.Common.Wcf
{
    /// <summary>
    /// 参数检查器
    /// </summary>
    public class ServiceParameterInspector : IParameterInspector
    {
        /// <summary>
        /// 方法执行返回后执行
        /// </summary>
        /// <param name="operationName">操作名</param>
        /// <param name="outputs">输出参数</param>
        /// <param name="returnValue">方法返回值</param>
        /// <param name="correlationState">值</param>
        public void AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
        {

        }

        /// <summary>
        /// 方法执行前执行动作
        /// </summary>
        /// <param name="operationName">操作名</param>
        /// <param name="inputs">输入参数</param>
        /// <returns></returns>
        public object BeforeCall(string operationName, object[] inputs)
        {
            // The null returned here is handed to AfterCall as correlationState. Both hooks
            // currently leave calls unchanged.
            return null;
        }
    }
}
