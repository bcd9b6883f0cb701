using SDL;
using static SDL.SDL3;

namespace BloodborneLauncher.Core;

/// <summary>
/// The launcher's own reading of the connected game controllers (for the Controls page), done
/// with SDL3 on a thread of its own. A launch stops it so the game has the controllers to itself.
/// </summary>
public static class SdlPad
{
    private static Thread? _thread;
    private static volatile bool _stop;

    /// <summary>The names of the controllers connected now; empty while not reading.</summary>
    public static IReadOnlyList<string> Pads { get; private set; } = [];

    /// <summary>Raised on the reading thread when a controller connects or disconnects.</summary>
    public static event Action? Changed;

    public static void Start()
    {
        if (_thread is { IsAlive: true }) return;
        _stop = false;
        _thread = new Thread(Run) { IsBackground = true, Name = "SdlPad" };
        _thread.Start();
    }

    /// <summary>Cheap when never started: it touches SDL only through the reading thread, so
    /// a machine without the SDL library never loads it here.</summary>
    public static void Stop()
    {
        var t = _thread;
        if (t == null) return;
        _stop = true;
        t.Join(2000);
        _thread = null;
    }

    private static void Run()
    {
        try
        {
            // SDL's event pump belongs to the thread that initialised it, so init, polling and
            // quit all happen here.
            if (!SDL_Init(SDL_InitFlags.SDL_INIT_GAMEPAD)) return;
            try
            {
                while (!_stop)
                {
                    // Pumping is what makes SDL notice controllers coming and going; the queued
                    // events themselves are not needed, the list below says it all.
                    SDL_PumpEvents();
                    SDL_FlushEvents(SDL_EventType.SDL_EVENT_FIRST, SDL_EventType.SDL_EVENT_LAST);
                    Set(Read());
                    Thread.Sleep(250);
                }
            }
            finally { SDL_Quit(); }
        }
        // Without the native library (or SDL failing to start) there is simply no controller list.
        catch (Exception) { }
        finally { Set([]); }
    }

    private static List<string> Read()
    {
        using var ids = SDL_GetGamepads();
        var names = new List<string>();
        if (ids != null)
            for (var i = 0; i < ids.Count; i++) names.Add(SDL_GetGamepadNameForID(ids[i]) ?? "Controller");
        return names;
    }

    private static void Set(List<string> names)
    {
        if (names.SequenceEqual(Pads)) return;
        Pads = names;
        Changed?.Invoke();
    }
}
