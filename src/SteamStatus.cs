using System;
using System.Threading;
using System.Threading.Tasks;

namespace GModAddonShrinker
{
    /// <summary>
    /// Steam's status line for this program while the window is open. Steam not running means no
    /// status, silently; nothing here holds the window up.
    /// </summary>
    public static class SteamStatus
    {
        static readonly object gate = new object();
        static SteamSession session;
        static Timer pump;
        static bool stopped;

        public static void Start()
        {
            stopped = false;
            Task.Run(() =>
            {
                try
                {
                    if (!SteamSession.SteamRunning()) return;
                    var s = SteamSession.OpenForStatus();
                    lock (gate)
                    {
                        // Stop may have come first; then the session is given straight back.
                        if (stopped || session != null) { s.Dispose(); return; }
                        session = s;
                        s.SetStatus("Shrinking an addon");
                        pump = new Timer(_ => SteamSession.RunCallbacks(), null, 0, 1000);
                    }
                }
                catch { }
            });
        }

        public static void Stop()
        {
            lock (gate)
            {
                stopped = true;
                if (pump != null) { pump.Dispose(); pump = null; }
                if (session == null) return;
                try { session.ClearStatus(); SteamSession.RunCallbacks(); }
                catch { }
                session.Dispose();
                session = null;
            }
        }
    }
}
