/*
 * Holds static anti-cheat settings for movement checks. Load overwrites these defaults from a
 * properties object and leaves them unchanged when the object is null.
 */
using CommonLang.Property;

namespace XmdsServerNode.CheatingDeath {
	public class CheatingDeathConfig {


        [Desc("允许检测位移作弊")]
        public static bool ENABLE_MOVE_SPEED_CHECKER = true;

        [Desc("位移异常累加总和")]
        public static float TOTAL_EXCEPTION_MOVE_DISTANCE_LIMIT = 3;

        [Desc("位移异常总和")]
        public static int TOTAL_EXCEPTION_COUNT = 2;

        [Desc("作弊者锁定时间")]
        public static int CHEATER_LOCK_TIME_MS = 15000;


		public static void Load(CommonLang.Properties cfg) {
			if(cfg != null) {
				cfg.LoadStaticFields(typeof(CheatingDeathConfig));
			}
		}
	}
}
