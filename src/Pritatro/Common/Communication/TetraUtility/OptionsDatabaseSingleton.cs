/*
 * Looks up options in appSettings under a joined key. For example, section "TetraCommunication"
 * and key "ForceHwId" read the entry "TetraCommunication.ForceHwId".
 */
using System.Configuration;

namespace Pritatro.Common.Communication.TetraUtility
{
    /// <summary>
    /// Options read from the application's settings, keyed "section.key".
    /// </summary>
    public class OptionsDatabaseSingleton
    {
        public static readonly OptionsDatabaseSingleton Instance = new OptionsDatabaseSingleton();

        private OptionsDatabaseSingleton()
        {
        }

        public string GetValue(string section, string key)
        {
            // A key that is not present gives null.
            return ConfigurationManager.AppSettings[section + "." + key];
        }
    }
}
