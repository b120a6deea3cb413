/*
 * Holds a setting's name and its config value, both as text.
 */
namespace Chaos.GameLauncher
{
    public class SettingOption
    {
        public string	m_name         ;
        public string	m_config_value ;
    }
}
