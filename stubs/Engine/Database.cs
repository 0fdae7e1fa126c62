// Stand-in for the game's engine: the parameters of the action game, read from the two parameter
// files: layers and settings from GameParams; levels, character templates and arenas from
// ActionGameParams.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;

using Engine.Animation;
using Engine.Asset;
using Engine.Games;
using Engine.Processes;
using Engine.Sound;

namespace Engine.Games.Action
{
    /// <summary>
    /// The settings of GameParams and the classes that ActionGameParams names.
    /// </summary>
    internal sealed class CGameParams
    {
        public string Version;
        public string FirstLayer;
        public string SessionServer;
        public string ProfileFolder;
        public IVoicePlayer VoicePlayer;
        public Engine.Online.IInvitationHandler InvitationHandler;

        public static CGameParams Current
        {
            get { return CGameContext.Current.Get<CGameParams>(); }
        }
    }

    public class CDatabase
    {
        private readonly Dictionary<int, List<CLevelParams>> mLevels = new Dictionary<int, List<CLevelParams>>();
        private readonly Dictionary<string, CArenaParams> mArenas = new Dictionary<string, CArenaParams>();

        public static CDatabase Singleton
        {
            get { return CGameContext.Current.Get<CDatabase>(); }
        }

        internal string ProfileDataClass { get; private set; }
        internal string VoicePlayerClass { get; private set; }
        internal string InvitationHandlerClass { get; private set; }
        internal string LevelClass { get; private set; }
        internal string CharacterManagerClass { get; private set; }
        internal string LoadingScreenName { get; private set; }
        internal string PlayerDisplayName { get; private set; }
        internal string ResultsDialogName { get; private set; }
        internal string PauseMenuName { get; private set; }
        internal List<CCharacterTemplate> Templates { get; private set; }

        public CArenaParams GetArenaParams(string arenaName)
        {
            CArenaParams arena;
            return arenaName != null && mArenas.TryGetValue(arenaName, out arena) ? arena : null;
        }

        /// <summary>
        /// A copy of level index of the game mode, so a menu may change its difficulty.
        /// </summary>
        internal CLevelParams GetLevelParams(int gameModeId, int index)
        {
            List<CLevelParams> levels;
            if (!mLevels.TryGetValue(gameModeId, out levels) || index < 0 || index >= levels.Count)
            {
                throw new KeyNotFoundException(string.Format("ActionGameParams has no level {0} in game mode {1}", index, gameModeId));
            }
            return levels[index].Clone();
        }

        internal void Load(JsonElement json)
        {
            ProfileDataClass = json.Str("ProfileDataClass");
            VoicePlayerClass = json.Str("VoicePlayerClass");
            InvitationHandlerClass = json.Str("InvitationHandlerClass");
            LevelClass = json.Str("LevelClass");
            CharacterManagerClass = json.Str("CharacterManagerClass");
            LoadingScreenName = json.Str("LoadingScreen");
            PlayerDisplayName = json.Str("PlayerDisplay");
            ResultsDialogName = json.Str("ResultsDialog");
            PauseMenuName = json.Str("PauseMenu");
            foreach (JsonElement mode in json.List("GameModes"))
            {
                int id = (int)mode.Num("Id");
                mLevels[id] = mode.List("Levels").Select((level, index) => new CLevelParams(level, id, index)).ToList();
            }
            Templates = json.List("Templates").Select(t => new CCharacterTemplate(t)).ToList();
            foreach (JsonElement arena in json.List("Arenas"))
            {
                mArenas[arena.Str("Name")] = new CArenaParams(arena);
            }
        }
    }

    public class CLevelParams
    {
        private readonly JsonElement mLevel;

        internal CLevelParams(JsonElement level, int gameModeId, int index)
        {
            mLevel = level;
            GameModeId = gameModeId;
            Index = index;
            Difficulty = (int)level.Num("Difficulty", 1);
        }

        public int Difficulty { get; set; }
        public string ArenaName { get { return mLevel.Str("Arena"); } }
        public string NotificationLayerName { get { return mLevel.Str("NotificationLayer"); } }

        internal int GameModeId { get; private set; }
        internal int Index { get; private set; }
        internal int StageId { get { return (int)mLevel.Num("StageId"); } }
        internal string Description { get { return mLevel.Str("Description", ""); } }
        internal bool PublishScores { get { return mLevel.Flag("PublishScores"); } }
        internal string VoiceLine { get { return mLevel.Str("Voice"); } }

        public CPropertyParser GetCustomProperties()
        {
            return new CPropertyParser(mLevel.Get("Properties"));
        }

        internal CLevelParams Clone()
        {
            return (CLevelParams)MemberwiseClone();
        }
    }

    public class CBotParams
    {
        public float AttackDistance { get; internal set; }
        public int AttackDamage { get; internal set; }
    }

    /// <summary>
    /// A kind of character: its classes, speeds, capsule, animations, sounds and properties.
    /// A player template names a local and a remote class; a bot template a bot class.
    /// </summary>
    public class CCharacterTemplate
    {
        private readonly JsonElement mTemplate;

        internal CCharacterTemplate(JsonElement template)
        {
            mTemplate = template;
            Name = template.Str("Name");
            LocalClass = template.Str("LocalClass");
            RemoteClass = template.Str("RemoteClass");
            BotClass = template.Str("BotClass");
            WalkSpeed = template.Num("WalkSpeed");
            RunSpeed = template.Num("RunSpeed");
            TVector3 look = template.Vec("LookSpeed");
            LookSpeed = new Vector2(look.X, look.Y);
            TVector3 factor = template.Vec("LookSensitivityFactor");
            LookSensitivityFactor = new Vector2(factor.X, factor.Y);
            CapsuleHeight = template.Num("CapsuleHeight");
            CapsuleRadius = template.Num("CapsuleRadius");
            FullDamage = (int)template.Num("FullDamage");
            BotParams = new CBotParams { AttackDistance = template.Num("AttackDistance"), AttackDamage = (int)template.Num("AttackDamage") };
            Animations = template.List("Animations").Select(a => new CAnimationParams
            {
                Id = (int)a.Num("Id"),
                Name = a.Str("Name"),
                Length = a.Num("Length"),
                Events = a.List("Events").Select(e => (float)e.GetDouble()).ToArray(),
            }).ToDictionary(a => a.Id);
            JsonElement sounds = template.Get("Sounds");
            if (sounds.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty sound in sounds.EnumerateObject())
                {
                    CGameContext.Current.Get<CSoundBank>().Lengths[sound.Name] = (float)sound.Value.GetDouble();
                }
            }
        }

        public float WalkSpeed { get; private set; }
        public float RunSpeed { get; private set; }
        public Vector2 LookSpeed { get; private set; }
        public Vector2 LookSensitivityFactor { get; private set; }

        internal string Name { get; private set; }
        internal string LocalClass { get; private set; }
        internal string RemoteClass { get; private set; }
        internal string BotClass { get; private set; }
        internal float CapsuleHeight { get; private set; }
        internal float CapsuleRadius { get; private set; }
        internal int FullDamage { get; private set; }
        internal CBotParams BotParams { get; private set; }
        internal Dictionary<int, CAnimationParams> Animations { get; private set; }

        public CPropertyParser GetCustomProperties()
        {
            return new CPropertyParser(mTemplate.Get("Properties"));
        }
    }
}

namespace Engine.Games
{
    /// <summary>
    /// A blank placeholder arena: its spawn points, scenery boxes, triggers and bot route.
    /// </summary>
    public class CArenaParams
    {
        internal CArenaParams(JsonElement arena)
        {
            AvailableInDemo = arena.Flag("AvailableInDemo");
            Arena = arena;
        }

        public bool AvailableInDemo { get; private set; }
        public int PlayerSpawnPointIndex { get; set; }

        internal JsonElement Arena { get; private set; }
    }

    public class CArena
    {
        private readonly CArenaParams mParams;

        internal CArena(CArenaParams arenaParams)
        {
            mParams = arenaParams;
        }

        public int PlayerSpawnPointIndex { get { return mParams.PlayerSpawnPointIndex; } }

        internal CArenaParams Params { get { return mParams; } }

        /// <summary>
        /// The placement of a named point of the scenery model: a spawn point's position and facing.
        /// </summary>
        public bool GetSceneryModelBoneTransform(string boneName, ref TMatrix transform)
        {
            JsonElement point = mParams.Arena.Get("SpawnPoints").Get(boneName);
            if (point.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            transform = TMatrix.CreateWorld(point.Vec("Position"), point.Vec("Facing"));
            return true;
        }
    }
}
