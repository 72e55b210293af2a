/*
 * Starts a zone node in a fixed order. It reads zone_server_config.properties into NodeConfig and
 * optionally overrides the data path. It then installs the zone factory and message codec, writes
 * the codec list to disk, loads editor templates, loads anti-cheat settings and caps the thread
 * pool's worker threads. Registering notification message types comes last. The results are kept
 * in static properties, so the last Init call wins, and other classes such as the codec read them
 * directly.
 */
using System;
using System.IO;
using CommonAI;
using CommonAI.Zone;
using CommonAI.Zone.ZoneEditor;
using CommonLang;
using CommonLang.IO;
using CommonLang.Log;
using CommonLang.Protocol;
using CommonLang.Vector;
using XmdsCommonServer.Plugin;
using XmdsServerNode.CheatingDeath;

namespace XmdsServerNode.Node
{
	public class ZoneNodeManager {

		/// <summary>
		/// Set by Init and shared by the whole process. They stay null until Init runs.
		/// </summary>
		public static ZoneNodeManager Instance { get; private set; }
        public static System.IO.DirectoryInfo StartupPath { get; private set; }
		public static ZoneNodeConfig NodeConfig { get; private set; }
        public static InstanceZoneFactory ZoneFactory { get; private set; }
        public static MessageFactoryGenerator MessageFactory { get; private set; }
        public static EditorTemplates Templates { get; private set; }

		Logger log = LoggerFactory.GetLogger("ZoneNodeManager");

        public Node.Interface.IServerProxy ServerProxy { get; private set; }

        public virtual void Init(string startup_path, Interface.IServerProxy proxy, string dataPath = null) {
            System.Console.WriteLine("logger name : " + log.GetType().Name);
            Instance = this;
            ServerProxy = proxy;
            StartupPath = new DirectoryInfo(startup_path);
            log.Info("********************************************************");
            log.Info("# 加载配置文件");
			log.Info("********************************************************");

            NodeConfig = new ZoneNodeConfig();
			Properties prop = Properties.LoadFromResource(startup_path + "/zone_server_config.properties", "=");
            log.Info(startup_path + "/zone_server_config.properties");
            foreach (var key in prop.Keys)
            {
                log.Info(string.Format("  {0} = {1}", key, prop[key]));
            }

            prop.LoadFields(NodeConfig);
            // A data path passed in by the caller takes priority over the one in the config file.
            if(dataPath != null) {
                NodeConfig.GAME_DATA_ROOT_PATH = dataPath;
            }

            // This must be set before the templates are constructed below, because they read it.
            EditorTemplates.DEFAULT_LOAD_FROM_BIN = NodeConfig.GAME_DATA_DEFAULT_LOAD_FROM_BIN;
            log.Info(" 资源目录 : " + NodeConfig.GAME_DATA_ROOT_PATH);

            // Copies the update interval into the shared constant used by the game logic.
            XmdsConstConfig.GAME_UPDATE_INTERVAL_MS = NodeConfig.GAME_UPDATE_INTERVAL_MS;
			log.Info("********************************************************");
            ZoneFactory = new ZoneNodeServerFactory(proxy);
            // The factory is installed first, because MessageCodec is read from TemplateManager
            // right after.
            TemplateManager.setFactory(ZoneFactory);
            MessageFactory = TemplateManager.MessageCodec;
            // Writes the list of all registered message types into the startup folder for
            // inspection.
            System.IO.File.WriteAllText(StartupPath + "/codec.txt", MessageFactory.ListAll(""));
            log.Info("********************************************************");
            log.Info("# 加载模板数据");
            log.Info("********************************************************");
			Templates = new EditorTemplates(NodeConfig.GAME_DATA_ROOT_PATH, MessageFactory, false);
            Templates.LoadAllTemplates(false, false);
            TemplateManager.Formula.BindLogger(LoggerFactory.GetDefLogger());

            log.Info("********************************************************");
            log.Info("# 初始化防作弊");
            log.Info("********************************************************");
			Properties cheating_death_config = Properties.LoadFromResource(startup_path + "/cheating_death_config.properties", "=");
            log.Info(startup_path + "/cheating_death_config.properties");
            CheatingDeathManager.Init(cheating_death_config);
			int workerThreads, completionPortThreads;
			System.Threading.ThreadPool.GetMaxThreads(out workerThreads, out completionPortThreads);
			// Only the worker thread limit changes; the completion port limit keeps its current
			// value.
			System.Threading.ThreadPool.SetMaxThreads(NodeConfig.SYSTEM_WORK_THREAD_COUNT, completionPortThreads);
			log.Info("********************************************************");
			log.Info("初始化完成");

            // Notification types are registered last. A name looked up before this point resolves
            // to null.
            R2bNotify.R2bNotifyManager.Init();
		}

        public virtual void Shutdown() {
            
        }
	}
}
