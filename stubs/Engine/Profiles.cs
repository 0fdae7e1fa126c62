// Stand-in for the game's engine and the Xbox sign-in: one signed-in profile on controller 1, from
// GameParams, whose settings are kept in a file per gamertag.
using System;
using System.IO;
using System.Text.Json;

using Engine.Asset;
using Engine.Gui;
using Engine.Input;
using Engine.Input.API;
using Engine.Profiles.API;
using Engine.Reflection;
using Engine.Storage;

namespace Engine.Games.Action
{
    /// <summary>
    /// The settings kept for a player. A game's subclass writes and reads its own fields after
    /// these in SaveData and LoadData.
    /// </summary>
    public class CCommonProfileData
    {
        public CCommonProfileData(string userName)
        {
            UserName = userName;
            MusicVolume = 10;
            SoundVolume = 10;
            Rumble = 1;
        }

        public string UserName { get; private set; }
        public int MusicVolume { get; set; }
        public int SoundVolume { get; set; }
        public int InvertYAxis { get; set; }
        public int AimingSensitivityX { get; set; }
        public int AimingSensitivityY { get; set; }
        public int Rumble { get; set; }
        public bool YAxisInverted { get { return InvertYAxis == 1; } }
        public bool RumbleEnabled { get { return Rumble == 1; } }

        protected virtual void SaveData(BinaryWriter writer)
        {
        }

        protected virtual void LoadData(BinaryReader reader)
        {
        }

        internal void Save(BinaryWriter writer)
        {
            foreach (int value in new[] { MusicVolume, SoundVolume, InvertYAxis, AimingSensitivityX, AimingSensitivityY, Rumble })
            {
                writer.Write(value);
            }
            SaveData(writer);
        }

        internal void Load(BinaryReader reader)
        {
            MusicVolume = reader.ReadInt32();
            SoundVolume = reader.ReadInt32();
            InvertYAxis = reader.ReadInt32();
            AimingSensitivityX = reader.ReadInt32();
            AimingSensitivityY = reader.ReadInt32();
            Rumble = reader.ReadInt32();
            LoadData(reader);
        }
    }

    /// <summary>
    /// A menu of spinners over the profile: on open each spinner callback runs with
    /// CopyFromProfile set, to show the profile; a change sets SaveChanges, and closing saves.
    /// </summary>
    public class COptionsMenu : CMenu
    {
        public COptionsMenu(CLayerParams param) : base(param)
        {
        }

        protected bool CopyFromProfile { get; private set; }
        protected bool SaveChanges { get; set; }

        protected CCommonProfileData GetProfileData()
        {
            IController controller = ControllerManager.GetActiveController(0);
            return controller != null ? controller.ProfileData : null;
        }

        protected internal override void OnOpen(object param)
        {
            CopyFromProfile = true;
            base.OnOpen(param);
            CopyFromProfile = false;
            SaveChanges = false;
        }

        protected internal override void OnClose(bool closingAllLayers)
        {
            if (SaveChanges)
            {
                ProfileManager.Save(ControllerManager.GetActiveController(0));
                SaveChanges = false;
            }
            base.OnClose(closingAllLayers);
        }

        protected void OnMusicVolume(CSpinner spinner, int value)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null && Apply(spinner, value, profile.MusicVolume))
            {
                profile.MusicVolume = value;
                Engine.Audio.API.MusicPlayer.Volume = value / 10f;
            }
        }

        protected void OnSoundVolume(CSpinner spinner, int value)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null && Apply(spinner, value, profile.SoundVolume))
            {
                profile.SoundVolume = value;
                Engine.Audio.API.SoundPlayer.Volume = value / 10f;
            }
        }

        protected void OnRumbleEnabled(CSpinner spinner, int value)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null && Apply(spinner, value, profile.Rumble))
            {
                profile.Rumble = value;
            }
        }

        /// <summary>
        /// While copying from the profile, shows its value; otherwise the change is to be saved.
        /// </summary>
        private bool Apply(CSpinner spinner, int value, int profileValue)
        {
            if (CopyFromProfile)
            {
                spinner.CurrentIndex = profileValue;
                return false;
            }
            SaveChanges = true;
            return true;
        }
    }
}

namespace Engine.Profiles
{
    internal static class CSignIn
    {
        /// <summary>
        /// Signs the GameParams profile in on controller 1, with its profile data loaded.
        /// </summary>
        public static void SignIn(JsonElement profile, string profileDataClass)
        {
            string gamertag = profile.Str("Gamertag", "Player");
            CController controller = new CController
            {
                Id = EControllerId.Controller1,
                Gamertag = gamertag,
                CanPurchase = profile.Flag("CanPurchase"),
                CanPlayOnline = profile.Flag("CanPlayOnline"),
                Avatar = profile.Str("Avatar", ""),
                ProfileData = CTypeRegistry.Create<Engine.Games.Action.CCommonProfileData>(profileDataClass, gamertag),
            };
            ProfileManager.Load(controller);
            ControllerManager.Add(controller);
            Engine.Audio.API.MusicPlayer.Volume = controller.ProfileData.MusicVolume / 10f;
            Engine.Audio.API.SoundPlayer.Volume = controller.ProfileData.SoundVolume / 10f;
        }
    }
}

namespace Engine.Profiles.API
{
    internal static class ProfileManager
    {
        public static void Load(IController controller)
        {
            string path = CStorageFolder.GetPath(((CController)controller).Gamertag + ".profile");
            if (File.Exists(path))
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    controller.ProfileData.Load(reader);
                }
            }
        }

        public static void Save(IController controller)
        {
            if (controller == null)
            {
                return;
            }
            string path = CStorageFolder.GetPath(((CController)controller).Gamertag + ".profile");
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                controller.ProfileData.Save(writer);
            }
        }
    }
}

namespace Engine.Storage
{
    /// <summary>
    /// The folder for profiles and scores that GameParams names, beside the program.
    /// </summary>
    internal static class CStorageFolder
    {
        public static string GetPath(string fileName)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, Engine.Games.Action.CGameParams.Current.ProfileFolder ?? "Profiles");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
