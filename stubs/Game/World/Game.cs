// Stand-in for the game's session object and its screens: Game (started once the world exists;
// mods join its Start), Terminal/Console (registered commands run from a typed line, printed
// lines kept and written to stdout), MessageHud (messages printed as "[HUD] text" and kept),
// Minimap (pins kept in a list, open or closed) and the screens that only report whether they
// are up (InventoryGui, Menu, StoreGui, TextInput).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    public GameObject m_playerPrefab;
    public bool m_started;

    private void Awake()
    {
        instance = this;
    }

    // By now the network, the routed RPCs and the scene exist; mods postfix this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_started = ZRoutedRpc.instance != null;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public abstract class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // cheat commands need "devcommands" first, as in the game
    public static bool m_cheat;

    protected readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Context = context;
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool OnlyAdmin;
        public bool AllowInDevBuild;
        public bool AlwaysRefreshTabOptions;
        public bool RemoteCommand;

        private readonly ConsoleEvent action;
        private readonly ConsoleEventFailable actionFailable;
        private readonly ConsoleOptionsFetcher optionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher,
                alwaysRefreshTabOptions, remoteCommand, onlyAdmin)
        {
            this.action = action;
        }

        private ConsoleCommand(string command, string description, bool isCheat, bool isNetwork, bool onlyServer,
            bool isSecret, bool allowInDevBuild, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions,
            bool remoteCommand, bool onlyAdmin)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            this.optionsFetcher = optionsFetcher;
            // a command registers itself under its word
            commands[Command] = this;
        }

        public List<string> GetTabOptions() => optionsFetcher != null ? optionsFetcher() ?? new List<string>() : new List<string>();

        public bool ShowCommand(Terminal context) => !IsSecret && (!IsCheat || m_cheat);

        // Runs the command; a failable action's non-true result is printed.
        public bool RunAction(ConsoleEventArgs args)
        {
            if (action != null)
            {
                action(args);
                return true;
            }
            object result = actionFailable?.Invoke(args);
            if (result is bool ok && ok) return true;
            if (result != null && !(result is bool)) args.Context?.AddString(result.ToString());
            return result == null || (result is bool b && b);
        }
    }

    // The game's own commands; registered commands from mods join the same table.
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the available commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names)
            {
                ConsoleCommand c = commands[n];
                if (c.ShowCommand(args.Context)) args.Context?.AddString(c.Command + " - " + c.Description);
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
    }

    /// <summary>
    /// Each line is kept in m_chatBuffer and written to stdout; this stub draws no terminal window,
    /// unlike the game, which shows the lines on screen.
    /// </summary>
    public void AddString(string text)
    {
        text = text ?? "";
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    public IReadOnlyList<string> GetLines() => m_chatBuffer;

    // Runs one typed line: the first word picks the command, the whole line is its arguments.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        if (!skipAllowedCheck && cmd.IsCheat && !m_cheat)
        {
            if (!silentFail) AddString("'" + cmd.Command + "' needs cheats: type devcommands first");
            return false;
        }
        if (!skipAllowedCheck && cmd.OnlyServer && ZNet.instance && !ZNet.instance.IsServer())
        {
            if (!silentFail) AddString("'" + cmd.Command + "' runs on the server only");
            return false;
        }
        try
        {
            return cmd.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Command '" + cmd.Command + "' failed: " + e);
            return false;
        }
    }
}

public class Console : Terminal
{
    private static Console s_instance;
    public static Console instance => s_instance;

    public bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsVisible() => s_instance && s_instance.m_visible;

    public void Print(string text) => AddString(text);

    // A line typed into the console, echoed as the game shows it, then run.
    public bool Type(string line)
    {
        AddString("> " + line);
        return TryRunCommand(line);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public struct Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public float m_time;
    }

    private static MessageHud s_instance;
    public static MessageHud instance => s_instance;

    public readonly List<Message> m_messages = new List<Message>();

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>
    /// The message is only kept in m_messages and written to stdout as "[HUD] text", with " xN"
    /// added when amount is above 1; icon, delayed and priority are ignored, unlike the game, which
    /// shows the message on its HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool delayed = false, bool priority = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        m_messages.Add(new Message { m_type = type, m_text = text, m_amount = amount, m_time = Time.time });
        System.Console.WriteLine("[HUD] " + text + (amount > 1 ? " x" + amount : ""));
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
    }

    private static Minimap s_instance;
    public static Minimap instance => s_instance;

    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsOpen() => s_instance && s_instance.m_mode == MapMode.Large;

    /// <summary>
    /// The pin is only added to m_pins and returned; nothing is drawn on a map, unlike the game,
    /// which shows the pin's icon.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        PinData pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// The game's screens that pause the stare while one is up: each only knows whether it is shown.
public abstract class GameScreen<T> : MonoBehaviour where T : GameScreen<T>
{
    public static T instance { get; private set; }
    public bool m_visible;
    private void Awake() => instance = (T)this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public class InventoryGui : GameScreen<InventoryGui> { }

public class Menu : GameScreen<Menu> { }

public class StoreGui : GameScreen<StoreGui> { }

public class TextInput : GameScreen<TextInput> { }
