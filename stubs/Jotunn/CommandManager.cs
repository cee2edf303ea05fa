// Stand-in for Jotunn's CommandManager: keeps the mods' console commands and registers each into
// the game's Terminal.commands once the console is up (at once when added later). The game passes
// the typed words with the command word first; the command's Run gets the words after it.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager instance;
        private static readonly ManualLogSource log = new ManualLogSource("Jotunn");

        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();
        private bool terminalReady;

        public static CommandManager Instance => instance ??= new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
            {
                log.LogWarning("Console command without a name was not added");
                return;
            }
            ConsoleCommand old = commands.FirstOrDefault(c => c.Name == cmd.Name);
            if (old != null)
            {
                if (old.GetType() != cmd.GetType())
                {
                    log.LogWarning("Console command " + cmd.Name + " already exists, not added");
                    return;
                }
                // The same command again (e.g. its plugin loaded again): the new one replaces it.
                commands.Remove(old);
            }
            commands.Add(cmd);
            if (terminalReady)
            {
                Register(cmd);
            }
        }

        internal void RegisterAll()
        {
            terminalReady = true;
            foreach (ConsoleCommand cmd in commands)
            {
                Register(cmd);
            }
        }

        private static void Register(ConsoleCommand cmd)
        {
            var command = new Terminal.ConsoleCommand(cmd.Name, cmd.Help,
                args => cmd.Run(args.Args.Skip(1).ToArray()),
                isCheat: cmd.IsCheat,
                optionsFetcher: () => cmd.CommandOptionList());
            Terminal.commands[command.Command] = command;
        }
    }
}
