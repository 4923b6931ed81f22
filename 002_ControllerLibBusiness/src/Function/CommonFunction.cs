using System.Net.NetworkInformation;

namespace ControllerLib.Business.Function
{
    public static class CommonFunction
    {
        /// <summary>
        /// True when the address answers a ping within a second.
        /// </summary>
        public static bool GetIPLinkState(string ip)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    return ping.Send(ip, 1000).Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                return false;
            }
        }
    }
}
