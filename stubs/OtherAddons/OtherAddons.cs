/*
 * Stand-ins for the two other add-ons that the add-on looks up by type name. SelfResurrection.Plugin
 * stands in for the legacy add-on, whose Update toggles its own menu on Home and logs it, the
 * per-frame work that HostCompat stops. SelfResurrectionFix.Plugin stands in for the sister add-on,
 * which has no behaviour here: being loaded is all it does.
 */
using BepInEx;
using UnityEngine;

namespace SelfResurrection
{
    [BepInPlugin("examplecreator.peak.selfresurrection", "SelfResurrection", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private bool _menuOpen;

        private void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Home))
                return;
            _menuOpen = !_menuOpen;
            Logger.LogInfo(_menuOpen ? "已打开自身菜单" : "已关闭自身菜单");
        }
    }
}

namespace SelfResurrectionFix
{
    [BepInPlugin("selfresurrectionfix", "SelfResurrectionFix", "1.1.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
