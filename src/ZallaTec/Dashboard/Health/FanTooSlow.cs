/*
 * Health check that fails when the fan turns too slowly. Each run opens a named-pipe WCF channel
 * to the local service and reads the fan speed once. It closes the channel, then compares the
 * reading with the controller's minimum speed.
 */
using Microsoft.WindowsServerSolutions.NetworkHealth.Engine;
using ZallaTec.Dashboard.Health.Resources;
using LedManager;
using System.ServiceModel;

namespace ZallaTec.Dashboard.Health
{
    class FanTooSlow:IBinaryAction<bool>
    {
        #region Interface implementation
        // The code that actually performs the action.
        public ActionResult<bool> Run(IActionContext context)
        {

            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            // Streamed mode must match the service's binding for the channel to connect.
            binding.TransferMode = TransferMode.Streamed;
            ChannelFactory<IRemoteService> channelFactory = new ChannelFactory<IRemoteService>(binding, "net.pipe://localhost/DraraRix");
            channelFactory.Open();

            IRemoteService client = RemoteServiceChannel.Create(channelFactory);

            int  fanSpeed;
            try
            {
                fanSpeed = client.GetFanSpeed();
            }
            catch
            {
                // On a failed call the factory, and the channel it made, are aborted, not left open.
                channelFactory.Abort();
                throw;
            }

            channelFactory.Close();

            // The comparison is strict: a speed exactly at FAN_MINI_SPEED passes as normal.
            if( fanSpeed <LedController.FAN_MINI_SPEED)
            {
                return new ActionResult<bool>(false, Localization.FanSlow);
            }

            return new ActionResult<bool>(true, Localization.FanNormal);
        }
        #endregion
    }
}
