using System;
using System.IO;
using xmds_battle_server.CYVATROModule;
using XmdsServerNode.Node;

namespace xmds_battle_server
{
    /// <summary>
    /// Starts the node: the arguments are the start-up folder (default: the shipped one beside the
    /// program) and an optional game data root that overrides the configured one.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : null, args.Length > 1 ? Path.GetFullPath(args[1]) : null);
            // Serves until standard input closes.
            while (Console.In.ReadLine() != null)
            {
            }
        }

        /// <summary>
        /// Loads the node and runs the start-up checks on its templates.
        /// </summary>
        public static ZoneNodeManager Start(string startupPath = null, string dataPath = null)
        {
            var manager = new ZoneNodeManager();
            manager.Init(startupPath ?? Path.Combine(AppContext.BaseDirectory, "startup"), new ServerProxy(), dataPath);
            CheckConfigModule.CheckActiveSkillAttackRange(ZoneNodeManager.Templates);
            return manager;
        }
    }
}
