/*
 * Custom message ids start at 1000, so PlayerGhost is 1001.
 */
using Engine;
using Engine.Gui;
using Engine.Logic;
using Engine.Online;
using Engine.Games.Action;


namespace AvatarHorror
{
    public enum ECustomMessage
    {
        PlayerFrozen = 1000,
        PlayerGhost,
    }
}
