using System.Collections;
using System.Collections.Generic;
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

        /// <summary>
        /// The texts (word code, text) of the language that systemConfig "Language" names in LanguageDic, or null.
        /// </summary>
        public static Hashtable GetLanguageWords(Dictionary<string, string> systemConfig, Dictionary<string, Hashtable> LanguageDic)
        {
            return systemConfig.TryGetValue("Language", out string language) && LanguageDic != null && LanguageDic.TryGetValue(language, out Hashtable words) ? words : null;
        }
    }
}
