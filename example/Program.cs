// Example host: does the part of BepInEx and Unity, which create the plugin and call its Awake,
// then runs one Valheim server stand-in from commands typed one a line.
// The launch arguments stay in place, so -backupshort/-backuplong reach the plugin.
using System;
using System.Reflection;
using ServerEmptyStopSave;

Plugin plugin = new Plugin();
// Awake is non-public and is reached by reflection, as Unity would call it; it must run before the
// first SaveWorld for the plugin to see any save.
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

ZNet server = new ZNet();
string line;
while ((line = Console.ReadLine()) != null && line != "quit")
{
    // The limit of 2 keeps the rest of the line, spaces and all, as the text of say.
    string[] words = line.Split(' ', 2);
    switch (words[0])
    {
        case "join":
            server.Players++;
            Console.WriteLine($"A player joined ({server.Players} online).");
            break;

        case "leave":
            // Extra leave commands keep the count at zero rather than going negative.
            server.Players = Math.Max(0, server.Players - 1);
            Console.WriteLine($"A player left ({server.Players} online).");
            break;

        case "autosave":
            MessageHud.instance.MessageAll(MessageHud.MessageType.TopLeft, "World save in 30s");
            server.SaveWorld(false);
            break;

        case "save":
            server.SaveWorld(true);
            break;

        case "say":
            MessageHud.instance.MessageAll(MessageHud.MessageType.TopLeft, words.Length > 1 ? words[1] : "");
            break;

        default:
            Console.WriteLine("Commands: join, leave, autosave, save, say TEXT, quit");
            break;
    }
}

// Shutdown save
server.SaveWorld(true);
