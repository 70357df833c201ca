using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;

namespace LedManager
{
    /// <summary>
    /// The client channel to IRemoteService that every client of the pipe uses. Each call opens a
    /// new pipe connection, and the service takes one connection at a time (Mono's named pipes): a
    /// process makes one call at a time, and a call whose connection arrives while the service is
    /// still closing the previous one is reset before the request is read, so it is made again.
    /// </summary>
    public class RemoteServiceChannel : RealProxy
    {
        #region Atribut
        private const int connectionAttempts = 20;
        private const int attemptDelay = 50;
        private static readonly object oneCallAtATime = new object();
        private IRemoteService channel;
        #endregion

        private RemoteServiceChannel(IRemoteService channel) : base(typeof(IRemoteService))
        {
            this.channel = channel;
        }

        public static IRemoteService Create(ChannelFactory<IRemoteService> factory)
        {
            return (IRemoteService)new RemoteServiceChannel(factory.CreateChannel()).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    lock (oneCallAtATime)
                    {
                        object result = call.MethodBase.Invoke(channel, call.Args);
                        return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                    }
                }
                catch (TargetInvocationException e)
                {
                    if (!(e.InnerException is IOException) || attempt == connectionAttempts)
                    {
                        return new ReturnMessage(e.InnerException, call);
                    }
                }
                Thread.Sleep(attemptDelay);
            }
        }
    }
}
