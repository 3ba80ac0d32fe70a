using System;
using System.ServiceModel;

namespace Ralsavel.Internal.LibCommon
{
    /// <summary>
    /// Where an IPC service point listens.
    /// </summary>
    public class IPC_Config
    {
        public string Host { get; set; } = "127.0.0.1";
        public ushort Port { get; set; }
        public string ServicePath { get; set; }
        public TimeSpan CommonTimeout { get; set; } = TimeSpan.FromMinutes(1);

        internal static NetTcpBinding Binding(TimeSpan timeout)
        {
            // Size limits are set to Int32.MaxValue on both sides; with WCF's defaults the
            // receiver would reject large messages.
            var b = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                OpenTimeout = timeout,
                CloseTimeout = timeout,
                SendTimeout = timeout,
                ReceiveTimeout = timeout,
            };
            b.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            b.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            return b;
        }

        internal static Uri Address(string host, ushort port, string path)
        {
            return new Uri(_g.W("net.tcp://{0}:{1}{2}", host, port, path));
        }
    }

    /// <summary>
    /// A WCF service host around a singleton implementation of TContract.
    /// </summary>
    public static class IPC_ServicePointT<TContract, TImpl> where TImpl : TContract
    {
        public static ServiceHost Create(IPC_Config cfg, TImpl instance)
        {
            // WCF accepts an instance here only if the service type is marked
            // InstanceContextMode.Single.
            var svh = new ServiceHost(instance, IPC_Config.Address(cfg.Host, cfg.Port, cfg.ServicePath));
            svh.AddServiceEndpoint(typeof(TContract), IPC_Config.Binding(cfg.CommonTimeout), "");
            svh.Open();
            return svh;
        }
    }

    /// <summary>
    /// A client of a service point on this machine.
    /// </summary>
    public class IPC_Client<TContract> : IDisposable
    {
        private readonly ChannelFactory<TContract> _factory;

        public IPC_Client(ushort port, string servicePath)
        {
            _factory = new ChannelFactory<TContract>(IPC_Config.Binding(TimeSpan.FromMinutes(1)),
                new EndpointAddress(IPC_Config.Address("127.0.0.1", port, servicePath)));
        }

        public void ExecuteCommand(Action<TContract> command)
        {
            var channel = _factory.CreateChannel();
            // A channel that throws, whether in command or in Close, is aborted before the
            // exception goes on; a faulted channel cannot be closed.
            try
            {
                command(channel);
                ((IClientChannel)channel).Close();
            }
            catch
            {
                ((IClientChannel)channel).Abort();
                throw;
            }
        }

        public void Dispose()
        {
            try { _factory.Close(); } catch { _factory.Abort(); }
        }
    }
}
