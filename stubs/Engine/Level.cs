// Stand-in for the game's engine: the game mode layer, its level and the characters of the level.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Engine.Asset;
using Engine.Graphics;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Logic;
using Engine.Online;
using Engine.Physics;
using Engine.Physics.API;
using Engine.Processes;
using Engine.Profiles.API;
using Engine.Reflection;

namespace Engine.Games.Action
{
    public interface IGameMode
    {
        bool IsOnlineMode { get; }
        int LevelRandomSeed { get; set; }
        CLevelParams CurrentLevelParams { get; }
        void SelectLevel(int levelIndex);
        void StartLevel();
        void PauseLevel(bool pause);
        void QuitLevel(bool closingAllLayers);
        void OnCancelLevelSetup();
    }

    /// <summary>
    /// The layer that plays levels of a game mode: 1 single player, 2 online.
    /// </summary>
    public class CGameMode : CLayer, IGameMode
    {
        private CLevel mLevel;
        private bool mPaused;

        public CGameMode(CLayerParams param) : base(param)
        {
        }

        public bool IsOnlineMode { get; protected set; }
        public bool IsOnlineHost { get; protected set; }
        public int LevelRandomSeed { get; set; }
        public CLevelParams CurrentLevelParams { get; private set; }
        public bool LevelActive { get { return mLevel != null; } }

        internal CLevel Level { get { return mLevel; } }

        protected virtual IFreeCamera FreeCamera { get { return null; } }

        private int GameModeId { get { return IsOnlineMode ? 2 : 1; } }

        public void SelectLevel(int levelIndex)
        {
            CurrentLevelParams = CDatabase.Singleton.GetLevelParams(GameModeId, levelIndex);
        }

        /// <summary>
        /// Opens the loading screen, creates the level and its characters, then opens the player
        /// display and, online, the notification window.
        /// </summary>
        public void StartLevel()
        {
            CDatabase database = CDatabase.Singleton;
            if (CurrentLevelParams == null)
            {
                SelectLevel(0);
            }
            CGameContext.Current.Random = new Random(LevelRandomSeed);
            LayerManager.OpenLayer(database.LoadingScreenName, null);
            CArena arena = new CArena(database.GetArenaParams(CurrentLevelParams.ArenaName));
            mLevel = CTypeRegistry.Create<CLevel>(database.LevelClass, CurrentLevelParams);
            CCharacterManager manager = CTypeRegistry.Create<CCharacterManager>(database.CharacterManagerClass, CurrentLevelParams);
            mPaused = false;
            mLevel.Load(manager, arena);
            LayerManager.OpenLayer(database.PlayerDisplayName, null);
            if (IsOnlineMode)
            {
                LayerManager.OpenLayer(CurrentLevelParams.NotificationLayerName, null);
            }
        }

        /// <summary>
        /// Releases the level and its characters, and closes the layers that it opened.
        /// </summary>
        public virtual void QuitLevel(bool closingAllLayers)
        {
            if (mLevel == null)
            {
                return;
            }
            CLevel level = mLevel;
            mLevel = null;
            mPaused = false;
            List<CLayer> open = LayerManager.Stack.Open;
            for (int i = open.Count - 1; !closingAllLayers && i > open.IndexOf(this); i--)
            {
                LayerManager.CloseLayer(open[i]);
            }
            level.Release();
        }

        public void PauseLevel(bool pause)
        {
            mPaused = pause;
            if (mLevel != null)
            {
                foreach (CCharacter character in mLevel.Characters.ToList())
                {
                    character.OnPause(pause);
                }
            }
        }

        public void OnCancelLevelSetup()
        {
            CloseThisLayer();
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
            if (mLevel != null && !mPaused)
            {
                mLevel.Update(elapsed);
            }
            if (mLevel != null && mLevel.ResultsClosed)
            {
                QuitLevel(false);
            }
        }

        protected CCharacter GetLocalCharacter(EControllerId controllerId)
        {
            return mLevel != null ? mLevel.Characters.FirstOrDefault(c => c.Params.Owner == CCharacterParams.EOwner.Local && c.ControllerId == controllerId) : null;
        }

        protected void RemoveCharacter(string name)
        {
            if (mLevel != null)
            {
                mLevel.RemoveCharacter(name);
            }
        }

        /// <summary>
        /// Escape or Start: the pause menu, with this game mode.
        /// </summary>
        protected void OnPause(TAction action, EControllerId controllerId)
        {
            if (mLevel != null)
            {
                LayerManager.OpenLayer(CDatabase.Singleton.PauseMenuName, this);
            }
        }

        /// <summary>
        /// Closing a game mode returns to its parent menu.
        /// </summary>
        protected override void CloseThisLayer()
        {
            bool wasOpen = IsOpen;
            base.CloseThisLayer();
            if (wasOpen && ParentMenuName != null)
            {
                LayerManager.OpenLayer(ParentMenuName, null);
            }
        }

        protected internal override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);
            if (mLevel != null)
            {
                QuitLevel(closingAllLayers);
            }
        }

        protected internal override void OnGamePurchased()
        {
            base.OnGamePurchased();
            if (mLevel != null)
            {
                mLevel.OnGamePurchased();
            }
        }
    }

    /// <summary>
    /// A level: Loading, then Waiting for every player, Playing, Finishing once every local
    /// character has finished, and Results.
    /// </summary>
    public class CLevel
    {
        private enum ELevelState
        {
            Loading,
            Waiting,
            Playing,
            Finishing,
            Results,
        }

        /// <summary>
        /// The message that a player sends when its level has loaded.
        /// </summary>
        internal const int LevelLoadedMessageCode = 304;

        private readonly List<CTrigger> mTriggers = new List<CTrigger>();
        private readonly Dictionary<string, CBox> mBoxes = new Dictionary<string, CBox>();
        private readonly HashSet<int> mLoadedPlayers = new HashSet<int>();
        private CCharacterManager mManager;

        public CLevel(CLevelParams param)
        {
            LevelParams = param;
            StateMachine = new Engine.Logic.CStateMachine();
            StateMachine.AddState(new TState((int)ELevelState.Loading, null, OnLoopLoadingState, null));
            StateMachine.AddState(new TState((int)ELevelState.Waiting, EnterWaitingState, OnLoopWaitingState, null));
            StateMachine.AddState(new TState((int)ELevelState.Playing, EnterPlayingState, OnLoopPlayingState, null));
            StateMachine.AddState(new TState((int)ELevelState.Finishing, EnterFinishingState, OnLoopFinishingState, null));
            StateMachine.AddState(new TState((int)ELevelState.Results, EnterResultsState, null, null));
        }

        protected Engine.Logic.CStateMachine StateMachine { get; private set; }
        protected int TriggersCount { get { return mTriggers.Count; } }

        internal CLevelParams LevelParams { get; private set; }
        internal List<TVector3> Route { get; private set; }
        internal IEnumerable<CCharacter> Characters { get { return mManager.Characters; } }

        internal bool ResultsClosed
        {
            get { return StateMachine.CurrentStateId == (int)ELevelState.Results && !LayerManager.LayerIsOpen(CDatabase.Singleton.ResultsDialogName); }
        }

        private bool Online { get { return LevelParams.GameModeId == 2 && Engine.Online.API.SessionManager.Session != null; } }

        /// <summary>
        /// Puts the arena's boxes in the simulator, makes its triggers and route, and creates the
        /// characters.
        /// </summary>
        internal void Load(CCharacterManager manager, CArena arena)
        {
            mManager = manager;
            JsonElement data = arena.Params.Arena;
            foreach (JsonElement box in data.List("Boxes"))
            {
                CBox body = new CBox { Name = box.Str("Name"), Group = (int)box.Num("Group"), Min = box.Vec("Min"), Max = box.Vec("Max") };
                Simulator.State.Bodies.Add(body);
                mBoxes[body.Name] = body;
            }
            foreach (JsonElement trigger in data.List("Triggers"))
            {
                mTriggers.Add(new CTrigger((int)trigger.Num("Id"), (int)trigger.Num("Group"), trigger.Vec("Position"), trigger.Num("Radius")));
            }
            Route = data.List("Route").Select(node => node.Vec()).ToList();
            manager.CreateCharacters(this, arena);
            Restart();
            foreach (CCharacter character in Characters)
            {
                character.Restart();
            }
            StateMachine.Begin((int)ELevelState.Loading);
        }

        internal void Release()
        {
            foreach (CBox box in mBoxes.Values)
            {
                Simulator.RemoveBody(box);
            }
            mManager.ReleaseAll();
        }

        internal int IndexOf(CTrigger trigger)
        {
            return mTriggers.IndexOf(trigger);
        }

        internal void RemoveCharacter(string name)
        {
            mManager.Remove(name);
        }

        /// <summary>
        /// One frame: messages, the level's state, the characters, the triggers and shared data.
        /// </summary>
        protected internal virtual void Update(TTime elapsed)
        {
            ReceiveMessages();
            StateMachine.Update(elapsed);
            foreach (CCharacter character in Characters.ToList())
            {
                character.Update(elapsed);
            }
            foreach (CCharacter character in Characters.Where(c => c.Params.Owner == CCharacterParams.EOwner.Local && c.IsPlaying && c.CapsuleEnabled).ToList())
            {
                foreach (CTrigger trigger in mTriggers.Where(t => t.Enabled && t.Contains(character.Position)).ToList())
                {
                    character.OnTrigger(trigger);
                }
            }
            mManager.RefreshSharedData();
        }

        //---- Game hooks ---

        protected internal virtual void Restart() { }
        protected internal virtual void OnFinalLoadingStep() { }
        protected internal virtual void OnGamePurchased() { }
        protected internal virtual void OnEnterWaitingState() { }
        protected internal virtual void OnEnterPlayingState() { }
        protected internal virtual void OnEnterFinishingState() { }
        protected internal virtual void OnEnterResultsState() { }
        protected internal virtual void OnMessageReceived(CMessage msg, ISession session) { }

        /// <summary>
        /// Play goes on until every local character has finished.
        /// </summary>
        protected internal virtual int OnLoopPlayingState(TTime elapsed)
        {
            bool finished = LocalCharacters.All(c => c.IsFinished);
            return (int)(finished ? ELevelState.Finishing : ELevelState.Playing);
        }

        //---- Level pieces ---

        protected void DisableTriggers(int group)
        {
            foreach (CTrigger trigger in mTriggers.Where(t => t.Group == group))
            {
                trigger.Disable();
            }
        }

        protected IBody GetSceneryCollisionModel(string name)
        {
            CBox box;
            return mBoxes.TryGetValue(name, out box) ? box : null;
        }

        protected CTrigger GetTrigger(int index)
        {
            return index >= 0 && index < mTriggers.Count ? mTriggers[index] : null;
        }

        protected CCharacter GetLocalCharacter(int index) { return LocalCharacters.ElementAtOrDefault(index); }
        protected CCharacter GetBotCharacter(int index) { return Of(CCharacterParams.EOwner.Bot).ElementAtOrDefault(index); }

        protected CCharacter GetRemoteCharacter(int onlineId)
        {
            return Of(CCharacterParams.EOwner.Remote).FirstOrDefault(c => c.Params.OnlineId == onlineId);
        }

        private IEnumerable<CCharacter> LocalCharacters { get { return Of(CCharacterParams.EOwner.Local); } }

        private IEnumerable<CCharacter> Of(CCharacterParams.EOwner owner)
        {
            return Characters.Where(c => c.Params.Owner == owner);
        }

        //---- States ---

        private int OnLoopLoadingState(TTime elapsed)
        {
            OnFinalLoadingStep();
            LayerManager.CloseLayer(CDatabase.Singleton.LoadingScreenName);
            return (int)ELevelState.Waiting;
        }

        private void EnterWaitingState()
        {
            OnEnterWaitingState();
            if (Online)
            {
                Engine.Online.API.SessionManager.Session.SendMessageToAllPlayers(0, new CMessage(LevelLoadedMessageCode, true, true, false));
            }
        }

        /// <summary>
        /// Online, play waits until every other player in the session has loaded.
        /// </summary>
        private int OnLoopWaitingState(TTime elapsed)
        {
            bool ready = true;
            ISession session = Engine.Online.API.SessionManager.Session;
            for (int i = 0; Online && i < session.AllPlayersCount; i++)
            {
                IPlayer player = session.GetPlayerByIndex(i);
                ready &= player.IsLocal || mLoadedPlayers.Contains(player.Id);
            }
            return (int)(ready ? ELevelState.Playing : ELevelState.Waiting);
        }

        private void EnterPlayingState()
        {
            OnEnterPlayingState();
            foreach (CCharacter character in Characters.ToList())
            {
                character.BeginPlaying();
            }
            string voice = LevelParams.VoiceLine;
            IVoicePlayer voicePlayer = CGameParams.Current.VoicePlayer;
            if (voice != null && voicePlayer != null)
            {
                CGameContext.Print("voice " + voice);
                voicePlayer.Play(voice);
            }
        }

        private void EnterFinishingState()
        {
            foreach (CCharacter character in Characters.ToList())
            {
                character.Finish();
            }
            OnEnterFinishingState();
        }

        private int OnLoopFinishingState(TTime elapsed)
        {
            return (int)(StateMachine.CurrentStateLoopTime.FloatSeconds >= 2f ? ELevelState.Results : ELevelState.Finishing);
        }

        /// <summary>
        /// Gathers the results, submits the local players' scores, stores them in their profiles
        /// and opens the results dialog.
        /// </summary>
        private void EnterResultsState()
        {
            OnEnterResultsState();
            List<CCharacter> locals = LocalCharacters.ToList();
            CLevelResults results = new CLevelResults(LevelParams.GameModeId, LevelParams.Description, locals.Any(c => c.ObjectiveAchieved));
            foreach (CCharacter character in Characters)
            {
                CLevelResults.TEntry entry = character.GetLevelResults(character.ObjectiveAchieved);
                if (entry.Valid)
                {
                    results.Add(entry);
                }
            }
            foreach (CCharacter character in locals)
            {
                character.SubmitScores(character.ObjectiveAchieved);
                character.StoreLevelResultsInProfile(LevelParams.Index, character.ObjectiveAchieved);
                ProfileManager.Save(ControllerManager.GetController(character.ControllerId));
            }
            LayerManager.OpenLayer(CDatabase.Singleton.ResultsDialogName, results);
        }

        /// <summary>
        /// Takes the local player's messages: the level sees each, and a remote player's
        /// character gets that player's. A player whose level has sent anything has loaded.
        /// </summary>
        private void ReceiveMessages()
        {
            ISession session = Engine.Online.API.SessionManager.Session;
            IPlayer local = session != null ? session.FirstLocalPlayer : null;
            while (local != null && local.MessagesAvailable)
            {
                CMessage message = local.RetrieveMessage();
                mLoadedPlayers.Add(message.SenderId);
                OnMessageReceived(message, session);
                CCharacter character = GetRemoteCharacter(message.SenderId);
                if (character != null)
                {
                    character.QueueMessage(message);
                }
            }
        }
    }

    /// <summary>
    /// Creates the characters of a level, places them, and keeps their shared data.
    /// </summary>
    public class CCharacterManager
    {
        private readonly List<CCharacter> mCharacters = new List<CCharacter>();
        private readonly CArray<TSharedCharacterData> mSharedData = new CArray<TSharedCharacterData>();
        private readonly CLevelParams mLevelParams;
        private int mLastEntityId;

        public CCharacterManager(CLevelParams param)
        {
            mLevelParams = param;
            UpdateSharedDataWhenCapsuleDisabled = true;
        }

        protected bool UpdateSharedDataWhenCapsuleDisabled { get; set; }

        internal List<CCharacter> Characters { get { return mCharacters; } }

        protected internal virtual TMatrix GetStartingPosition(CCharacterParams characterParams, int index, int numCharacters, CArena arena)
        {
            return TMatrix.Identity;
        }

        /// <summary>
        /// The players in session order (offline, the local player alone), then the bots.
        /// </summary>
        internal void CreateCharacters(CLevel level, CArena arena)
        {
            List<CCharacterParams> players = new List<CCharacterParams>();
            ISession session = mLevelParams.GameModeId == 2 ? Engine.Online.API.SessionManager.Session : null;
            IController controller = ControllerManager.GetActiveController(0);
            if (session == null)
            {
                players.Add(NewParams(level, CCharacterParams.EOwner.Local, controller != null ? ((CController)controller).Gamertag : "Player", 0));
            }
            for (int i = 0; session != null && i < session.AllPlayersCount; i++)
            {
                IPlayer player = session.GetPlayerByIndex(i);
                players.Add(NewParams(level, player.IsLocal ? CCharacterParams.EOwner.Local : CCharacterParams.EOwner.Remote, player.Name, player.Id));
            }
            foreach (CCharacterTemplate template in CDatabase.Singleton.Templates.Where(t => t.LocalClass != null))
            {
                for (int i = 0; i < players.Count; i++)
                {
                    CCharacterParams param = players[i];
                    param.Template = template;
                    CCharacter character = CTypeRegistry.Create<CCharacter>(param.Owner == CCharacterParams.EOwner.Local ? template.LocalClass : template.RemoteClass, param);
                    TMatrix start = GetStartingPosition(param, i, players.Count, arena);
                    character.Position = start.Translation;
                    character.ForwardVector = start.Forward;
                    mCharacters.Add(character);
                }
            }
            foreach (CCharacterTemplate template in CDatabase.Singleton.Templates.Where(t => t.BotClass != null))
            {
                CCharacterParams param = NewParams(level, CCharacterParams.EOwner.Bot, template.Name, -1);
                param.Template = template;
                mCharacters.Add(CTypeRegistry.Create<CCharacter>(template.BotClass, param));
            }
            RefreshSharedData();
        }

        private CCharacterParams NewParams(CLevel level, CCharacterParams.EOwner owner, string name, int onlineId)
        {
            return new CCharacterParams
            {
                Owner = owner,
                Name = name,
                OnlineId = onlineId,
                EntityId = ++mLastEntityId,
                GameModeId = mLevelParams.GameModeId,
                LevelDifficulty = mLevelParams.Difficulty,
                PublishScores = mLevelParams.PublishScores,
                StageId = mLevelParams.StageId,
                CustomLevelProperties = mLevelParams.GetCustomProperties(),
                SharedData = mSharedData,
                Level = level,
            };
        }

        /// <summary>
        /// One entry per character; a character whose capsule is off keeps its old entry unless
        /// UpdateSharedDataWhenCapsuleDisabled is set.
        /// </summary>
        internal void RefreshSharedData()
        {
            while (mSharedData.Size > mCharacters.Count)
            {
                mSharedData.RemoveAt(mSharedData.Size - 1);
            }
            for (int i = 0; i < mCharacters.Count; i++)
            {
                CCharacter character = mCharacters[i];
                if (i >= mSharedData.Size)
                {
                    mSharedData.Add(new TSharedCharacterData());
                }
                else if (mSharedData.Get(i).mEntityId == character.Id && !character.CapsuleEnabled && !UpdateSharedDataWhenCapsuleDisabled)
                {
                    continue;
                }
                mSharedData.Set(i, new TSharedCharacterData
                {
                    mEntityId = character.Id,
                    mIsLocal = character.Params.Owner == CCharacterParams.EOwner.Local,
                    mIsRemote = character.Params.Owner == CCharacterParams.EOwner.Remote,
                    mIsDead = character.FullDamage,
                    mPosition = character.Position,
                    mVisualPosition = character.VisualPosition,
                    mCapsuleHeight = character.CapsuleHeight,
                    mLevelProgress = character.LevelProgress,
                });
            }
        }

        internal void Remove(string name)
        {
            CCharacter character = mCharacters.Find(c => c.Name == name && c.Params.Owner == CCharacterParams.EOwner.Remote);
            if (character != null)
            {
                mCharacters.Remove(character);
                character.Release();
                RefreshSharedData();
            }
        }

        internal void ReleaseAll()
        {
            foreach (CCharacter character in mCharacters)
            {
                character.Release();
            }
            mCharacters.Clear();
        }
    }
}
