// Stand-in for the game's engine: layers, menus, dialogs and their windows, built from the layouts
// in GameParams. There is no screen: the console prints what opens and closes and what labels say.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework.Input;

using Engine.Asset;
using Engine.Gui.Toolkit;
using Engine.Input;
using Engine.Processes;

namespace Engine.Gui
{
    //---- Layouts ---

    public class CLayerParams
    {
        internal CLayerParams(JsonElement layout)
        {
            Layout = layout;
            Name = layout.Str("Name");
            ClassName = layout.Str("Class", "Engine.Gui.CLayer");
        }

        internal JsonElement Layout { get; private set; }
        internal string Name { get; private set; }
        internal string ClassName { get; private set; }
    }

    //---- Windows ---

    public class CWindow
    {
        internal CWindow(CLayer layer, JsonElement layout)
        {
            Layer = layer;
            Name = layout.Str("Name");
            Kind = layout.Str("Kind", "panel");
            Visible = !layout.Flag("Hidden");
            Enabled = true;
        }

        public string Name { get; private set; }
        public bool Visible { get; set; }

        internal CLayer Layer { get; private set; }
        internal string Kind { get; private set; }
        internal bool Enabled { get; set; }
    }

    public class CLabel : CWindow
    {
        internal CLabel(CLayer layer, JsonElement layout) : base(layer, layout)
        {
            TextString = layout.Str("Text", "");
            PrintedText = TextString;
        }

        public StringBuilder Text
        {
            get { return new StringBuilder(TextString); }
            set { TextString = value != null ? value.ToString() : ""; }
        }

        internal string TextString { get; set; }
        internal string PrintedText { get; set; }
    }

    public class CSpinner : CWindow
    {
        private int mCurrentIndex;

        internal CSpinner(CLayer layer, JsonElement layout) : base(layer, layout)
        {
            Items = layout.List("Items").Select(item => item.GetString()).ToList();
            CurrentIndex = (int)layout.Num("Index");
        }

        public int CurrentIndex
        {
            get { return mCurrentIndex; }
            set { mCurrentIndex = Math.Max(0, Math.Min(value, Items.Count - 1)); }
        }

        internal List<string> Items { get; private set; }
        internal string CurrentItem { get { return Items.Count > 0 ? Items[mCurrentIndex] : ""; } }
    }

    //---- Layers ---

    /// <summary>
    /// A screen layer. The layer manager keeps one of each for the whole game; opening adds it
    /// on top, closing removes it.
    /// </summary>
    public class CLayer
    {
        private readonly List<CWindow> mWindows = new List<CWindow>();
        private readonly List<CActionGroup> mActionGroups = new List<CActionGroup>();

        internal readonly Dictionary<CWindow, TTime> mTimedWindows = new Dictionary<CWindow, TTime>();

        public CLayer(CLayerParams param)
        {
            Name = param.Name;
            ParentMenuName = param.Layout.Str("Parent");
            CaptureInput = param.Layout.Flag("CaptureInput");
            foreach (JsonElement layout in param.Layout.List("Windows"))
            {
                switch (layout.Str("Kind"))
                {
                    case "button": mWindows.Add(new CButton(this, layout)); break;
                    case "label": mWindows.Add(new CLabel(this, layout)); break;
                    case "spinner": mWindows.Add(new CSpinner(this, layout)); break;
                    default: mWindows.Add(new CWindow(this, layout)); break;
                }
            }
        }

        public string Name { get; private set; }
        public bool IsOpen { get; internal set; }
        public bool CaptureInput { get; protected set; }

        /// <summary>
        /// The menu that back returns to.
        /// </summary>
        public string ParentMenuName { get; set; }

        internal IEnumerable<CWindow> Windows { get { return mWindows; } }
        internal IEnumerable<CActionGroup> ActionGroups { get { return mActionGroups; } }

        protected internal virtual void OnOpen(object param)
        {
        }

        protected internal virtual void OnClose(bool closingAllLayers)
        {
        }

        protected internal virtual void OnGamePurchased()
        {
        }

        /// <summary>
        /// Runs once a frame while the layer is open; timed windows hide when their time runs out.
        /// </summary>
        public virtual void Update(TTime elapsed)
        {
            foreach (CWindow window in mTimedWindows.Keys.ToList())
            {
                TTime left = mTimedWindows[window] - elapsed;
                mTimedWindows[window] = left;
                if (!left.IsPositive)
                {
                    window.Visible = false;
                    mTimedWindows.Remove(window);
                }
            }
        }

        public CWindow GetWindow(string name)
        {
            return mWindows.Find(w => w.Name == name);
        }

        public void HideWindow(string name, bool hide)
        {
            CWindow window = GetWindow(name);
            if (window != null)
            {
                window.Visible = !hide;
                mTimedWindows.Remove(window);
            }
        }

        /// <summary>
        /// Shows or hides a window; a window shown for a positive time hides again after it.
        /// </summary>
        public void ShowWindow(string name, bool show, TTime time)
        {
            HideWindow(name, !show);
            CWindow window = GetWindow(name);
            if (window != null && show && time.IsPositive)
            {
                mTimedWindows[window] = time;
            }
        }

        public void ChangeLabelText(string name, string text)
        {
            CLabel label = GetWindow(name) as CLabel;
            if (label != null)
            {
                label.TextString = text ?? "";
            }
        }

        public void ChangeLabelText(string name, StringBuilder text)
        {
            ChangeLabelText(name, text != null ? text.ToString() : null);
        }

        protected void AddInputActionGroup(CActionGroup group)
        {
            mActionGroups.Add(group);
        }

        protected virtual void CloseThisLayer()
        {
            Engine.Gui.API.LayerManager.CloseLayer(this);
        }

        /// <summary>
        /// Closes this layer and opens its parent menu, unless the parent is open already.
        /// </summary>
        internal void ReturnToParent()
        {
            CloseThisLayer();
            if (ParentMenuName != null && !Engine.Gui.API.LayerManager.LayerIsOpen(ParentMenuName))
            {
                Engine.Gui.API.LayerManager.OpenLayer(ParentMenuName, null);
            }
        }
    }

    /// <summary>
    /// A layer that shows timed windows to a player.
    /// </summary>
    public class CDisplay : CLayer
    {
        public CDisplay(CLayerParams param) : base(param)
        {
        }

        public void ClearTimedWindows()
        {
            foreach (CWindow window in mTimedWindows.Keys)
            {
                window.Visible = false;
            }
            mTimedWindows.Clear();
        }
    }

    /// <summary>
    /// A menu: buttons with callbacks or layers to open, focus and spinner callbacks. A, Enter
    /// accept; B and Escape cancel; Y has its own handler.
    /// </summary>
    public class CMenu : CLayer
    {
        private readonly Dictionary<string, Action> mButtonCallbacks = new Dictionary<string, Action>();
        private readonly Dictionary<string, Action<bool>> mFocusCallbacks = new Dictionary<string, Action<bool>>();
        private readonly Dictionary<string, Action<CSpinner, int>> mSpinnerCallbacks = new Dictionary<string, Action<CSpinner, int>>();
        private CWindow mFocus;

        public CMenu(CLayerParams param) : base(param)
        {
            CActionGroup group = new CActionGroup();
            group.AddAction(new TAction(TAction.EDescriptor.ButtonDown, Buttons.A, OnAccept));
            group.AddAction(new TAction(TAction.EDescriptor.KeyDown, Keys.Enter, OnAccept));
            group.AddAction(new TAction(TAction.EDescriptor.ButtonDown, Buttons.B, OnCancel));
            group.AddAction(new TAction(TAction.EDescriptor.KeyDown, Keys.Escape, OnCancel));
            group.AddAction(new TAction(TAction.EDescriptor.ButtonDown, Buttons.Y, OnYButtonPressed));
            AddInputActionGroup(group);
        }

        internal CWindow FocusedWindow { get { return mFocus; } }

        public void RegisterButtonCallback(string name, Action callback) { Register(mButtonCallbacks, name, callback); }
        public void RegisterFocusCallback(string name, Action<bool> callback) { Register(mFocusCallbacks, name, callback); }
        public void RegisterSpinnerCallback(string name, Action<CSpinner, int> callback) { Register(mSpinnerCallbacks, name, callback); }

        public void EnableButton(string name, bool enable)
        {
            CWindow window = GetWindow(name);
            if (window != null)
            {
                window.Enabled = enable;
            }
        }

        public void ClearFocus()
        {
            MoveFocus(null);
        }

        /// <summary>
        /// Focuses the first shown and enabled button.
        /// </summary>
        public void ResetFocus()
        {
            MoveFocus(Windows.FirstOrDefault(w => w is CButton && w.Visible && w.Enabled));
        }

        public void SetSpinnerValue(string name, int value)
        {
            CSpinner spinner = GetWindow(name) as CSpinner;
            if (spinner != null)
            {
                spinner.CurrentIndex = value;
            }
        }

        public int GetSpinnerValue(string name)
        {
            CSpinner spinner = GetWindow(name) as CSpinner;
            return spinner != null ? spinner.CurrentIndex : 0;
        }

        /// <summary>
        /// Focuses the first button, and calls each spinner's callback with the item it shows.
        /// </summary>
        protected internal override void OnOpen(object param)
        {
            base.OnOpen(param);
            mFocus = null;
            ResetFocus();
            foreach (KeyValuePair<string, Action<CSpinner, int>> entry in mSpinnerCallbacks.ToList())
            {
                CSpinner spinner = GetWindow(entry.Key) as CSpinner;
                if (spinner != null)
                {
                    entry.Value(spinner, spinner.CurrentIndex);
                }
            }
        }

        /// <summary>
        /// A on the focused button: its callback, or else the layer that the layout says it opens.
        /// A button that opens a child menu hands this menu's place to it.
        /// </summary>
        protected internal virtual void OnAccept(TAction action, EControllerId controllerId)
        {
            CButton button = mFocus as CButton;
            if (button == null || !button.Visible || !button.Enabled)
            {
                return;
            }
            Action callback;
            if (mButtonCallbacks.TryGetValue(button.Name, out callback))
            {
                callback();
            }
            else if (button.Opens != null)
            {
                CLayer target = Engine.Gui.API.LayerManager.GetLayer(button.Opens);
                if (target != null && target.ParentMenuName == Name)
                {
                    CloseThisLayer();
                }
                Engine.Gui.API.LayerManager.OpenLayer(target, null);
            }
        }

        /// <summary>
        /// Returns to the parent menu once the input has been handled, so an override may still
        /// act on this menu after calling the base.
        /// </summary>
        protected internal virtual void OnCancel(TAction action, EControllerId controllerId)
        {
            Engine.Gui.API.LayerManager.Stack.Deferred.Add(ReturnToParent);
        }

        protected internal virtual void OnYButtonPressed(TAction action, EControllerId controllerId)
        {
        }

        //---- Console commands ---

        internal bool Focus(string name)
        {
            CWindow window = GetWindow(name);
            if (window != null)
            {
                MoveFocus(window);
            }
            return window != null;
        }

        internal void Spin(string name, int value)
        {
            CSpinner spinner = GetWindow(name) as CSpinner;
            if (spinner != null && spinner.Visible && spinner.Enabled)
            {
                spinner.CurrentIndex = value;
                Action<CSpinner, int> callback;
                if (mSpinnerCallbacks.TryGetValue(name, out callback))
                {
                    callback(spinner, spinner.CurrentIndex);
                }
            }
        }

        private void MoveFocus(CWindow window)
        {
            if (window == mFocus)
            {
                return;
            }
            CWindow old = mFocus;
            mFocus = window;
            Action<bool> callback;
            if (old != null && mFocusCallbacks.TryGetValue(old.Name, out callback))
            {
                callback(false);
            }
            if (window != null && mFocusCallbacks.TryGetValue(window.Name, out callback))
            {
                callback(true);
            }
        }

        private static void Register<T>(Dictionary<string, T> callbacks, string name, T callback) where T : class
        {
            if (callback != null)
            {
                callbacks[name] = callback;
            }
            else
            {
                callbacks.Remove(name);
            }
        }
    }

    public class CDialogParams
    {
        public CDialogParams(Action confirm, Action cancel)
        {
            Confirm = confirm;
            Cancel = cancel;
        }

        internal Action Confirm { get; private set; }
        internal Action Cancel { get; private set; }
    }

    /// <summary>
    /// A dialog: A confirms and B cancels, each closing it and running its callback, if any.
    /// </summary>
    public class CDialog : CMenu
    {
        private CDialogParams mParams;

        public CDialog(CLayerParams param) : base(param)
        {
        }

        protected internal override void OnOpen(object param)
        {
            mParams = param as CDialogParams;
            base.OnOpen(param);
        }

        protected internal override void OnAccept(TAction action, EControllerId controllerId)
        {
            CDialogParams dialogParams = mParams;
            CloseThisLayer();
            if (dialogParams != null && dialogParams.Confirm != null)
            {
                dialogParams.Confirm();
            }
        }

        protected internal override void OnCancel(TAction action, EControllerId controllerId)
        {
            CDialogParams dialogParams = mParams;
            base.OnCancel(action, controllerId);
            if (dialogParams != null && dialogParams.Cancel != null)
            {
                dialogParams.Cancel();
            }
        }
    }

    /// <summary>
    /// Shows short notices in its Text label, one at a time.
    /// </summary>
    public class CNotificationWindow : CLayer
    {
        public CNotificationWindow(CLayerParams param) : base(param)
        {
        }

        public void AddNotification(string text, int milliseconds)
        {
            CGameContext.Print("notification: " + text);
            ChangeLabelText("Text", text);
            CLabel label = GetWindow("Text") as CLabel;
            if (label != null)
            {
                label.PrintedText = text;
            }
            ShowWindow("Text", true, TTime.FromMilliseconds(milliseconds));
        }
    }

    //---- Layer stack ---

    internal sealed class CLayerStack
    {
        public readonly Dictionary<string, CLayer> All = new Dictionary<string, CLayer>();
        public readonly List<CLayer> Open = new List<CLayer>();
        public readonly List<Action> Deferred = new List<Action>();

        /// <summary>
        /// The top open layer that captures input.
        /// </summary>
        public CLayer InputLayer
        {
            get { return Open.LastOrDefault(l => l.CaptureInput); }
        }
    }
}

namespace Engine.Gui.Toolkit
{
    /// <summary>
    /// A button of a layout, with the layer that it opens when no callback is registered.
    /// </summary>
    internal class CButton : Engine.Gui.CWindow
    {
        internal CButton(Engine.Gui.CLayer layer, JsonElement layout) : base(layer, layout)
        {
            Text = layout.Str("Text", "");
            Opens = layout.Str("Opens");
        }

        public string Text { get; set; }
        public string Opens { get; private set; }
    }
}

namespace Engine.Gui.API
{
    public class LayerManager
    {
        protected LayerManager()
        {
        }

        internal static CLayerStack Stack
        {
            get { return CGameContext.Current.Get<CLayerStack>(); }
        }

        public static CLayer GetLayer(string name)
        {
            CLayer layer;
            if (name == null || !Stack.All.TryGetValue(name, out layer))
            {
                throw new KeyNotFoundException("GameParams has no layer " + name);
            }
            return layer;
        }

        public static bool LayerIsOpen(string name)
        {
            return GetLayer(name).IsOpen;
        }

        public static void OpenLayer(string name, object param = null)
        {
            OpenLayer(GetLayer(name), param);
        }

        /// <summary>
        /// Puts the layer on top. An open layer is closed first, so it opens again with the new
        /// parameter.
        /// </summary>
        public static void OpenLayer(CLayer layer, object param = null)
        {
            if (layer == null)
            {
                return;
            }
            CloseLayer(layer);
            Stack.Open.Add(layer);
            layer.IsOpen = true;
            CGameContext.Print("open " + layer.Name);
            layer.OnOpen(param);
        }

        public static void CloseLayer(string name)
        {
            CloseLayer(GetLayer(name));
        }

        public static void CloseLayer(CLayer layer)
        {
            if (layer != null && layer.IsOpen)
            {
                Close(layer, false);
            }
        }

        public static void CloseAllLayers()
        {
            while (Stack.Open.Count > 0)
            {
                Close(Stack.Open[Stack.Open.Count - 1], true);
            }
        }

        internal static void Add(CLayer layer)
        {
            Stack.All[layer.Name] = layer;
        }

        internal static void RaiseGamePurchased()
        {
            foreach (CLayer layer in Stack.Open.ToList())
            {
                layer.OnGamePurchased();
            }
        }

        private static void Close(CLayer layer, bool closingAllLayers)
        {
            Stack.Open.Remove(layer);
            layer.IsOpen = false;
            CGameContext.Print("close " + layer.Name);
            layer.OnClose(closingAllLayers);
        }
    }
}
