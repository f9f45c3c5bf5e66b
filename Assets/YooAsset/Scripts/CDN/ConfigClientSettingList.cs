/*
 * Linear search that returns the first loaded row whose name matches, or null when none does.
 */
using ALVELIA;

public class ConfigClientSettingList : TConfigList<ConfigClientSetting>
{
    public ConfigClientSetting FindClientSetting(string name)
    {
        foreach (ConfigClientSetting v in values)
        {
            if(v.name == name)
            {
                return v;
            }
        }
        return null;
    }
}
