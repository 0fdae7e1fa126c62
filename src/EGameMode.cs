/*
 * Game modes start at 1: SinglePlayer is 1 and Online is 2, so a zero value matches no named mode.
 */
using Microsoft.Xna.Framework;
using Engine;
using Engine.Reflection;
using Engine.Audio;
using Engine.Animation;
using Engine.Device;
using Engine.Gui;
using Engine.Gui.Toolkit;
using Engine.Db;
using Engine.Input;
using Engine.Games;
using Engine.Games.Action;
using Engine.Logic;
using Engine.Net;
using Engine.Online;
using Engine.Storage;
using Engine.Scripts;
using Engine.Screens;
using Engine.Shaders;

namespace AvatarHorror
{
    public enum EGameMode
    {
        SinglePlayer = 1,
        Online,
    }
}
