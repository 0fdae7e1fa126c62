/*
 * Drives the player's own character: input moves and turns it, a sub-state machine tracks whether
 * it is alive, frozen, dead or a ghost, and relic pickups count toward the level goal. The base
 * class's playing state begins and ends the sub-state machine and, on each loop, updates
 * endurance, which Walk drains while running and which refills otherwise, capped by distance to
 * teammates online. Online play adds a ghost state, broadcasts position and relic messages, and
 * takes relic counts from other players through SyncTrigger. Level results, scores and the level
 * reached come from the pickup counts, time alive and level time.
 */
using Engine;
using Engine.Input.API;
using Engine.Logic;
using Engine.Input;
using Engine.Audio.API;
using Engine.Animation;
using Engine.Graphics;
using Engine.Games.Action;
using Engine.Online;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Games.API;
using Engine.Online.API;
using Engine.Games;
using Microsoft.Xna.Framework;

namespace AvatarHorror
{
   public class CLocalCharacter : CGameCharacter
   {
      private CPlayerCamera mCamera;
      /// <summary>
      /// Relics this character picked itself; mRemotePickedItems counts those reported by other
      /// players, and the two together are measured against mTargetItems.
      /// </summary>
      private int mPickedItems;
      private int mRemotePickedItems;
      private int mTargetItems;
      /// <summary>
      /// Stamina from 0 up to GetMaxEndurance(); it sets run speed, heartbeat volume and, through
      /// mRunningForward, rumble.
      /// </summary>
      private float mEndurance;
      private float mEnduranceIncreaseRate;
      private float mEnduranceDecreaseRate;
      /// <summary>
      /// Set by Walk on frames where running is requested with endurance left, and cleared at the
      /// end of every playing-state loop, so endurance drains only on frames in which Walk ran.
      /// </summary>
      private bool mRunningForward;
      private bool mInvertYAxis;
      private bool mInvertXAxis;
      private TVector2 mAimingSensitivity;
      private bool mRumbleEnabled;
      /// <summary>
      /// Time spent in the Alive sub-state, stored when leaving it and reported as the level result
      /// time.
      /// </summary>
      private TTime mAliveTime;

      public bool Running
      {
         get;
         set;
      }

      /// <summary>
      /// Ghost is only added to the sub-state machine when playing online.
      /// </summary>
      private enum ESubState
      { 
         Alive, 
         Frozen, 
         Dead,
         Ghost
      }

      private enum ESubEntityId
      { 
         Camera 
      }

      public CLocalCharacter( CCharacterParams param ) : base( param )
      {
         mPickedItems = 0;
         mRemotePickedItems = 0;
         mEndurance = 1.0f;
         mInvertYAxis = false;
         mInvertXAxis = false;
         mAimingSensitivity = new TVector2( 1.0f, 1.0f );
         Running = false;

         CPropertyParser levelProperties = param.CustomLevelProperties;

         if( levelProperties != null )
         {
            // Without level properties mTargetItems stays 0, so ObjectiveAchieved is true from the
            // start.
            mTargetItems = levelProperties.GetIntProperty( "TargetItems" );
         }

         CPropertyParser templateProperties = ( param.Template != null ) ? param.Template.GetCustomProperties() : null;
         
         string flashLightName = null;
         string flashLightModelName = null;
         string flashLightBoneName = null;
         string fireModelName = null;
         string fireBoneName = null;

         if( templateProperties != null )
         {
            flashLightName = templateProperties.GetStringProperty( "FlashLightName" );
            flashLightModelName = templateProperties.GetStringProperty( "FlashLightModelName" );
            flashLightBoneName = templateProperties.GetStringProperty( "FlashLightBoneName" );
            fireModelName = templateProperties.GetStringProperty( "FireModelName" );
            fireBoneName = templateProperties.GetStringProperty( "FireBoneName" );
            // Without template properties both rates keep their default of zero, leaving endurance
            // unchanged over time.
            mEnduranceIncreaseRate = templateProperties.GetFloatProperty( "EnduranceIncreaseRate" );
            mEnduranceDecreaseRate = templateProperties.GetFloatProperty( "EnduranceDecreaseRate" );            
         }

         FlashLight = new CFlashLight( flashLightName, flashLightModelName, TMatrix.Identity, flashLightBoneName, fireModelName, fireBoneName, false, null );
         mCamera = new CPlayerCamera( (int)ESubEntityId.Camera, param.LocalIndex, false );
                  
         AddSubEntity( mCamera );

         StretchArm();        

         // Apply current user preferences.

         CProfileData profileData = GetProfileData();

         if( profileData != null )
         {
            mInvertYAxis = profileData.YAxisInverted;
            mInvertXAxis = profileData.XAxisInverted;
            mAimingSensitivity = GetAimingSensitivity( profileData );
            mRumbleEnabled = profileData.RumbleEnabled;
         }

         PreloadAnimation( (int)EAnimationId.Idle );
         PreloadAnimation( (int)EAnimationId.Walk );
         PreloadAnimation( (int)EAnimationId.Run );
         PreloadAnimation( (int)EAnimationId.Fall );

         // The Fall animation events are hooked only online, where dying can lead to the ghost
         // state.
         if( PlayingOnline )
         {
            RegisterAnimationEventHandlers( (int)EAnimationId.Fall, FallAnimationEventHandler, FallAnimationEventHandler );
         }

         // Each state gets enter, loop and leave callbacks; the loop callback returns the id of
         // the next sub-state, which is the same id to stay put.
         SubStateMachine.AddState( new TState( (int)ESubState.Alive, OnEnterAliveSubState, OnLoopAliveSubState, OnLeaveAliveSubState ) );
         SubStateMachine.AddState( new TState( (int)ESubState.Frozen, OnEnterFrozenSubState, OnLoopFrozenSubState, OnLeaveFrozenSubState ) );
         SubStateMachine.AddState( new TState( (int)ESubState.Dead, OnEnterDeadSubState, OnLoopDeadSubState, OnLeaveDeadSubState ) );

         if( PlayingOnline )
         {
            SubStateMachine.AddState( new TState( (int)ESubState.Ghost, OnEnterGhostSubState, OnLoopGhostSubState, OnLeaveGhostSubState ) );
         }

         AddSoundSource( (int)ESoundId.FootStep, "PlayerFootStep" );
         AddSoundSource( (int)ESoundId.HeartBeat, "HeartBeat" );
         AddSoundSource( (int)ESoundId.Fall, "Fall" );

      }


      public override void Release()
      {
         base.Release();

         FlashLight.Release();
      }


      public bool IsAlive
      {
         get { return SubStateMachine.CurrentStateId == (int)ESubState.Alive; }
      }

      public bool IsGhost
      {
         get { return SubStateMachine.CurrentStateId == (int)ESubState.Ghost; }
      }

      private CProfileData GetProfileData()
      {
         return ControllerManager.GetProfileData<CProfileData>( ControllerId );
      }

      private TVector2 GetAimingSensitivity( CProfileData profileData )
      {
         // Starts at 1 on both axes, so any setting other than Low or High, or a missing profile
         // or template, leaves sensitivity neutral.
         TVector2 aimingSensitivity = new TVector2( 1.0f, 1.0f );

         if( ( profileData != null ) && ( CharacterTemplate != null ) )
         {
            int value = profileData.AimingSensitivityX;

            switch( value )
            {
               // Low multiplies by the template factor and High divides by it: with a factor of
               // 0.5, Low gives 0.5 and High gives 2.
               case (int)EAimingSensitivity.Low:
                  aimingSensitivity.X *= CharacterTemplate.LookSensitivityFactor.X;
                  break;

               case (int)EAimingSensitivity.High:
                  aimingSensitivity.X /= CharacterTemplate.LookSensitivityFactor.X;
                  break;
            }

            value = profileData.AimingSensitivityY;

            switch( value )
            {
               case (int)EAimingSensitivity.Low:
                  aimingSensitivity.Y *= CharacterTemplate.LookSensitivityFactor.Y;
                  break;

               case (int)EAimingSensitivity.High:
                  aimingSensitivity.Y /= CharacterTemplate.LookSensitivityFactor.Y;
                  break;
            }
         }

         return aimingSensitivity;
      }


      protected override void Restart()
      {
         base.Restart();

         // Ends the sub-state machine so the next playing state starts again from Alive through
         // OnEnterPlayingState.
         SubStateMachine.End();
      }

      protected override void InitCameras()
      {
         base.InitCameras();
         
         mCamera.Activate();
         // Points the camera at the character and along its facing before the torch is attached to
         // the hand.
         mCamera.Target = Position;
         mCamera.LookAtVector = ForwardVector;

         PlaceTorchOnHand();
      }

      protected override void EnableDisplay( bool enable )
      {
         base.EnableDisplay( enable );
      }


      public override void Update( TTime elapsed )
      {
         base.Update( elapsed );

         if( PlayingOnline )
         {
            // Online, every update broadcasts this character's position to the other players.
            SendPositionMessageToAllPlayers( elapsed );
         }
      }


      protected override void OnPause( bool pause )
      {
         base.OnPause( pause );

         if( !pause )
         {
            // After unpausing, settings are read from the profile again so changes made in the
            // pause menu apply.
            CProfileData profileData = GetProfileData();

            if( profileData != null )
            {
                mInvertYAxis = profileData.YAxisInverted;
                mInvertXAxis = profileData.XAxisInverted;
                mAimingSensitivity = GetAimingSensitivity( profileData );
                mRumbleEnabled = profileData.RumbleEnabled;
            }
         }
      }

      protected override void OnTrigger( CTrigger trigger )
      {
         base.OnTrigger( trigger );

         if( trigger.Id == (int)ETriggerId.Relic )
         { 
            // The relic trigger is disabled so it cannot count twice; other players learn of the
            // pickup through the message sent below and count it in SyncTrigger.
            trigger.Disable();
            mPickedItems++;
            ShowItemCounter( false );
            SoundPlayer.PlaySound( "PickItem" ); 
               
            if( PlayingOnline )
            {
               SendTriggerMessageToAllPlayers( trigger );
            }
         }
         else if( trigger.Id == (int)ETriggerId.Demo )
         {
            if( Display != null )
            {
               Display.ClearTimedWindows();
               // Earlier timed windows are cleared so the purchase window shows on its own.
               Display.ShowWindow( "Purchase", true, TTime.FromMilliseconds( 500 ) );
            }
         }
      }


      public void ChangeCamera()
      {
         mCamera.ChangeCamera();
      }

      public void ResetCamera()
      {
         if( IsAlive )
         {
            // Turns the camera back to the character's facing; this does nothing unless the
            // character is alive.
            mCamera.LookAtVector = ForwardVector;
         }
      }

      public void ShowMarketplaceDialog()
      {
         CPlayerDisplay displayWithPurchaseWindow = Display as CPlayerDisplay;
         // The marketplace opens only while the purchase window, shown by a Demo trigger, is
         // open. Without purchase rights, a refusal dialog opens instead.
         bool showDialog = ( displayWithPurchaseWindow != null ) ? displayWithPurchaseWindow.PurchaseWindowOpen : false;
         IController controller = ControllerManager.GetController( ControllerId );

         if( showDialog )
         {
            if( ( controller != null ) && ( controller.CanPurchase ) )
            {
               CPlatform.ShowMarketplaceDialog( controller.PlayerIndex );
            }
            else
            {
               LayerManager.OpenLayer( "PurchaseNotAllowedDialog" );
            }
         }
      }


      public void Walk( TVector2 direction )
      {
         // Movement is only applied with a third-person camera while playing and alive; otherwise
         // the call changes nothing.
         if( mCamera.IsThirdPerson && ( CharacterTemplate != null ) && ( IsPlaying ) && IsAlive )
         {
            float walkSpeed = CharacterTemplate.WalkSpeed;
            float runSpeed = CharacterTemplate.RunSpeed;
            float speed = walkSpeed;

            if( Running )
            {
               // Endurance at or below 0.01 no longer counts as running forward, so it can start
               // to refill.
               mRunningForward = mEndurance > 0.01f;

               // Under 0.1 endurance the run speed fades toward walk speed: with walk 2, run 6 and
               // endurance 0.05, the blend is 0.5 and speed is 4.
               float blendFactor = ( mEndurance > 0.1f ) ? 1.0f : mEndurance * 10.0f;
               speed = CMath.Lerp( walkSpeed, runSpeed, blendFactor );
            }

            TVector3 lookAt = mCamera.LookAtVector;
            // The vertical part of the camera direction is dropped so looking up or down does not
            // change ground movement.
            lookAt.Y = 0.0f;

            TVector3 forwardStep = lookAt.GetNormalized() * direction.Y * speed;
            TVector3 rightStep = mCamera.RightVector * direction.X * speed;
            TVector3 step = forwardStep + rightStep;

            EAnimationId animId = EAnimationId.Idle;
            float animSpeed = 1.0f;

            if( walkSpeed > 0.0f && ( step.LengthSq > 0.0f ) )
            {
               speed = step.Length;
               ForwardVector = step.GetNormalized();
               animId = ( Running && speed > walkSpeed ) ? EAnimationId.Run : EAnimationId.Walk;
               // Running plays faster as speed nears run speed, clamped to 0.7–1.0; walking scales
               // by speed over walk speed, clamped to 0.25–1.0. With walk 2, run 6 and speed 4 the
               // run ratio is 0.5, raised to 0.7.
               animSpeed = ( Running && ( speed > walkSpeed ) && ( runSpeed > walkSpeed ) ) ? CMath.Clamp( (speed - walkSpeed) / (runSpeed - walkSpeed), 0.7f, 1.0f ) : CMath.Clamp( speed / walkSpeed, 0.25f, 1.0f );
            }

            PlayAnimation( (int)animId, false );
            SetAnimationSpeed( animSpeed );
            // The velocity uses the step's length along the new facing; a zero step gives zero
            // velocity with the idle animation.
            LinearVelocity = ForwardVector * step.Length;
         }
      }

      public void StopWalking()
      {
         if( mCamera.IsThirdPerson && IsPlaying && IsAlive )
         {
            ResetLinearVelocity();
            PlayAnimation( (int)EAnimationId.Idle, false );
         }
      }

      public void Look( TVector2 analog )
      {
         if( ( CharacterTemplate != null ) && ( IsPlaying ) )
         {
            // The turn amount is scaled by frame time, so turning speed does not depend on frame
            // rate.
            float elapsed = ElapsedTime.FloatSeconds;

            // Rotate camera.

            if( IsAlive || IsGhost )
            {
               Vector2 templateSpeed = CharacterTemplate.LookSpeed;
               // Turn amount is stick deflection times template look speed, frame time and profile
               // sensitivity, with its sign flipped when the axis is inverted.
               float speedHor = ( mInvertXAxis ? -analog.X : analog.X ) * templateSpeed.X * elapsed * mAimingSensitivity.X;
               float speedVert = ( mInvertYAxis ? -analog.Y : analog.Y ) * templateSpeed.Y * elapsed * mAimingSensitivity.Y;

               mCamera.LookHorizontal( new TAngle( speedHor ) );
               mCamera.LookVertical( new TAngle( speedVert ) );
            }
         }
      }
      

      protected override void OnEnterPlayingState()
      {
         base.OnEnterPlayingState();

         // Each playing state starts with full endurance and no running, before the sub-state
         // machine enters Alive.
         mEndurance = 1.0f;
         Running = false;
         mRunningForward = false;

         SubStateMachine.Begin( (int)ESubState.Alive );

         // Clears both pickup counts and shows the counter in its first-time form.
         ResetItemCounter();
      }

      protected override int OnLoopPlayingState( TTime elapsed )
      {
         int fsmState = base.OnLoopPlayingState( elapsed );
         
         PlaceTorchOnHand();

         if( SubStateMachine.CurrentStateId == (int)ESubState.Alive )
         {
            // Running rumble only updates while alive, so a dead or ghost character leaves the
            // right motor as it was.
            UpdateRunningRumble();
         }

         // A decrease rate of 0.5 over 0.1 seconds of running removes 0.05 endurance; the result
         // is then clamped to 0 and the current maximum.
         float enduranceChange = mRunningForward ? -mEnduranceDecreaseRate : mEnduranceIncreaseRate;

         mEndurance = CMath.Clamp( mEndurance + ( enduranceChange * elapsed.FloatSeconds ), 0.0f, GetMaxEndurance() );
         // Cleared here so Walk has to set it again next frame for the drain to continue.
         mRunningForward = false;

         return fsmState;
      }

      protected override void OnLeavePlayingState()
      {
         base.OnLeavePlayingState();

         SubStateMachine.End();
      }

      protected override void OnEnterFinishedState()
      {
         base.OnEnterFinishedState();

         // Only a living character is stopped and set to idle, so a dead character's fall
         // animation is left playing.
         if( IsAlive )
         {
            ResetLinearVelocity();
            PlayAnimation( (int)EAnimationId.Idle, false );
         }
      }

      protected override int OnLoopFinishedState( TTime elapsed )
      {
         int newState = base.OnLoopFinishedState( elapsed );
                  
         PlaceTorchOnHand();

         return newState;
      }


      private void OnEnterAliveSubState()
      {
      }

      private int OnLoopAliveSubState( TTime elapsed )
      {
         ESubState newState = ESubState.Alive;
         float velocity = LinearVelocity.Length;

         // While alive the camera follows the character every loop.
         mCamera.Target = Position;

         PlaySounds( velocity );

         return (int)newState;
      }

      private void OnLeaveAliveSubState()
      {
         // Read before leaving, so it holds the time spent in Alive during this stay.
         mAliveTime = SubStateMachine.CurrentStateLoopTime;
      }


      private void OnEnterFrozenSubState()
      {
         ResetLinearVelocity();
         PlayAnimation( (int)EAnimationId.Idle, false );
         // The character is hidden while its physics stays enabled, together with its capsule, and
         // the torch model is hidden as well.
         Visible = false;
         Enabled = true;
         CapsuleEnabled = true;
         FlashLight.HideModel();
      }

      private int OnLoopFrozenSubState( TTime elapsed )
      {
         ESubState newState = ESubState.Frozen;

         return (int)newState;
      }

      private void OnLeaveFrozenSubState()
      {
      }


      private void OnEnterDeadSubState()
      {
         PlayAnimation( (int)EAnimationId.Fall, false );
      }

      private int OnLoopDeadSubState( TTime elapsed )
      {
         ESubState newState = ESubState.Dead;
         float animTimeRelative;

         // HINT: when player is dying and the GPU is being overloaded, there is a strange bug that does not allow the "Main" animation to get to the ended, or at least to the blending threshold (AnimTimeRelative close to 1.0). For that reason, PlayerDying time is assumed and not getting to the end is allowed. This is a temporal solution until a patch is released to fix the problem.

         if( !CPlatform.IsXbox )
         {
            TTime timeDying = SubStateMachine.CurrentStateLoopTime;

            // On this path the fall is assumed to last three seconds: after 1.5 seconds the
            // relative time is 0.5, and it reaches 1 at three seconds.
            animTimeRelative = CMath.Clamp( timeDying.FloatSeconds / 3.0f, 0.0f, 1.0f );
         }
         else
         {
            animTimeRelative = MainAnimationTimeRelative;
         }

         mCamera.Fall( animTimeRelative );

         // On Xbox the state ends when the main animation stops; elsewhere it ends once the
         // assumed three seconds pass.
         bool endDeadState = ( CPlatform.IsXbox ) ? MainAnimationIsStopped : animTimeRelative >= 1.0f;

         if( endDeadState )
         {
            // The capsule is switched off once the fall is over.
            if( CapsuleEnabled )
            {
               CapsuleEnabled = false;
            }

            if( PlayingOnline )
            {
               if( AnyPlayersAlive() )
               {
                  if( !Engine.Gui.API.LayerManager.LayerIsOpen( "TransitionScreen" ) )
                  {
                     OpenTransitionScreen( "TransitionScreen", "You are a ghost now." );
                  }

                  // The ghost state starts only when more than four whole seconds have passed in
                  // Dead, giving the transition screen time to show.
                  if( SubStateMachine.CurrentStateLoopTime.IntSeconds > 4 )
                  {
                     newState = ESubState.Ghost;
                  }

               }
               else
               {
                  // With no remote player still alive, no one is left to follow, so the character
                  // finishes.
                  StateMachine.ChangeState( (int)EGameCharacterState.Finished );
               }

            }
            else
            {            
               StateMachine.ChangeState( (int)EGameCharacterState.Finished );
            }
         }

         return (int)newState;
      }

      private void OnLeaveDeadSubState()
      {
      }


      private void OnEnterGhostSubState()
      {
         // A ghost's torch gives no light, and its camera is unfrozen so it can follow a living
         // player.
         FlashLight.LightEnabled = false;

         mCamera.Unfreeze();
         mCamera.Target = GetFollowedPlayerPosition();

         // Tells every other player that this player is now a ghost.
         SendMessageToAllPlayers( new CMessage( (int)ECustomMessage.PlayerGhost, true, true, true ) );
      }

      private int OnLoopGhostSubState( TTime elapsed )
      {
         ESubState newState = ESubState.Ghost;
         
         if( AnyPlayersAlive() )
         {
            mCamera.Target = GetFollowedPlayerPosition();
         }
         else
         {
            // Once every remote player is dead the character finishes; the returned id stays
            // Ghost.
            StateMachine.ChangeState( (int)EGameCharacterState.Finished );
         }
         
         return (int)newState;
      }

      private void OnLeaveGhostSubState()
      {
      }

      private void ResetItemCounter()
      {
         mPickedItems = 0;
         mRemotePickedItems = 0;
         ShowItemCounter( true );
      }

      private void ShowItemCounter( bool firstTime )
      {
         CPlayerDisplay displayWithItemCounter = Display as CPlayerDisplay;

         if( displayWithItemCounter != null )
         {
            // Remaining relics are the target minus local and remote pickups: with a target of 10,
            // 3 local and 2 remote, it shows 5.
            int remainingItems = mTargetItems - ( mPickedItems + mRemotePickedItems );
                       
            displayWithItemCounter.ShowItemCounter( firstTime, remainingItems );
         }
      }

      private void OpenTransitionScreen( string layerName, string text )
      {
         // Nothing opens if no layer has this name.
         CLayer layer = LayerManager.GetLayer( layerName );

         if( layer != null )
         {
            layer.ChangeLabelText( "Text", text );
            LayerManager.OpenLayer( layer );
         }
      }

   
      protected override bool ObjectiveAchieved
      {
         get { return ( mPickedItems + mRemotePickedItems ) >= mTargetItems; }
      }

      protected override float LevelProgress
      {
         get
         {
            // A target of zero is treated as 1 to avoid dividing by zero; 3 of 10 relics gives
            // 0.3, and the result stays within 0–1.
            int scale = CMath.Max( mTargetItems, 1 );

            return CMath.Clamp( (float)( mPickedItems + mRemotePickedItems ) / scale, 0.0f, 1.0f );
         }
      }

      private int CalculateLevelScore( bool success )
      {
         // Time bonus: on success, 5 points for each second left of 1200, plus 100 per relic
         // picked locally, all times difficulty. With success at 300 s, 3 relics and difficulty 2:
         // (900*5 + 300) * 2 = 9600. On failure only relic points count.
         int remainingTime = success ? CMath.Max( 1200 - LevelTime.IntSeconds, 0 ) : 0;
         int itemPoints = mPickedItems * 100;

         return CharacterParams.LevelDifficulty * ( ( remainingTime * 5 ) + itemPoints );
      }

      protected override CLevelResults.TEntry GetLevelResults( bool success )
      {
         CLevelResults.TEntry levelResult = new CLevelResults.TEntry( Name );
         
         // The score here counts only relics picked by this character, not those reported by
         // others.
         levelResult.mScore = mPickedItems;
         levelResult.mMaxScore = mTargetItems;
         levelResult.mTime = mAliveTime;

         return levelResult;
      }

      protected override void StoreLevelResultsInProfile( int levelIndex, bool success )
      {
         CProfileData profileData = GetProfileData();

         // A success records the level reached, one past the level's index, when it is higher.
         if( success && ( profileData != null ) && ( profileData.LevelReached < levelIndex + 1 ) )
         {
            profileData.LevelReached = levelIndex + 1;
         }
      }

      protected override void SubmitScores( bool success )
      {
         if( CharacterParams.PublishScores )
         {
            // Scores are only computed and sent when the character parameters allow publishing,
            // and the same score goes to both the global and the local board.
            int score = CalculateLevelScore( success );

            ScoreBoardManager.InsertGlobalScore( CharacterParams.GameModeId, CharacterParams.StageId, Name, score );
            ScoreBoardManager.InsertLocalScore( CharacterParams.GameModeId, CharacterParams.StageId, Name, score );
         }
      }

      protected override void OnIncreasedDamage( int points )
      {
         base.OnIncreasedDamage( points );

         if( FullDamage )
         {
            // Full damage moves the sub-state to Dead, which plays the fall and then leads to a
            // ghost or to Finished.
            SubStateMachine.ChangeState( (int)ESubState.Dead );
         }

         // Every damage increase pulses the left motor at full strength for 200 ms while rumble is
         // enabled.
         ApplyImpactRumble();
      }

      private void PlaySounds( float velocity )
      {         
         CSource source = GetSoundSource( (int)ESoundId.FootStep );

         if( ( source != null ) && ( velocity > 0.0f ) )
         {
            // With a walk reference of 1, the gap between footsteps is one over the velocity: at
            // velocity 2 a new step plays once the source has been stopped for more than 0.5 s.
            float walkVelocity = 1.0f;
            float expectedFrequency = velocity / walkVelocity;
            float soundInterval = 1.0f / expectedFrequency;

            if( source.IsStopped )
            {
               if( source.StoppedTime.FloatSeconds > soundInterval )
               {
                  source.Play();
               }
            }
         }

         source = GetSoundSource( (int)ESoundId.HeartBeat );

         // The heartbeat starts below 0.9 endurance and gets louder as endurance falls, with a
         // floor of 0.1: endurance 0.3 gives volume 0.7, 0.85 gives 0.15.
         if( mEndurance < 0.9f && ( source != null ) && source.IsStopped )
         {
            source.Volume = CMath.Max( 1.0f - mEndurance, 0.1f );
            source.Play();
         }
      }

      private void UpdateRunningRumble()
      {
         IController controller = ControllerManager.GetController( ControllerId );

         if( ( controller != null ) && mRumbleEnabled )
         {
            // Light rumble on the right motor while running forward, none otherwise, and only when
            // the profile allows rumble.
            controller.RightMotorVibrationAmount = mRunningForward ? 0.15f : 0.0f;
            controller.RightMotorVibrationTimer = new TTime();
         }
      }

      private void ApplyImpactRumble()
      {
         IController controller = ControllerManager.GetController( ControllerId );

         if( ( controller != null ) && mRumbleEnabled )
         {
            controller.LeftMotorVibrationAmount = 1.0f;
            controller.LeftMotorVibrationTimer = TTime.FromMilliseconds( 200 );
         }
      }

      private bool AnyPlayersAlive()
      {
         bool playersAlive = false;
         CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;

         // Only remote entries count, and the loop stops at the first remote player still alive.
         for( int i = 0; ( i < sharedData.Size ) && !playersAlive; i++ )
         {
            TSharedCharacterData charData = sharedData.Get( i );

            playersAlive = charData.mIsRemote && !charData.mIsDead;
         }

         return playersAlive;
      }

      private TVector3 GetFollowedPlayerPosition()
      {
         TVector3 position = Position;
         CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;

         // The last remote player still alive in the shared list is chosen; with none, the
         // character's own position is returned.
         for( int i = 0; i < sharedData.Size; i++ )
         {
            TSharedCharacterData charData = sharedData.Get( i );

            if( charData.mIsRemote && !charData.mIsDead )
            {
               position = charData.mVisualPosition;
            }
         }

         return position;
      }

      /// <summary>
      /// Offline the cap is always 1. Online it falls as the average distance to living remote
      /// players grows: at 75 units the cap is 0.5, and from 135 units on it stays at the 0.1
      /// floor.
      /// </summary>
      private float GetMaxEndurance()
      {
         float bestMaxEndurance = 1.0f;
         
         if( PlayingOnline )
         {
            CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;
            int charCount = sharedData.Size;
            float averageDistance = 0.0f;
            int remotePlayerAliveCount = 0;

            for( int i = 0; i < charCount; i++ )
            {
               TSharedCharacterData charData = sharedData.Get( i );

               if( charData.mIsRemote && !charData.mIsDead )
               {
                  // Distance uses each player's mPosition, while GetFollowedPlayerPosition uses
                  // mVisualPosition.
                  averageDistance += ( charData.mPosition - Position ).Length;
                  remotePlayerAliveCount++;
               }
            }

            if( remotePlayerAliveCount > 0 )
            {
               averageDistance /= remotePlayerAliveCount;
               bestMaxEndurance = CMath.Max( 0.1f, 1.0f - CMath.Clamp( averageDistance / 150.0f, 0.0f, 1.0f ) );
            }
         }

         return bestMaxEndurance;
      }

      public override void Freeze( TVector3 lookAtTarget )
      {
         // Freezing only happens from Alive and only when the sub-state machine accepts the
         // change.
         if( IsAlive && SubStateMachine.ChangeState( (int)ESubState.Frozen ) )
         {
            TVector3 src = HeadPosition;
            TVector3 direction = ( lookAtTarget - src ).GetNormalized();
            // The camera sits 0.15 units from the head in the direction of the target and looks at
            // it.
            const float distFromHead = 0.15f;

            mCamera.Freeze( src + direction * distFromHead, lookAtTarget );
         }
      }

      /// <summary>
      /// Handles a relic pickup by another player: it counts toward the remote total and sends no
      /// message back out.
      /// </summary>
      public void SyncTrigger( CTrigger trigger )
      {
         if( ( trigger != null ) && ( trigger.Id == (int)ETriggerId.Relic ) )
         { 
            trigger.Disable();
            mRemotePickedItems++;
            ShowItemCounter( false );
            SoundPlayer.PlaySound( "PickItem" ); 
         }

      }

      


   }
}
