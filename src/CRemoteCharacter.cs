/*
 * Represents another player whose transform arrives over the network. It builds a torch from
 * template properties and runs a sub-state machine of Alive, Dead and Ghost states inside the
 * playing state. Alive turns to Dead once damage is full, and a PlayerGhost message moves it to
 * Ghost, which hides the character and its torch. Along the way it counts relics picked through
 * SyncTrigger and records how long it stayed alive, and both feed the level results.
 */
using System;

using Microsoft.Xna.Framework;

using Engine;
using Engine.Animation;
using Engine.Commands;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Input;
using Engine.Logic;
using Engine.Online;
using Engine.Physics;
using Engine.Physics.API;

using Engine.Games.Action;

namespace AvatarHorror
{

	public class CRemoteCharacter : CGameCharacter
	{
		enum ESubState
		{
			Alive, Dead, Ghost
		}

		private int mPickedItems;
		private TTime mAliveTime;

		public CRemoteCharacter (Engine.Games.Action.CCharacterParams param) 
			: base (param)
		{
			// Set player model transform interpolation to true so that
			// the transforms are applied properly to the model. This is
			// because this character is a remote player, therefore the
			// target transform is updated internally through network messages.
			InterpolateModelPosition = true;

			// Init player data
			mPickedItems = 0;

			// Set torch instance
			string lightName = null;
			string lightModelName = null;
			string lightBoneName = null;
			string fireModelName = null;
			string fireBoneName = null;

			// Any property left null here reaches the torch as null; a null or empty light name
			// makes the torch skip creating a light.
			CPropertyParser templateParser = param.Template != null ? param.Template.GetCustomProperties () : null;
			if (templateParser != null)
			{
				lightName = templateParser.GetStringProperty ("FlashLightName");
				lightModelName = templateParser.GetStringProperty ("FlashLightModelName");
				lightBoneName = templateParser.GetStringProperty ("FlashLightBoneName");
				fireModelName = templateParser.GetStringProperty ("FireModelName");
				fireBoneName = templateParser.GetStringProperty ("FireBoneName");
			}

			// The light is cloned, not shared, so each remote character gets its own copy named
			// after the template light plus "_clone".
			FlashLight = new CFlashLight (lightName, lightModelName, TMatrix.Identity, lightBoneName, fireModelName, fireBoneName, 
				true, lightName + "_clone");

			StretchArm ();

			PreloadAnimation ((int)EAnimationId.Idle);
			PreloadAnimation ((int)EAnimationId.Run);
			PreloadAnimation ((int)EAnimationId.Fall);

			// The same handler is registered in both event slots of the fall animation.
			RegisterAnimationEventHandlers ((int)EAnimationId.Fall,
				new AnimationEventHandler (FallAnimationEventHandler),
				new AnimationEventHandler (FallAnimationEventHandler));

			SubStateMachine.AddState (new TState ((int)ESubState.Alive, OnEnterAliveSubState, OnLoopAliveSubState, OnLeaveAliveSubState));
			SubStateMachine.AddState (new TState ((int)ESubState.Dead, OnEnterDeadSubState, OnLoopDeadSubState, OnLeaveDeadSubState));
			SubStateMachine.AddState (new TState ((int)ESubState.Ghost, OnEnterGhostSubState, OnLoopGhostSubState, OnLeaveGhostSubState));

			AddSoundSource ((int)ESoundId.FootStep, "PlayerFootStep");
		}

		public override void Release ()
		{
			base.Release ();
			// The torch is released after the base character has released.
			FlashLight.Release ();
		}

		protected override void Restart ()
		{
			base.Restart ();
			// Ending the sub-state machine here means the sub-state starts over from Alive when
			// the playing state is entered again.
			SubStateMachine.End ();
		}

		protected override void InitCameras ()
		{
			base.InitCameras ();
			PlaceTorchOnHand ();
		}

		public override void Update (TTime elapsed)
		{
			base.Update (elapsed);
			ReceiveMessages ();
		}

		#region Play state

		protected override void OnEnterPlayingState ()
		{
			base.OnEnterPlayingState ();
			// Each playing session begins in the Alive sub-state with a zeroed relic count.
			SubStateMachine.Begin ((int)ESubState.Alive);
			ResetItemCounter ();
		}

		protected override int OnLoopPlayingState (TTime elapsed)
		{
			int result = base.OnLoopPlayingState (elapsed);
			return result;
		}

		protected override void OnLeavePlayingState ()
		{
			base.OnLeavePlayingState ();
			SubStateMachine.End ();
		}

		#endregion

		#region Finish state

		protected override void OnEnterFinishedState ()
		{
			base.OnEnterFinishedState ();
		}

		protected override int OnLoopFinishedState (TTime elapsed)
		{
			int result = base.OnLoopFinishedState (elapsed);
			PlaceTorchOnHand ();
			return result;
		}

		#endregion

		#region Alive sub-state

		private void OnEnterAliveSubState ()
		{
		}

		private int OnLoopAliveSubState (TTime elapsed)
		{
			PlaceTorchOnHand ();

			// The torch switches to ghost colours once the local player is dead; the check runs
			// each loop, but the setter only acts on the first change.
			if (LocalPlayerIsGhost () && !FlashLight.GhostMode)
			{
				FlashLight.GhostMode = true;
			}

			PlaySounds (LinearVelocity.Length);

			// Once FullDamage is set, the next loop moves the character to Dead.
			if (!FullDamage)
			{
				return (int)ESubState.Alive;
			}

			return (int)ESubState.Dead;
		}

		private void OnLeaveAliveSubState ()
		{
			// The time spent alive is kept for GetLevelResults.
			mAliveTime = SubStateMachine.CurrentStateLoopTime;
		}

		#endregion

		#region Dead sub-state

		private void OnEnterDeadSubState ()
		{
			ResetLinearVelocity ();
			ShowOnlineNotification (Name + " is dead", TTime.FromMilliseconds (3000));
		}

		private int OnLoopDeadSubState (TTime elapsed)
		{
			// Dead never leaves on its own; only the PlayerGhost message or the end of the machine
			// takes it out.
			ESubState result = ESubState.Dead;
			PlaceTorchOnHand ();
			return (int)result;
		}

		private void OnLeaveDeadSubState ()
		{
		}

		#endregion

		#region Ghost sub-state

		private void OnEnterGhostSubState ()
		{
			// The character is hidden but stays enabled, and the torch model, fire, smoke and
			// light are all switched off.
			Visible = false;
			Enabled = true;
			FlashLight.HideModel ();
			FlashLight.LightEnabled = false;
		}

		private int OnLoopGhostSubState (TTime elapsed)
		{
			ESubState result = ESubState.Ghost;
			return (int)result;
		}

		private void OnLeaveGhostSubState ()
		{
		}

		#endregion

		private void ResetItemCounter ()
		{
			mPickedItems = 0;
		}

		protected override void OnIncreasedDamage (int points)
		{
			base.OnIncreasedDamage (points);

			// Send to local make the blur on the screen
			CPlayerDamageMessage message = 
				new CPlayerDamageMessage { DamagePoints = points };
			// The damage is forwarded to the player whose online id this character carries.
			SendMessageToPlayer (message, CharacterParams.OnlineId);
		}

		private void PlaySounds (float velocity)
		{
			// The positive-velocity check also keeps the division below from running on zero. For
			// example, a speed of 2 gives a factor of 2 and a footstep interval of 0.5 seconds.
			if (velocity > 0.0f)
			{
				const float MaxTravelSpeed = 1.0f;
				float velocityFactor = velocity / MaxTravelSpeed;
				TTime soundInterval = TTime.FromSeconds (1.0f / velocityFactor);
				PlaySound3D (ESoundId.FootStep, soundInterval, Position);
			}
		}

		public override void Freeze (TVector3 lookAtTarget)
		{
			// Send the local player a msg so that the freeze
			// camera is adjusted to the current player.
			SendMessageToPlayer (new CMessage ((int)ECustomMessage.PlayerFrozen, true, true, false), CharacterParams.OnlineId);
		}

		private bool LocalPlayerIsGhost ()
		{
			bool result = false;

			CArray<TSharedCharacterData> data = CharacterParams.SharedData;
			// The loop stops at the first entry that is both local and dead.
			for (int i = 0, count = data.Size; !result && i < count; ++i)
			{
				TSharedCharacterData player = data.Get (i);
				result = player.mIsLocal && player.mIsDead;
			}

			return result;
		}

		protected override void OnMessageReceived (Engine.Online.CMessage msg, ISession session)
		{
			base.OnMessageReceived (msg, session);

			// A null message maps to code 0.
			ECustomMessage eMsg = (msg != null) ? (ECustomMessage)msg.Code : 0;
			switch (eMsg)
			{
				case ECustomMessage.PlayerGhost:
					{
						SubStateMachine.ChangeState ((int)ESubState.Ghost);
					}
					break;
				default:
					break;
			}
		}

		protected override CLevelResults.TEntry GetLevelResults (bool success)
		{
			// The score is the number of relics picked against a maximum of 1, and the time is the
			// alive time captured when leaving Alive.
			CLevelResults.TEntry entry = new CLevelResults.TEntry (Name)
			{
				mScore = mPickedItems,
				mMaxScore = 1,
				mTime = mAliveTime
			};

			return entry;
		}

		/// <summary>
		/// Sync the trigger state if necessary
		/// </summary>
		/// <param name="trigger">The trigger being evaluated</param>
		public void SyncTrigger (CTrigger trigger)
		{
			// Only triggers whose id matches the relic id add to the count; each call adds one.
			if (trigger != null && trigger.Id == (int)ETriggerId.Relic)
			{
				++mPickedItems;
			}
		}
	}

}
