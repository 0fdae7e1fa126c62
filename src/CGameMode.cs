/*
 * Maps keyboard, mouse and gamepad input to the local character for the action game mode, and
 * draws a fresh level seed each time the mode opens. The constructor builds one action group, but
 * only when CaptureInput is set. Every handler then resolves the character for the controller that
 * fired, casts it to CLocalCharacter and acts only when that cast succeeds and the character is
 * playing, so input that arrives before a level is running is dropped. Keyboard and mouse bindings
 * are added on PC only, while gamepad bindings are added on every platform.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Graphics;
using Engine.Gui;
using Engine.Input;
using Engine.Physics;
using Engine.Sound;
using Engine.Games;
using Engine.Games.Action;
using Engine.Asset;


namespace AvatarHorror
{
    public class CGameMode : Engine.Games.Action.CGameMode
    {
        public CGameMode(CLayerParams param)
            : base(param)
        {
            // Without CaptureInput no bindings are registered at all, so none of the handlers
            // below can fire for this mode.
            if (CaptureInput)
            {
                AddInputActionGroup(CreatePlayerInputGroup());
            }
        }

        protected override void OnOpen(Object param)
        {
            base.OnOpen(param);

            // A new seed is drawn on every open, bounded by the 1000 passed in; the online setup
            // menu can later overwrite it through its LevelRandomSeed property so that peers share
            // the host's seed.
            LevelRandomSeed = CMath.GetRandomInt(1000);
        }

        protected override void OnClose(Boolean closingAllLayers)
        {
            base.OnClose(closingAllLayers);
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        public override void QuitLevel(Boolean closingAllLayers)
        {
            base.QuitLevel(closingAllLayers);
        }

        protected override IFreeCamera FreeCamera
        {
            // The camera is resolved by name on each access rather than cached, so it returns
            // whatever camera the manager holds under "Free" at that moment.
            get { return Engine.Graphics.API.CameraManager.GetCamera<IFreeCamera>("Free"); }
        }

        CActionGroup CreatePlayerInputGroup()
        {
            CActionGroup group = new CActionGroup();

            // Keyboard and mouse actions are bound only on PC; the gamepad bindings after this
            // block are added on every platform.
            if (CPlatform.IsPC)
            {
                group.AddAction(new TAction(TAction.EDescriptor.KeyDown, Keys.Tab, OnChangeCamera));
                group.AddAction(new TAction(TAction.EDescriptor.KeyDown, Keys.Escape, OnPause));
                // Walking.
                group.AddAction(new TAction(TAction.EDescriptor.KeyHold, Keys.W, OnWalkForwardDigital));
                group.AddAction(new TAction(TAction.EDescriptor.KeyHold, Keys.S, OnWalkBackwardDigital));
                group.AddAction(new TAction(TAction.EDescriptor.KeyHold, Keys.A, OnWalkLeftDigital));
                group.AddAction(new TAction(TAction.EDescriptor.KeyHold, Keys.D, OnWalkRightDigital));
                // Releasing any one of W, S, A or D calls StopWalking, whichever other direction
                // keys are still held.
                group.AddAction(new TAction(TAction.EDescriptor.KeyUp, Keys.W, OnStopWalking));
                group.AddAction(new TAction(TAction.EDescriptor.KeyUp, Keys.S, OnStopWalking));
                group.AddAction(new TAction(TAction.EDescriptor.KeyUp, Keys.A, OnStopWalking));
                group.AddAction(new TAction(TAction.EDescriptor.KeyUp, Keys.D, OnStopWalking));
                // Running.
                group.AddAction(new TAction(TAction.EDescriptor.KeyDown, Keys.Space, OnStartRunning));
                // Running lasts only while Space is held: key down sets it and key up clears it,
                // and the right trigger below does the same on a gamepad.
                group.AddAction(new TAction(TAction.EDescriptor.KeyUp, Keys.Space, OnStopRunning));
                // Looking.
                group.AddAction(new TAction(TAction.EDescriptor.MouseMove, TAction.EMouseButton.NotMouseButton, OnLookMouse));
            }

            // This descriptor is used for the press-style gamepad bindings; the trigger release
            // uses ButtonUp instead.
            TAction.EDescriptor buttonDescriptor = TAction.EDescriptor.ButtonDown;

            group.AddAction(new TAction(buttonDescriptor, Buttons.RightStick, OnResetCamera));
            group.AddAction(new TAction(buttonDescriptor, Buttons.Y, OnPurchase));
            group.AddAction(new TAction(buttonDescriptor, Buttons.Start, OnPause));
            group.AddAction(new TAction(TAction.EDescriptor.ButtonPressed, Buttons.A, OnPause));
            // The left stick's X and Y are passed to Walk unchanged, unlike the unit vectors that
            // the keys produce.
            group.AddAction(new TAction(TAction.EDescriptor.LeftAnalogMove, OnWalkAnalog));
            group.AddAction(new TAction(TAction.EDescriptor.RightAnalogMove, OnLookAnalog));
            // Running.
            group.AddAction(new TAction(buttonDescriptor, Buttons.RightTrigger, OnStartRunning));
            group.AddAction(new TAction(TAction.EDescriptor.ButtonUp, Buttons.RightTrigger, OnStopRunning));

            return group;
        }

        /// <summary>
        /// Forward is +Y in the vector given to Walk; backward, left and right use (0,-1), (-1,0)
        /// and (1,0).
        /// </summary>
        void OnWalkForwardDigital(TAction action, EControllerId controllerId)
        {
            // GetLocalCharacter may return no character or one that is not a CLocalCharacter; the
            // as-cast turns both into null, and the handler then does nothing.
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                character.Walk(new TVector2(0, 1));
            }
        }

        void OnWalkBackwardDigital(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                character.Walk(new TVector2(0, -1));
            }
        }

        void OnWalkLeftDigital(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                character.Walk(new TVector2(-1, 0));
            }
        }

        void OnWalkRightDigital(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                character.Walk(new TVector2(1, 0));
            }
        }

        void OnWalkAnalog(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                character.Walk(new TVector2(action.Analog.X, action.Analog.Y));
            }
        }

        void OnStopWalking(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                character.StopWalking();
            }
        }

        void OnStartRunning(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                 // Running stays set until OnStopRunning runs; OnStopWalking does not clear it.
                 character.Running = true;
            }
        }

        void OnStopRunning(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                 character.Running = false;
            }
        }

       void OnLookAnalog(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                // Both stick axes are negated before Look, so a stick reading of (x, y) gives (-x,
                // -y); the mouse handler negates only X.
                character.Look(new TVector2(-action.Analog.X, -action.Analog.Y));
            }
        }

        void OnLookMouse(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                // Mouse deltas are scaled by 0.1 with X negated and Y kept: a delta of (20, 10)
                // becomes Look(-2, 1).
                character.Look(new TVector2(action.MouseMove.X * -0.1f, action.MouseMove.Y * 0.1f));
            }
        }

        void OnChangeCamera(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                // Tab reaches this on PC only; the right stick click goes to ResetCamera instead.
                character.ChangeCamera();
            }
        }

        void OnResetCamera(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                character.ResetCamera();
            }            
        }

        void OnPurchase(TAction action, EControllerId controllerId)
        {
            CLocalCharacter character = GetLocalCharacter(controllerId) as CLocalCharacter;
            if (character != null && character.IsPlaying)
            {
                // Bound to the gamepad Y button; the marketplace dialog opens only while the
                // character is playing.
                character.ShowMarketplaceDialog();
            }
        }

        void OnRenderPhysics(TAction action, EControllerId controllerId)
        {
            Engine.Physics.API.Simulator.RigidBodyRendererEnabled = !Engine.Physics.API.Simulator.RigidBodyRendererEnabled;
        }
    }

}
