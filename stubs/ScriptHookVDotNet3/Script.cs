// Stand-in for ScriptHookVDotNet v3's GTA.Script (ScriptHookVDotNet and GTA V cannot run here).
// The host (Host.cs) creates each script and raises its KeyDown and Tick events.
using System;
using System.Threading;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;

        // Le jeu continue pendant l'attente : ici le temps réel passe.
        public static void Wait(int ms)
        {
            // Blocks the whole host loop, so no other script ticks and no key arrives meanwhile.
            // ScriptHookVDotNet's Wait instead lets the game keep running.
            Thread.Sleep(ms);
        }

        public static void Yield()
        {
            Thread.Sleep(0);
        }

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseKeyDown(Keys key)
        {
            KeyDown?.Invoke(this, new KeyEventArgs(key));
        }
    }
}
