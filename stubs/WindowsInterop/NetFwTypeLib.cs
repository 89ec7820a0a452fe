// Zastupuje NetFwTypeLib - interop typovej kniznice Windows Firewall (FirewallAPI.dll, COM HNetCfg.FwPolicy2).
// Len volane cleny. Objekt politiky vytvara volajuci cez ProgID; na Linuxe ziadny COM server nie je.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4,
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_ALLOW = 1,
    }

    public interface INetFwPolicy2
    {
        bool get_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType);
        INetFwRules Rules { get; }
    }

    public interface INetFwRules : IEnumerable
    {
    }

    public interface INetFwRule
    {
        string Name { get; }
        string ApplicationName { get; }
        int Protocol { get; }
        int Profiles { get; }
        NET_FW_RULE_DIRECTION_ Direction { get; }
        NET_FW_ACTION_ Action { get; }
    }
}
