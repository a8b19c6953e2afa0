using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A controller of devices: the callbacks its platform assigns, and its link and poll state.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onBegin;
        public Action onEnd;

        public int pollingSeconds = 30;

        public volatile bool isLinked;
        public volatile bool isOnline;

        public virtual void Dispose()
        {
        }
    }
}
