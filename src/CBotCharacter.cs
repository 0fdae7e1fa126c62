/*
 * Drives a hostile bot through a sub-state machine that runs inside the base class's playing
 * state. Its sub states are hidden, patrol, chase, search, undo chase, stalk, attack and an online
 * client state. Each playing loop refreshes mLevelProgress from the players' shared data, and that
 * value scales the bot's speed, view distance and stalk delay. Chase records positions into an
 * undo buffer, which the undo chase state walks back through. An attack is a roar animation whose
 * events start the attack animation, whose own event deals the damage. Online, the host sends the
 * bot's position, animation and chase music state to all players, and clients apply them through
 * SyncPosition.
 */
using System;
using System.Linq;
using Engine;
using Engine.Games;
using Engine.Logic;
using Engine.Games.Action;
using Engine.Audio;
using Engine.Physics;
using Engine.Animation;
using Engine.Online;


namespace AvatarHorror
{
    public class CBotCharacter : CGameCharacter
    {
        #region Sub Entity Id

        /// <summary>
        /// Ids of entities attached to the bot with AddSubEntity; the chase music player is the
        /// only one.
        /// </summary>
        enum ESubEntityId
        {
            ChaseMusicPlayer,
        }

        #endregion

        #region Sub State

        /// <summary>
        /// Sub states registered in the constructor; each loop callback returns the id of the state
        /// to run next, or its own id to stay. OnlineClient is registered only when playing online.
        /// </summary>
        enum ESubState
        {
            Hidden,
            Patrol,
            Chase,
            Search,
            UndoChase,
            Stalk,
            Attack,
            OnlineClient,
        }

        #endregion

        #region Fields

        /// <summary>
        /// Message id the host passes to SendMessageToAllPlayers for bot position updates.
        /// </summary>
        private const int BotPositionMessageId = 0;

        /// <summary>
        /// Parking spot far below the level where the bot waits, with its capsule disabled, while
        /// in the hidden state.
        /// </summary>
        private readonly TVector3 mHidePosition = new TVector3( 0f, -100f, 0f );
        /// <summary>
        /// Positions recorded while chasing, read back one at a time by the undo chase state and
        /// cleared by Reset.
        /// </summary>
        private CPositionBuffer mUndoBuffer = null;
        /// <summary>
        /// Last player found by FindTargetPlayer; a failed search leaves it unchanged, so the
        /// attack code still reaches the player found most recently.
        /// </summary>
        private TSharedCharacterData mTargetCharacterData;
        private float mViewDistanceMin = 0f;
        private float mViewDistanceMax = 0f;
        /// <summary>
        /// Highest level progress among the other characters, refreshed on every playing loop and
        /// used as the blend factor for speed, view distance and stalk delay.
        /// </summary>
        private float mLevelProgress = 0f;
        private float mStalkDistance = 0f;
        /// <summary>
        /// Counts down the stalk delay; cleared by Reset and on entering the stalk state.
        /// </summary>
        private TTime mStalkTimer;
        private float mStalkDelaySeconds = 0f;
        private CBotPositionMessage mPositionMessage = null;
        private CChaseMusicPlayer mChaseMusic = null;

        #endregion

        #region Construction

        public CBotCharacter( CCharacterParams param ) : base( param )
        {
            mUndoBuffer = new CPositionBuffer( 3f );
            mViewDistanceMin = param.CustomLevelProperties.GetFloatProperty( "BotViewDistanceMin" );
            mViewDistanceMax = param.CustomLevelProperties.GetFloatProperty( "BotViewDistanceMax" );
            mLevelProgress = 0f;
            mStalkDistance = param.CustomLevelProperties.GetFloatProperty( "BotStalkDistance" );
            mStalkDelaySeconds = param.CustomLevelProperties.GetFloatProperty( "BotStalkDelaySeconds" );
            mPositionMessage = new CBotPositionMessage();
            // Reset clears mUndoBuffer, so the buffer must be created above before this call.
            Reset();

            #region Register Animation Event Handlers

            // The roar animation gets a handler for two events (roar sound, then start of the
            // attack animation); the attack animation gets one that deals the damage.
            RegisterAnimationEventHandlers( (int)EAnimationId.Roar, (int i) => RoarAnimationEventHandler( i ), (int i) => RoarAnimationEventHandler( i ) );
            RegisterAnimationEventHandlers( (int)EAnimationId.Attack, (int i) => AttackAnimationEventHandler( i ) );

            #endregion

            #region Add Sub States

            SubStateMachine.AddState( new TState( (int)ESubState.Hidden,
                new TState.EnterCallback( OnEnterHiddenSubState ),
                new TState.LoopCallback( OnLoopHiddenSubState ),
                new TState.LeaveCallback( OnLeaveHiddenSubState ) ) );

            SubStateMachine.AddState( new TState( (int)ESubState.Patrol,
                new TState.EnterCallback( OnEnterPatrolSubState ),
                new TState.LoopCallback( OnLoopPatrolSubState ),
                new TState.LeaveCallback( OnLeavePatrolSubState ) ) );

            SubStateMachine.AddState( new TState( (int)ESubState.Chase,
                new TState.EnterCallback( OnEnterChaseSubState ),
                new TState.LoopCallback( OnLoopChaseSubState ),
                new TState.LeaveCallback( OnLeaveChaseSubState ) ) );

            SubStateMachine.AddState( new TState( (int)ESubState.Search,
                new TState.EnterCallback( OnEnterSearchSubState ),
                new TState.LoopCallback( OnLoopSearchSubState ),
                new TState.LeaveCallback( OnLeaveSearchSubState ) ) );

            SubStateMachine.AddState( new TState( (int)ESubState.UndoChase,
                new TState.EnterCallback( OnEnterUndoChaseSubState ),
                new TState.LoopCallback( OnLoopUndoChaseSubState ),
                new TState.LeaveCallback( OnLeaveUndoChaseSubState ) ) );

            SubStateMachine.AddState( new TState( (int)ESubState.Stalk,
                new TState.EnterCallback( OnEnterStalkSubState ),
                new TState.LoopCallback( OnLoopStalkSubState ),
                new TState.LeaveCallback( OnLeaveStalkSubState ) ) );

            SubStateMachine.AddState( new TState( (int)ESubState.Attack,
                new TState.EnterCallback( OnEnterAttackSubState ),
                new TState.LoopCallback( OnLoopAttackSubState ),
                new TState.LeaveCallback( OnLeaveAttackSubState ) ) );

            // The client-only state exists just in online games; OnEnterPlayingState begins it for
            // online clients.
            if ( PlayingOnline )
            {
                SubStateMachine.AddState( new TState( (int)ESubState.OnlineClient,
                    new TState.EnterCallback( OnEnterOnlineClientSubState ),
                    new TState.LoopCallback( OnLoopOnlineClientSubState ),
                    new TState.LeaveCallback( OnLeaveOnlineClientSubState ) ) );
            }

            #endregion

            #region Add Sound Sources

            AddSoundSource( (int)ESoundId.Attack, "DemonAttack" );
            AddSoundSource( (int)ESoundId.RoarOnAttack, "DemonRoarOnAttack" );
            AddSoundSource( (int)ESoundId.RoarOnChase, "DemonRoarOnChase" );
            AddSoundSource( (int)ESoundId.ChaseMusic, "ChaseMusic" );

            #endregion

            #region Add Chase Music

            // Uses the ChaseMusic source registered just above, so the sound sources must be added
            // before the player is created.
            mChaseMusic = new CChaseMusicPlayer( (int)ESubEntityId.ChaseMusicPlayer, GetSoundSource( (int)ESoundId.ChaseMusic ) );
            AddSubEntity( mChaseMusic );

            #endregion
        }

        public override void Release()
        {
            base.Release();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the bot to its start-of-level condition: invisible, route guide on its first
        /// node, no undo positions and a cleared stalk timer.
        /// </summary>
        void Reset()
        {
            #region Make This Character Invisible

            Visible = false;

            #endregion

            #region Reset Target Position To The First Route Node

            IBotGuide botGuide = BotGuide;
            if ( botGuide != null )
            {
                botGuide.ResetToFirstNode();
            }

            #endregion

            mUndoBuffer.Clear();
            mStalkTimer = new TTime();
        }

        #endregion

        #region Restart

        protected override void Restart()
        {
            base.Restart();
            // The sub-state machine is ended here and begun again only in OnEnterPlayingState.
            SubStateMachine.End();
            Reset();
        }

        #endregion

        #region Update

        public override void Update( TTime elapsed )
        {
            base.Update( elapsed );

            // SendPositionMessage runs on every online update; it sends only when its timer is due
            // and this machine hosts a playing session.
            if ( PlayingOnline )
            {
                SendPositionMessage( elapsed );
            }
        }

        #endregion

        #region On Pause

        protected override void OnPause( bool pause )
        {
            base.OnPause( pause );
        }

        #endregion

        #region Walk

        /// <summary>
        /// Sets a horizontal velocity and the matching walk or run animation. The direction's Y is
        /// dropped before normalizing, so all of the speed goes into ground movement; for example,
        /// RunSpeed 4 with speedFactor 1.5 gives a velocity of length 6. Nothing changes when
        /// CharacterTemplate is null.
        /// </summary>
        void Walk( bool run, TVector3 direction, float speedFactor )
        {
            if ( CharacterTemplate != null )
            {
                direction.Y = 0f;
                float speed = run ? CharacterTemplate.RunSpeed : CharacterTemplate.WalkSpeed;
                TVector3 velocity = direction.GetNormalized() * speed * speedFactor;
                velocity.Y = 0f;
                LinearVelocity = velocity;
                EAnimationId animationId = run ? EAnimationId.Run : EAnimationId.Walk;
                PlayAnimation( (int)animationId, false );
            }
        }

        #endregion

        #region OnEnterPlayingState

        protected override void OnEnterPlayingState()
        {
            base.OnEnterPlayingState();

            // As the bot jumps to the first route node at the beginning of a new level, the pathfinder must more tolerant with the distance left to the next route node

            PathFinder.StuckDistance = 0.03f;

            // Puts the bot on the guide's start position, then advances the guide with zero
            // elapsed time and a distance of two capsule radii.
            IBotGuide botGuide = BotGuide;
            if ( botGuide != null )
            {
                botGuide.SetSpline( CharacterParams );
                Position = botGuide.Position;
                AdvanceBotGuide( new TTime(), CapsuleRadius * 2f );
            }

            // A zero-length update runs the base update (and, online, the position message timer)
            // once before the bot is shown.
            Update( new TTime() );

            Visible = true;

            // Clients only mirror the host's bot, so they skip the AI states; everyone else starts
            // hidden.
            if ( PlayingOnlineAsClient )
            {
                SubStateMachine.Begin( (int)ESubState.OnlineClient );
            }
            else
            {
                SubStateMachine.Begin( (int)ESubState.Hidden );
            }
        }

        #endregion

        #region OnLoopPlayingState

        protected override int OnLoopPlayingState( TTime elapsed )
        {
            int nextState = base.OnLoopPlayingState( elapsed );

            // The pathfinder always plans from the current position. The bot faces its walk
            // direction except on clients, whose orientation comes from SyncPosition.
            PathFinder.StartPoint = Position;

            if ( PathFinder.ValidWalkDirection && !PlayingOnlineAsClient )
            {
                ForwardVector = PathFinder.WalkDirection;
            }

            // Read by the sub states through the speed, view distance and stalk delay formulas.
            mLevelProgress = GetLevelProgress();

            return nextState;
        }

        #endregion

        #region OnLeavePlayingState

        protected override void OnLeavePlayingState()
        {
            base.OnLeavePlayingState();
            // Ending the sub state stops all AI; the bot is then halted and set to idle.
            SubStateMachine.End();
            ResetLinearVelocity();
            PlayAnimation( (int)EAnimationId.Idle, false );
        }

        #endregion

        #region OnEnterFinishedState

        protected override void OnEnterFinishedState()
        {
            base.OnEnterFinishedState();
            // false leaves the ambient music faded out when the level finishes.
            mChaseMusic.FadeOut( false );
        }

        #endregion

        #region OnLoopFinishedState

        protected override int OnLoopFinishedState( TTime elapsed )
        {
            int nextState = base.OnLoopFinishedState( elapsed );
            // A loop count of 1 starts the fall animation once, on the first finished-state loop,
            // and only if a player is still alive.
            if ( StateMachine.CurrentStateLoopCount == 1 && AnyPlayersAlive() )
            {
                PlayAnimation( (int) EAnimationId.Fall, false );
            }
            return nextState;
        }

        #endregion

        #region Hidden Sub State

        /// <summary>
        /// PathFinder.EndPoint stashes the bot's real position while it is parked at mHidePosition.
        /// OnLeaveHiddenSubState reads it back, so EndPoint must not change while the bot is
        /// hidden.
        /// </summary>
        void OnEnterHiddenSubState()
        {
            PathFinder.EndPoint = Position;
            Position = mHidePosition;
            CapsuleEnabled = false;
        }

        int OnLoopHiddenSubState( TTime elapsed )
        {
            // Hidden lasts a single loop before patrol starts.
            return (int)ESubState.Patrol;
        }

        void OnLeaveHiddenSubState()
        {
            Position = PathFinder.EndPoint;
            CapsuleEnabled = true;
        }

        #endregion

        #region Patrol Sub State

        void OnEnterPatrolSubState()
        {
            // Without a guide the patrol target is the bot's own position.
            PathFinder.EndPoint = BotGuide != null ? BotGuide.Position : Position;
        }

        int OnLoopPatrolSubState( TTime elapsed )
        {
            ESubState nextState = ESubState.Patrol;
            float targetDistance = 0f;
            
            // A visible player switches straight to chase, aimed at that player's position.
            if ( FindTargetPlayer( ref mTargetCharacterData, out targetDistance  ) )
            {
                nextState = ESubState.Chase;
                PathFinder.EndPoint = mTargetCharacterData.mPosition;
            }
            else
            {
                IBotGuide botGuide = BotGuide;
                // At zero progress the bot stands idle. Once any player has made progress, it runs
                // along the guide, faster as progress grows; for example, progress 0.5
                // interpolates a speed factor of 1.5 between 1 and 2.
                if ( botGuide != null && mLevelProgress > 0f )
                {
                    float speedFactor = CMath.Lerp( 1f, 2f, mLevelProgress );
                    Walk( true, PathFinder.WalkDirection, speedFactor );
                    PathFinder.EndPoint = botGuide.Position;
                    AdvanceBotGuide( elapsed, CapsuleRadius * 2f );
                }
                else
                {
                    ResetLinearVelocity();
                    PlayAnimation( (int)EAnimationId.Idle, false );
                }
            }
            return (int)nextState;
        }

        void OnLeavePatrolSubState()
        {
        }

        #endregion

        #region Chase Sub State

        void OnEnterChaseSubState()
        {
            // Clears stuck time left over from earlier movement, so the four-second stuck check
            // below starts fresh.
            PathFinder.ClearStuckTimer();
        }

        int OnLoopChaseSubState( TTime elapsed )
        {
            ESubState nextState = ESubState.Chase;
            float targetDistance = 0f;
            bool targetExists = FindTargetPlayer( ref mTargetCharacterData, out targetDistance );

            // With no visible player, targetDistance stays CMath.LargeFloat, so the chase music
            // starts only when a visible player is nearer than 50.
            if ( !mChaseMusic.IsPlaying &&  targetDistance < 50f )
            {
                mChaseMusic.FadeIn();
            }

            // When the player is lost, EndPoint keeps the last seen position and the bot keeps
            // heading there.
            if ( targetExists )
            {
                PathFinder.EndPoint = mTargetCharacterData.mPosition;
            }

            if ( PathFinder.EndPointReached( CharacterParams.BotParams.AttackDistance ) )
            {
                #region We found our target player

                ResetLinearVelocity();
                // Arriving within attack distance attacks a visible player. Arriving at the last
                // seen spot with nobody visible starts a search and fades the chase music out,
                // bringing the ambient music back.
                nextState = ( targetExists ? ESubState.Attack : ESubState.Search );

                if ( nextState == ESubState.Search )
                {
                    mChaseMusic.FadeOut( true );
                }

                #endregion
            }
            else if ( CurrentAnimationId != (int)EAnimationId.Attack )
            {
                // Reached only while the attack animation isn't playing. More than 4 whole seconds
                // stuck makes the bot retrace its path in the undo chase state.
                if ( PathFinder.StuckTimer.IntSeconds > 4 )
                {
                    #region We got stuck during chasing

                    nextState = ESubState.UndoChase;
                    mChaseMusic.FadeOut( true );

                    #endregion
                }
                else
                {
                    #region Walk To The Player

                    // Increase bot speed dependent on level progress 

                    float speedFactor = targetDistance < 50f ? CMath.Lerp( 0.6f, 1f, mLevelProgress ) :
                        CMath.Lerp( 1f, 2f, mLevelProgress );

                    // The factor chosen above slows the bot near the player (between 0.6 and 1)
                    // and speeds it up farther away (between 1 and 2); at progress 0.5 that is 0.8
                    // within 50 and 1.5 beyond.
                    Walk( true, PathFinder.WalkDirection, speedFactor );
                    // Each chase step is stored so that undo chase can walk back along it.
                    mUndoBuffer.StorePosition( Position );

                    if ( targetExists && mChaseMusic.IsPlaying )
                    {
                        // Roars only while a player is seen and the music plays; the delay adds a
                        // random part to 3000 ms.
                        TTime delay = TTime.FromMilliseconds( 3000 + CMath.GetRandomInt( 5000 ) );
                        PlaySound3D( ESoundId.RoarOnChase, delay, HeadPosition );
                    }

                    #endregion
                }
            }
            return (int)nextState;
        }

        void OnLeaveChaseSubState()
        {
        }

        #endregion

        #region Search Sub State

        void OnEnterSearchSubState()
        {
        }

        int OnLoopSearchSubState( TTime elapsed )
        {
            ESubState nextState = ESubState.Search;
            float targetDistance = 0f;

            // Seeing a player again resumes the chase. Otherwise the bot idles and, after more
            // than 6 whole seconds, retraces its path.
            if ( FindTargetPlayer( ref mTargetCharacterData, out targetDistance ) )
            {
                nextState = ESubState.Chase;
                PathFinder.EndPoint = mTargetCharacterData.mPosition;
            }
            else
            {
                PlayAnimation( (int)EAnimationId.Idle, false );
                if ( SubStateMachine.CurrentStateLoopTime.IntSeconds > 6 )
                {
                    nextState = ESubState.UndoChase;
                }
            }
            return (int)nextState;
        }

        void OnLeaveSearchSubState()
        {
        }

        #endregion

        #region Undo Chase Sub State

        void OnEnterUndoChaseSubState()
        {
            #region Retrieve The First Undo Position

            TVector3 position = new TVector3();
            // If the buffer is empty, EndPoint keeps its old value; the loop then heads there and
            // switches to patrol once it is reached.
            if ( mUndoBuffer.RetrievePosition( ref position ) )
            {
                PathFinder.EndPoint = position;
            }

            #endregion
        }

        int OnLoopUndoChaseSubState( TTime elapsed )
        {
            ESubState nextState = ESubState.UndoChase;
            float targetDistance = 0f;

            // Players are ignored until the loop time exceeds 2 whole seconds; after that, a
            // visible player restarts the chase.
            if ( SubStateMachine.CurrentStateLoopTime.IntSeconds > 2 && FindTargetPlayer( ref mTargetCharacterData, out targetDistance ) )
            {
                #region New Target Player Found

                nextState = ESubState.Chase;
                PathFinder.EndPoint = mTargetCharacterData.mPosition;

                #endregion
            }
            else if ( PathFinder.EndPointReached( CapsuleRadius ) )
            {
                #region Try To Retrieve A New Undo Position

                // Each reached undo position pulls the next one from the buffer; an empty buffer
                // ends the retreat with patrol.
                TVector3 position = new TVector3();
                if ( mUndoBuffer.RetrievePosition( ref position ) )
                {
                    PathFinder.EndPoint = position;
                }
                else
                {
                    // The undo buffer is empty => no more undo positions

                    nextState = ESubState.Patrol;
                }

                #endregion
            }
            else
            {
                #region Walk To The Current Undo Position

                // Uses the same progress-scaled run speed as patrol.
                float speedFactor = CMath.Lerp( 1f, 2f, mLevelProgress );
                Walk( true, PathFinder.WalkDirection, speedFactor );

                #endregion
            }
            return (int)nextState;
        }

        void OnLeaveUndoChaseSubState()
        {
        }

        #endregion

        #region Stalk

        void OnEnterStalkSubState()
        {
            // The bot stops on entering and roars at once only if it is inside the camera frustum.
            ResetLinearVelocity();
            
            if ( InCameraFrustum )
            {
                PlaySound3D( ESoundId.RoarOnChase, new TTime(), HeadPosition );
            }

            mStalkTimer.Clear();
        }

        int OnLoopStalkSubState( TTime elapsed )
        {
            ESubState nextState = ESubState.Stalk;
            float targetDistance = 0f;
            bool targetExists = FindTargetPlayer( ref mTargetCharacterData, out targetDistance );

            if ( targetExists )
            {
                PathFinder.EndPoint = mTargetCharacterData.mPosition;
            }

            // Attack needs a visible player within attack distance. While the bot is in view, it
            // roars after 3000 ms plus a random part and keeps resetting the timer to
            // mStalkDelaySeconds * (1 - progress); for example, 10 s at progress 0.25 gives 7.5 s.
            // Once the bot is out of view, the timer counts down, and when it is spent the bot
            // searches.
            if ( targetExists && PathFinder.EndPointReached( CharacterParams.BotParams.AttackDistance ) )
            {
                // The bot got its target player

                nextState = ESubState.Attack;
            }
            else if ( InCameraFrustum )
            {
                TTime delay = TTime.FromMilliseconds( 3000 + CMath.GetRandomInt( 3000 ) );
                PlaySound3D( ESoundId.RoarOnChase, delay, HeadPosition );

                float delaySeconds = mStalkDelaySeconds * ( 1f - mLevelProgress );
                mStalkTimer = TTime.FromSeconds( delaySeconds );
            }
            else if ( mStalkTimer.IsPositive )
            {
                mStalkTimer -= elapsed;
            }
            else
            {
                nextState = ESubState.Search;
            }
            return (int)nextState;
        }

        void OnLeaveStalkSubState()
        {
        }

        #endregion

        #region Attack Sub State

        void OnEnterAttackSubState()
        {
            // The roar animation's events later play the roar sound and start the attack
            // animation.
            PlayAnimation( (int) EAnimationId.Roar, false );

            // Freezes the target found last, looked up by entity id; nothing happens if that
            // entity no longer exists.
            CGameCharacter targetCharacter = Engine.Logic.API.World.GetEntityAs<CGameCharacter>( mTargetCharacterData.mEntityId );
            if ( targetCharacter != null )
            {
                targetCharacter.Freeze( HeadPosition );
            }
        }

        int OnLoopAttackSubState( TTime elapsed )
        {
            ESubState nextState = ESubState.Attack;
            // Falls back to idle once the roar or attack animation has finished.
            if ( MainAnimationIsStopped )
            {
                PlayAnimation( (int) EAnimationId.Idle, false );
            }

            // Only online games leave this state from here, after more than 4 whole seconds,
            // returning to search with the music faded out.
            if ( PlayingOnline )
            {
                // When the bot does an attack the time needed to freeze the target player character may take more than 2 seconds
                if ( SubStateMachine.CurrentStateLoopTime.IntSeconds > 4 )
                {
                    nextState = ESubState.Search;
                    mChaseMusic.FadeOut( true );
                }
            }

            return (int)nextState;
        }

        void OnLeaveAttackSubState()
        {
        }

        #endregion

        #region OnlineClient Sub State

        void OnEnterOnlineClientSubState()
        {
            // Smooths the model between received positions while the host's messages drive the
            // bot; turned off again on leave.
            InterpolateModelPosition = true;
        }

        int OnLoopOnlineClientSubState( TTime elapsed )
        {
            ESubState nextState = ESubState.OnlineClient;
            return (int)nextState;
        }

        void OnLeaveOnlineClientSubState()
        {
            InterpolateModelPosition = false;
        }

        #endregion

        #region FindTargetPlayer

        /// <summary>
        /// Picks the nearest visible player among the other characters that are local or remote and
        /// alive, within a view distance blended from min to max by level progress (for example, 10
        /// and 30 at progress 0.5 give 20). playerData is written only on a hit, and distance is
        /// CMath.LargeFloat when no one is seen.
        /// </summary>
        bool FindTargetPlayer( ref TSharedCharacterData playerData, out float distance )
        {
            bool result = false;
            CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;
            int size = sharedData.Size;
            float targetDistance = CMath.LargeFloat;
            float rayLength = targetDistance;
            float viewDistance = CMath.Lerp( mViewDistanceMin, mViewDistanceMax, mLevelProgress );

            for ( int i = 0; i < size; ++i )
            {
                TSharedCharacterData data = sharedData.Get( i );
                if ( data.mEntityId != Id && ( data.mIsLocal || data.mIsRemote ) && !data.mIsDead )
                {
                    // Comparing against targetDistance keeps the closest visible player found so
                    // far.
                    if ( PlayerInSight( data.mPosition, data.mCapsuleHeight, viewDistance, out rayLength ) &&
                        rayLength < targetDistance )
                    {
                        playerData = data;
                        targetDistance = rayLength;
                        result = true;
                    }
                }
            }
            distance = targetDistance;
            return result;
        }

        /// <summary>
        /// Casts a ray from the bot's head to the middle of the target's capsule height. The target
        /// counts as seen when the ray length is positive, within viewDistance and unblocked;
        /// rayLength is set even when the test fails.
        /// </summary>
        bool PlayerInSight( TVector3 position, float capsuleHeight, float viewDistance,  out float rayLength )
        {
            bool inSight = false;

            #region Do Ray Test

	        ICollisionDetector collisionDetector = Engine.Physics.API.Simulator.CollisionDetector;
	        TVector3 rayStart = HeadPosition;
	        TVector3 rayEnd = position + new TVector3( 0f, capsuleHeight * 0.5f, 0f );
	        TVector3 rayDirection = rayEnd - rayStart;
	        rayLength = rayDirection.Length;

	        if ( rayLength > 0f && rayLength <= viewDistance )
	        {
		        // The collision ray takes a unit direction plus a length, so the vector is
		        // normalized only after its length has been taken.
		        rayDirection.Normalize();
                inSight = !collisionDetector.RayIntersectsAnything( rayStart, rayDirection, rayLength );
	        }

            #endregion

            return inSight;
        }

        /// <summary>
        /// Returns the highest progress of any local or remote character other than the bot, dead
        /// ones included, or 0 when there are none.
        /// </summary>
        float GetLevelProgress()
        {
            float result = 0f;
            CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;
            int size = sharedData.Size;

            for ( int i = 0; i < size; ++i )
            {
                TSharedCharacterData data = sharedData.Get( i );
                if ( data.mEntityId != Id && ( data.mIsLocal || data.mIsRemote ) )
                {
                    result = CMath.Max( result, data.mLevelProgress );
                }
            }

            return result;
        }

        /// <summary>
        /// True as soon as one local or remote character other than the bot is alive, and the loop
        /// stops at that point; dead characters leave the result false.
        /// </summary>
        bool AnyPlayersAlive()
        {
            bool result = false;
            CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;
            int size = sharedData.Size;

            for ( int i = 0; i < size && !result; ++i )
            {
                TSharedCharacterData data = sharedData.Get( i );
                if ( data.mEntityId != Id && ( data.mIsLocal || data.mIsRemote ) )
                {
                    result = !data.mIsDead;
                }
            }

            return result;
        }

        #endregion

        #region AnimationEventHandlers

        /// <summary>
        /// Roar event 0 plays the roar sound, and event 1 starts the attack animation, which leads
        /// to AttackAnimationEventHandler. Other indexes do nothing.
        /// </summary>
        void RoarAnimationEventHandler( int eventIndex )
        {
            switch ( eventIndex )
            {
                case 0:
                    PlaySound3D( ESoundId.RoarOnAttack, new TTime(), HeadPosition );
                    break;

                case 1:
                    PlayAnimation( (int)EAnimationId.Attack, false );
                    break;
            }
        }

        /// <summary>
        /// Every attack animation event damages the target found last, if it still exists, and
        /// plays the attack sound at the bot's head.
        /// </summary>
        void AttackAnimationEventHandler( int eventIndex )
        {
            TVector3 attackPosition = HeadPosition;
            CGameCharacter targetCharacter = Engine.Logic.API.World.GetEntityAs<CGameCharacter>( mTargetCharacterData.mEntityId );
            if ( targetCharacter != null )
            {
                targetCharacter.IncreaseDamage( CharacterParams.BotParams.AttackDamage, true );
            }
            PlaySound3D( ESoundId.Attack, new TTime(), attackPosition );
        }

        #endregion

        #region SendPositionMessage

        /// <summary>
        /// The timer advances on every call and is cleared when due even if nothing is sent, so
        /// only a host in a playing session sends, at the message's own rate.
        /// </summary>
        void SendPositionMessage( TTime elapsed )
        {
            mPositionMessage.UpdateTimer( elapsed );
            if ( mPositionMessage.TimeToSend )
            {
                mPositionMessage.ClearTimer();
                ISession session = Engine.Online.API.SessionManager.Session;
                if ( session != null && session.IsHost && session.IsPlaying )
                {
                    mPositionMessage.Position = Position;
                    mPositionMessage.LinearVelocity = LinearVelocity;
                    mPositionMessage.Orientation = Orientation;
                    mPositionMessage.AnimationId = CurrentAnimationId;
                    // CustomBool carries whether the chase music is playing, so clients can mirror
                    // it in SyncPosition.
                    mPositionMessage.CustomBool = mChaseMusic.IsPlaying;
                    session.SendMessageToAllPlayers( BotPositionMessageId, mPositionMessage );
                }
            }
        }

        #endregion

        #region SyncPosition

        /// <summary>
        /// Applies a host update to a client's bot only while it is in the OnlineClient state; in
        /// other states, and for null messages, nothing happens.
        /// </summary>
        public void SyncPosition( CBotPositionMessage msg )
        {
            if ( msg != null && SubStateMachine.CurrentStateId == (int)ESubState.OnlineClient )
            {
                msg.AddDelay();
                Position = msg.Position;
                LinearVelocity = msg.LinearVelocity;
                Orientation = msg.Orientation;
                PlayAnimation( msg.AnimationId, false );

                // The music follows the host's flag, fading in or out only when the local state
                // differs.
                if ( msg.CustomBool && !mChaseMusic.IsPlaying )
                {
                    mChaseMusic.FadeIn();
                }
                else if ( !msg.CustomBool && mChaseMusic.IsPlaying )
                {
                    mChaseMusic.FadeOut( true );
                }
            }
        }

        #endregion
    }
}
