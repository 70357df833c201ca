/*
 * Health check that flags disks in an alarm temperature band. Each run opens its own named-pipe
 * WCF channel to the local service and fetches the disk list. It closes the channel, then builds a
 * failure message that appends the quoted position of each disk whose SMART temperature is in
 * range. Nothing is kept between runs.
 */
using Microsoft.WindowsServerSolutions.NetworkHealth.Engine;
using ZallaTec.Dashboard.Health.Resources;
using LedManager;
using System.ServiceModel;
using System;
using System.Collections.Generic;

namespace ZallaTec.Dashboard.Health
{
    class DiskTooHotDefinition:IBinaryAction<bool>
    {
        #region Interface implementation
        // The code that actually performs the action.
        public ActionResult<bool> Run(IActionContext context)
        {
            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            // Streamed transfer must match the binding the service endpoint listens with, or the
            // channel cannot talk to it.
            binding.TransferMode = TransferMode.Streamed;
            // The pipe address has to equal the one the service hosts on.
            ChannelFactory<IRemoteService> channelFactory = new ChannelFactory<IRemoteService>(binding, "net.pipe://localhost/DraraRix");
            channelFactory.Open();

            IRemoteService client = RemoteServiceChannel.Create(channelFactory);

            List<DiskInfo> diskInfo;
            try
            {
                diskInfo = client.GetDisksInfo();
            }
            catch
            {
                // On a failed call the factory, and the channel it made, are aborted, not left open.
                channelFactory.Abort();
                throw;
            }

            // Closing here is safe because the disk list is already copied into local memory.
            channelFactory.Close();

            bool diskError = false;
            String alertMessage = Localization.DiskTooHot; 
            foreach (DiskInfo disk in diskInfo)
            {
                // The band is half-open: with bounds 50 and 60, a disk at 50 is flagged, but one
                // at 60 or above is not.
                if (disk.SmartTemp >= LedController.temperaturebound1 && disk.SmartTemp < LedController.temperaturebound2)
                {
                    diskError = true;
                    // Each flagged disk adds its quoted position and a space, e.g. the base text
                    // followed by "2" and a space.
                    alertMessage = alertMessage + "\"" + disk.DiskPosition + "\" ";
                }
                   
            }
            if(diskError)
            {
                return new ActionResult<bool>(false, alertMessage);
            }
            // An empty disk list also reports normal.
            return new ActionResult<bool>(true, Localization.DiskTempNormal);
        }
        #endregion
    }
}
