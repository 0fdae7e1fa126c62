// Stand-in for the game's engine: typed input actions and the signed-in controllers. The
// console's key, button, stick and mouse commands stand in for the devices.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Engine.Device;
using Engine.Games.Action;
using Engine.Processes;

namespace Engine.Input
{
    public enum EControllerId
    {
        Controller1,
        Controller2,
        Controller3,
        Controller4,
    }

    public delegate void ActionHandler(TAction action, EControllerId controllerId);

    /// <summary>
    /// One binding: what happens on a key, button, mouse or stick, and the handler it calls.
    /// The handler receives the analog or mouse values of that frame.
    /// </summary>
    public struct TAction
    {
        public enum EDescriptor
        {
            KeyDown,
            KeyHold,
            KeyUp,
            ButtonDown,
            ButtonUp,
            ButtonPressed,
            MouseMove,
            LeftAnalogMove,
            RightAnalogMove,
        }

        public enum EMouseButton
        {
            NotMouseButton,
            Left,
            Right,
        }

        public TVector2 Analog;
        public TVector2 MouseMove;

        internal EDescriptor Descriptor;
        internal object Input;
        internal ActionHandler Handler;

        public TAction(EDescriptor descriptor, Keys key, ActionHandler handler) : this(descriptor, (object)key, handler) { }
        public TAction(EDescriptor descriptor, Buttons button, ActionHandler handler) : this(descriptor, (object)button, handler) { }
        public TAction(EDescriptor descriptor, EMouseButton mouseButton, ActionHandler handler) : this(descriptor, (object)mouseButton, handler) { }
        public TAction(EDescriptor descriptor, ActionHandler handler) : this(descriptor, (object)null, handler) { }

        private TAction(EDescriptor descriptor, object input, ActionHandler handler)
        {
            Analog = new TVector2();
            MouseMove = new TVector2();
            Descriptor = descriptor;
            Input = input;
            Handler = handler;
        }
    }

    public class CActionGroup
    {
        private readonly List<TAction> mActions = new List<TAction>();

        public void AddAction(TAction action)
        {
            mActions.Add(action);
        }

        /// <summary>
        /// Calls the handlers whose input happened this frame, while the layer keeps the input.
        /// </summary>
        internal void Dispatch(CInputDevice device, object layer, Func<bool> stillActive)
        {
            foreach (TAction binding in mActions)
            {
                TAction action = binding;
                bool fire = false;
                switch (action.Descriptor)
                {
                    case TAction.EDescriptor.KeyDown:
                    case TAction.EDescriptor.ButtonDown:
                        fire = device.IsDown(action.Input, layer);
                        break;
                    case TAction.EDescriptor.KeyHold:
                        fire = device.IsHeld(action.Input, layer);
                        break;
                    case TAction.EDescriptor.KeyUp:
                    case TAction.EDescriptor.ButtonUp:
                    case TAction.EDescriptor.ButtonPressed:
                        fire = device.IsUp(action.Input, layer);
                        break;
                    case TAction.EDescriptor.MouseMove:
                        fire = device.MouseMoved;
                        action.MouseMove = device.MouseMove;
                        break;
                    case TAction.EDescriptor.LeftAnalogMove:
                        fire = device.StickMoved(0, out action.Analog);
                        break;
                    case TAction.EDescriptor.RightAnalogMove:
                        fire = device.StickMoved(1, out action.Analog);
                        break;
                }
                if (fire && action.Handler != null)
                {
                    action.Handler(action, EControllerId.Controller1);
                    if (!stillActive())
                    {
                        return;
                    }
                }
            }
        }
    }

    public interface IController
    {
        PlayerIndex PlayerIndex { get; }
        bool CanPurchase { get; }
        bool CanPlayOnline { get; }
        string Avatar { get; }
        CCommonProfileData ProfileData { get; }
        float LeftMotorVibrationAmount { get; set; }
        TTime LeftMotorVibrationTimer { get; set; }
        float RightMotorVibrationAmount { get; set; }
        TTime RightMotorVibrationTimer { get; set; }
    }

    /// <summary>
    /// A signed-in controller. The rumble motors only print what they are asked to do.
    /// </summary>
    internal sealed class CController : IController
    {
        private float mLeftAmount;
        private float mRightAmount;

        public EControllerId Id { get; set; }
        public PlayerIndex PlayerIndex { get { return (PlayerIndex)(int)Id; } }
        public string Gamertag { get; set; }
        public bool CanPurchase { get; set; }
        public bool CanPlayOnline { get; set; }
        public string Avatar { get; set; }
        public CCommonProfileData ProfileData { get; set; }
        public TTime LeftMotorVibrationTimer { get; set; }
        public TTime RightMotorVibrationTimer { get; set; }

        public float LeftMotorVibrationAmount
        {
            get { return mLeftAmount; }
            set { mLeftAmount = Rumble("left", mLeftAmount, value); }
        }

        public float RightMotorVibrationAmount
        {
            get { return mRightAmount; }
            set { mRightAmount = Rumble("right", mRightAmount, value); }
        }

        private static float Rumble(string motor, float old, float value)
        {
            if (value != old)
            {
                CGameContext.Print(string.Format("rumble {0} {1:0.00}", motor, value));
            }
            return value;
        }
    }

    internal sealed class CControllers
    {
        public readonly List<CController> All = new List<CController>();
    }
}

namespace Engine.Input.API
{
    public static class ControllerManager
    {
        private static List<Engine.Input.CController> Controllers
        {
            get { return CGameContext.Current.Get<Engine.Input.CControllers>().All; }
        }

        /// <summary>
        /// The index-th controller with a signed-in profile.
        /// </summary>
        public static IController GetActiveController(int index)
        {
            return index >= 0 && index < Controllers.Count ? Controllers[index] : null;
        }

        public static IController GetController(EControllerId controllerId)
        {
            return Controllers.Find(c => c.Id == controllerId);
        }

        public static T GetProfileData<T>(EControllerId controllerId) where T : class
        {
            IController controller = GetController(controllerId);
            return controller != null ? controller.ProfileData as T : null;
        }

        internal static void Add(Engine.Input.CController controller)
        {
            Controllers.Add(controller);
        }
    }
}
