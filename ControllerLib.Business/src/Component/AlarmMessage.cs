using System.Collections.Generic;
using System.Linq;
using ControllerLib.Business.Model;
using ControllerModel;
using Opc.Ua.Reference.Client.Device;

namespace ControllerLib.Business.Component
{
    /// <summary>
    /// 报警信息: the active alarms, each under the number of the server that raised it (AlarmGroup),
    /// with its text in the current language.
    /// </summary>
    public class AlarmMessage
    {
        private readonly Dictionary<int, Dictionary<string, string>> AlarmLanguage;

        public AlarmMessage(Dictionary<int, Dictionary<string, string>> AlarmLanguage)
        {
            this.AlarmLanguage = AlarmLanguage ?? new Dictionary<int, Dictionary<string, string>>();
        }

        public AsyncObservableCollection<SysAlarmModel> AlarmLists { get; } = new AsyncObservableCollection<SysAlarmModel>();

        /// <summary>
        /// Items with value true become active alarms of the server, the others are cleared.
        /// The callers hold AlarmLists.LockRefresh.
        /// </summary>
        public void AlarmChange(int serverNum, List<Item> alarmItems)
        {
            string group = serverNum.ToString();
            foreach (Item item in alarmItems)
            {
                SysAlarmModel active = AlarmLists.FirstOrDefault(a => a.AlarmGroup == group && a.AlarmCode == item.LanguageCode);
                if ((bool)item.Value && active == null)
                {
                    string text = null;
                    if (AlarmLanguage.TryGetValue(serverNum, out var texts)) texts.TryGetValue(item.LanguageCode, out text);
                    AlarmLists.Add(new SysAlarmModel { AlarmGroup = group, AlarmCode = item.LanguageCode, AlarmNote = text ?? item.Name });
                }
                else if (!(bool)item.Value && active != null)
                {
                    AlarmLists.Remove(active);
                }
            }
        }
    }
}
