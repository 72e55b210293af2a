/*
 * Catches players who move farther than their move speed allows. OnPlayerEnter attaches one
 * MoveSpeedChecker per player when the check is enabled. The checker listens to the player's
 * events, keeps the last known position, and on updates that follow a client position action
 * compares the distance moved with the distance the speed allows. Excess distance builds up; each
 * time the sum passes the limit the player is transported back. When that happens more often than
 * the configured count, the player is locked and an exception event is queued. While locked, each
 * update pulls the player back to the last recorded position.
 */
using CommonLang;
using CommonLang.Log;
using XmdsCommonServer.Plugin.Units;
using XmdsCommonServer.Plugin;
using CommonAI.Zone;
using XmdsCommonServer.Message;
using CommonAI.Zone.Instance;
using CommonAI.Zone.Helper;
using CommonLang.Util;
using CommonLang.Vector;

namespace XmdsServerNode.CheatingDeath
{
    public static class  CheatingDeathManager
    {
        /// <summary>
        /// Anti-cheat settings must be loaded before players enter, because OnPlayerEnter reads the
        /// enable switch.
        /// </summary>
        public static void Init(CommonLang.Properties cfg_prop) {
            CheatingDeathConfig.Load(cfg_prop);			
        }

        /// <summary>
        /// The checker is stored on the player under this attribute key. Looking it up before
        /// creating one means a second enter call does not attach a second checker with duplicate
        /// event subscriptions.
        /// </summary>
        private const string MOVE_SPEED_CHECKER_KEY = "__MoveSpeedChecker";
        public static void OnPlayerEnter(CommonAI.Zone.Instance.InstancePlayer player) {
            if(CheatingDeathConfig.ENABLE_MOVE_SPEED_CHECKER) {
                MoveSpeedChecker checker = player.GetAttributeAs<MoveSpeedChecker>(MOVE_SPEED_CHECKER_KEY);
                if(checker == null) {
                    checker = new MoveSpeedChecker(player);
                    player.SetAttribute(MOVE_SPEED_CHECKER_KEY, checker);
                }
            }
        }

        /// <summary>
        /// Builds a report with the player UUID, the UUID of the player's parent instance and the
        /// given reason, then queues it on the player's own event queue.
        /// </summary>
        public static void SendPlayerException(InstancePlayer actor, string reason) {
            PlayerExceptionEventB2R ex_evt = new PlayerExceptionEventB2R();
            ex_evt.playerId = actor.PlayerUUID;
            ex_evt.instanceId = actor.Parent.UUID;
            ex_evt.reason = reason;
            actor.queueEvent(ex_evt, false);
        }
    }

    public class MoveSpeedChecker {
        private static CommonLang.Log.Logger _log;
		private static CommonLang.Log.Logger log { get { 
            if(_log == null) _log = CommonLang.Log.LoggerFactory.GetLogger("GapChecker"); 
                return _log; 
            } }

		/// <summary>
		/// The constructor needs an XmdsInstancePlayer: the cast gives null for other player types,
		/// and the subscription that follows would then throw.
		/// </summary>
		readonly XmdsInstancePlayer mActor;
		/// <summary>
		/// Position at the end of the previous update. Movement is measured from it, and a cheater
		/// is transported back to it.
		/// </summary>
		Vector2 mLastPos = new Vector2();
		/// <summary>
		/// Time of the last checked update. The interval can span several frames when updates
		/// without a position action are skipped.
		/// </summary>
		long mLastCheckTime = CUtils.CurrentTimeMS;
        /// <summary>
        /// Set by a client position action and cleared once checked, so only frames with reported
        /// movement are measured.
        /// </summary>
        bool mCheckFlag = false;

        /// <summary>
        /// Running sum of distance moved beyond the allowance, and the number of times that sum
        /// went over the limit.
        /// </summary>
        float over_move_distance = 0;
        float over_move_tick = 0;

		public MoveSpeedChecker(CommonAI.Zone.Instance.InstancePlayer player) {
            mActor = player as XmdsInstancePlayer;
			mActor.OnUpdate += MActor_OnUpdate;
            mActor.OnObjectSendingEvent += MActor_OnObjectSendingEvent;
            mActor.OnHandleAction += MActor_OnHandleAction;
            mActor.OnRemoved += MActor_OnRemoved;
            mActor.OnRegionTransport += MActor_OnRegionTransport;
            mLastPos.SetX(mActor.X);
            mLastPos.SetY(mActor.Y);
        }

        /// <summary>
        /// Stops the update, sending-event and action handlers once the player leaves the zone, so
        /// no more checks run for it.
        /// </summary>
        private void MActor_OnRemoved(CommonAI.Zone.Instance.InstanceUnit unit) {
            mActor.OnUpdate -= MActor_OnUpdate;
            mActor.OnObjectSendingEvent -= MActor_OnObjectSendingEvent;
            mActor.OnHandleAction -= MActor_OnHandleAction;
        }

        /// <summary>
        /// After a region transport, the new position becomes the reference so the jump is not
        /// counted as movement.
        /// </summary>
        private void MActor_OnRegionTransport() {
            mLastPos.SetX(mActor.X);
            mLastPos.SetY(mActor.Y);
        }

        private void MActor_OnHandleAction(CommonAI.Zone.Instance.InstanceUnit unit, CommonAI.Zone.ObjectAction act) {
            if(act is UnitUpdatePosAction) {
                mCheckFlag = true;
            }
        }
        /// <summary>
        /// Clears the flag so the next update skips the check.
        /// </summary>
        public void setFrameNotCheckFlag() {
            mCheckFlag = false;
        }
        /// <summary>
        /// A forced position sync from the server also resets the reference, for the same reason.
        /// </summary>
        private void MActor_OnObjectSendingEvent(CommonAI.Zone.Instance.InstanceZoneObject obj, ref CommonAI.Zone.ObjectEvent evt) {
            if(evt is UnitForceSyncPosEvent) {
                mLastPos.SetX(mActor.X);
                mLastPos.SetY(mActor.Y);
            }
        }

		/// <summary>
		/// Checks only when not locked and a position action arrived since the last check. A cheat
		/// result locks the player for the configured time and reports "speed too faster".
		/// </summary>
		private void MActor_OnUpdate(CommonAI.Zone.Instance.InstanceUnit unit) {
            if(!mActor.IsLock) {
                if(mCheckFlag) {
                    mCheckFlag = false;
                    long now = CUtils.CurrentTimeMS;
                    int interval = (int)(now - mLastCheckTime);
                    mLastCheckTime = now;
                    if(CheckCheating(interval)) {
                        mActor.Lock(CheatingDeathConfig.CHEATER_LOCK_TIME_MS);
                        CheatingDeathManager.SendPlayerException(mActor, "speed too faster");
                    }
                }
            } else {
                // While locked, every frame sends the player back to the last position, holding
                // them in place for the lock time.
                mActor.transport(mLastPos.X, mLastPos.Y, false, 0);
            }
			// The end-of-frame position is recorded on every path, including after a pull-back, so
			// the next frame measures from here.
			mLastPos.SetX(mActor.X);
			mLastPos.SetY(mActor.Y);
		}

		/// <summary>
		/// Example with an allowance of 0.5 and a movement of 2 per checked frame (excess 1.5),
		/// limit 3 and count 2: after two frames the sum is 3.0, which is not over the limit. The
		/// third frame brings it to 4.5, so the sum is reset, the tick count becomes 1 and the
		/// player is pulled back. The tick count has to reach 3 before the check returns true.
		/// </summary>
		protected virtual bool CheckCheating(int intervalMS) {
            if(mActor.CurrentActionStatus == UnitActionStatus.Move) {
                float allowed = MoveHelper.GetDistance(intervalMS, mActor.MoveSpeedSEC);
                float moved = MathVector.getDistance(mLastPos.X, mLastPos.Y, mActor.X, mActor.Y);
                float excess = moved - allowed;
                over_move_distance += excess;
                // Slower-than-allowed frames pay off earlier excess, but the sum is floored at
                // zero so slow movement cannot bank credit.
                if(over_move_distance < 0) {
                    over_move_distance = 0;
                } else if(over_move_distance > CheatingDeathConfig.TOTAL_EXCEPTION_MOVE_DISTANCE_LIMIT) {
                    over_move_distance = 0;
                    over_move_tick++;
                    mActor.transport(mLastPos.X, mLastPos.Y, false, 0);
                    if(over_move_tick > CheatingDeathConfig.TOTAL_EXCEPTION_COUNT) {
                        over_move_tick = 0;
                        return true;
                    }
                }
                return false;
            } else {
                // When not moving, the time's allowance drains the built-up excess. Only when it
                // is fully drained is the over-limit count forgiven too.
                float allowed = MoveHelper.GetDistance(intervalMS, mActor.MoveSpeedSEC);
                over_move_distance -= allowed;
                if(over_move_distance < 0) {
                    over_move_tick = 0;
                    over_move_distance = 0;
                }
                return false;
            }
		}

		protected void PrintSpeed(float delta, float moveDistance, float expectDistance) {
		}
	}
}
