// Stand-in for the Valheim dedicated server's ZNet (players and world saving) and MessageHud (on-screen messages),
// with only the members the plugin and the example host call. It saves no world: it prints what the server would do.
using System;
using System.Runtime.CompilerServices;

public class ZNet
{
    // Players now connected, set by the host as they join and leave
    public int Players { get; set; }

    public int GetNrOfPlayers()
    {
        return Players;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        Console.WriteLine($"[Server] World saved (sync: {sync}).");
        MessageHud.instance.MessageAll(MessageHud.MessageType.TopLeft, "World saved");
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft
    }

    public static MessageHud instance = new MessageHud();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageAll(MessageType type, string text)
    {
        Console.WriteLine($"[Every player sees, {type}] {text}");
    }
}
