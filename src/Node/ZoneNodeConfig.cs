/*
 * Node settings loaded from the properties file on top of the base zone node config: thread cap,
 * heap size, game data path and binary loading.
 */
using CommonLang.Property;

namespace XmdsServerNode.Node {
	public class ZoneNodeConfig : CommonAIServer.Node.ZoneNodeConfig {
        [Desc("预期最大线程使用数量", "系统")]
        public int SYSTEM_WORK_THREAD_COUNT = 1024;

        [Desc("预期最大内存使用数量", "系统")]
        public int SYSTEM_MAX_HEAP_SIZE_MB = 8192;
        [Desc("游戏资源路径")]
        public string GAME_DATA_ROOT_PATH = "/GameEditor/data";
        [Desc("读取BIN文件")]
        public bool GAME_DATA_DEFAULT_LOAD_FROM_BIN = false;
	}
}
