/*
 * Level logic on top of the engine level. On load it disables collisions for the pair 1 and 2 and,
 * in the full version, strips trigger group 2 and the "Demo" collision body; a purchase during
 * play does the same strip and opens a confirmation. It opens the "BlackScreen" layer on finishing
 * and closes it on waiting, spins enabled relic triggers while playing, and routes incoming
 * network messages by code to handlers that update the bot, the triggers or the local character.
 */
using Engine;
using Engine.Games;
using Engine.Games.Action;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Online;
using Engine.Online.API;
using Engine.Physics;
using Engine.Physics.API;

namespace AvatarHorror
{
    public class CGameLevel : CLevel
    {
        //--- Private data ---

        private CPropertyParser mLevelProperties;

        //---- Public methods ---

        public CGameLevel(CLevelParams param)
            : base(param)
        {
            mLevelProperties = param.GetCustomProperties();
        }

        protected override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        //---- Protected methods ---

        protected override void OnFinalLoadingStep()
        {
            base.OnFinalLoadingStep();

            // Applied on every load, demo or full version, after the base loading step.
            Simulator.EnableCollisions(1, 2, false);

            // Full version removes the demo trigger areas and the collision model for the demo line
            if (!CPlatform.IsDemoVersion)
            {
                DisableTriggers(2);

                IBody demoBody = GetSceneryCollisionModel("Demo");
                // Skipped silently when the scenery has no "Demo" collision model.
                if (demoBody != null)
                {
                    Simulator.RemoveBody(demoBody);
                }
            }
        }

        /// <summary>
        /// Repeats the full-version cleanup from OnFinalLoadingStep for a level that was loaded as
        /// the demo, then shows the confirmation layer.
        /// </summary>
        protected override void OnGamePurchased()
        {
            base.OnGamePurchased();

            // Remove demo triggers and collision model
            DisableTriggers(2);
            IBody body = GetSceneryCollisionModel("Demo");
            if (body != null)
            {
                Simulator.RemoveBody(body);
            }

            // Purchased confirmation
            LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
        }

        protected override void OnEnterWaitingState()
        {
            // This close is the counterpart of the "BlackScreen" opens in OnEnterFinishingState
            // and CLoadingScreen.OnOpen.
            base.OnEnterWaitingState();

            // Exit the black screen layer
            LayerManager.CloseLayer("BlackScreen");
        }

        protected override void OnEnterPlayingState()
        {
            base.OnEnterPlayingState();
        }

        protected override int OnLoopPlayingState(TTime elapsed)
        {
            // Relics are rotated before the base loop runs, so they still turn on a frame where
            // the base decides to change state.
            AnimateRelics(StateMachine.CurrentStateLoopTime);
            return base.OnLoopPlayingState(elapsed);
        }

        protected override void OnEnterFinishingState()
        {
            base.OnEnterFinishingState();

            // Stays open until the next waiting state closes it.
            LayerManager.OpenLayer("BlackScreen", null);
        }

        protected override void OnEnterResultsState()
        {
            base.OnEnterResultsState();
        }

        protected override void Restart()
        {
            base.Restart();
        }

        /// <summary>
        /// Dispatches by numeric code, and unknown codes are ignored. Each handler gets the message
        /// cast to its expected type; a failed cast arrives as null, and the handlers that take a
        /// message check for that.
        /// </summary>
        protected override void OnMessageReceived(CMessage msg, ISession session)
        {
            if (msg == null)
            {
                return;
            }

            switch (msg.Code)
            {
                case 307:
                    SyncBot(msg as CBotPositionMessage, session);
                    break;

                case 308:
                    SyncTrigger(msg as CTriggerMessage, session);
                    break;

                case (int)ECustomMessage.PlayerFrozen:
                    OnPlayerFrozenMessage();
                    break;

                case 309:
                    OnPlayerDamageMessage(msg as CPlayerDamageMessage);
                    break;
            }
        }

        /// <summary>
        /// Only a client in a playing session applies bot positions; on the host the message is
        /// ignored. Only the first bot is synced.
        /// </summary>
        private void SyncBot(CBotPositionMessage msg, ISession session)
        {
            if (msg != null && session != null && !session.IsHost && session.IsPlaying)
            {
                CBotCharacter bot = GetBotCharacter(0) as CBotCharacter;
                if (bot != null)
                {
                    bot.SyncPosition(msg);
                }
            }
        }

        /// <summary>
        /// Applied on both host and client while playing: the trigger goes to the first local
        /// character and to the remote character that sent the message. The remote call is made
        /// even when the index did not resolve, in which case it receives a null trigger.
        /// </summary>
        private void SyncTrigger(CTriggerMessage msg, ISession session)
        {
            if (msg != null && session != null && session.IsPlaying)
            {
                CTrigger trigger = GetTrigger(msg.TriggerIndex);

                CLocalCharacter avatar = GetLocalCharacter(0) as CLocalCharacter;
                if (avatar != null && trigger != null)
                {
                    avatar.SyncTrigger(trigger);
                }

                CRemoteCharacter remoteCharacter = GetRemoteCharacter(msg.SenderId) as CRemoteCharacter;
                if (remoteCharacter != null)
                {
                    remoteCharacter.SyncTrigger(trigger);
                }
            }
        }

        /// <summary>
        /// Does nothing unless both the first local character and the first bot exist.
        /// </summary>
        private void OnPlayerFrozenMessage()
        {
            CLocalCharacter avatar = GetLocalCharacter(0) as CLocalCharacter;
            CBotCharacter bot = GetBotCharacter(0) as CBotCharacter;
            if (avatar != null && bot != null)
            {
                avatar.Freeze(bot.HeadPosition);
            }
        }

        /// <summary>
        /// Adds the message's damage points to the first local character, if there is one.
        /// </summary>
        private void OnPlayerDamageMessage(CPlayerDamageMessage msg)
        {
            CLocalCharacter avatar = GetLocalCharacter(0) as CLocalCharacter;
            if (avatar != null && msg != null)
            {
                avatar.IncreaseDamage(msg.DamagePoints, true);
            }
        }

        /// <summary>
        /// The heading is computed from the total playing-state time, at 45 degrees per second, so
        /// it does not accumulate drift and every enabled relic shares it. Example: at 3 s the
        /// heading is 135 degrees, and a full turn takes 8 s. Each relic keeps its translation;
        /// only its facing is rewritten.
        /// </summary>
        private void AnimateRelics(TTime loopTime)
        {
            TAngle angle = new TAngle(loopTime.FloatSeconds * 45f, TAngle.EUnits.Degrees);
            TVector3 forwardXZ = angle.GetDirectionXZ();
            for (int i = 0, count = TriggersCount; i < count; i++)
            {
                CTrigger trigger = GetTrigger(i);
                if (trigger != null && trigger.Enabled && trigger.Id == (int)ETriggerId.Relic)
                {
                    TVector3 translation = trigger.ModelTransform.Translation;
                    trigger.ModelTransform = TMatrix.CreateWorld(translation, forwardXZ);
                }
            }
        }
    }
}
