// Stand-in for ScriptHookVDotNet v3's GTA.UI.Notification (GTA V cannot run here): the host prints each one.
namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message, bool blinking = false)
        {
            ScriptHookVDotNet3.Host.Notify(message);
        }
    }
}
