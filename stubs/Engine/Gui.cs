// Stand-in for the maker's engine GUI (namespaces Engine.Gui, Engine.Gui.API): layers and
// windows from the game's data, drawn as text. Written from the game's calls (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Engine.Gui.API;
using Engine.Input;

namespace Engine.Gui {
  // A layer's entry in the data: its name, class, parent and windows.
  public class CLayerParams {
    internal string Name;
    internal string Parent;
    internal XElement Data;

    internal CLayerParams(XElement data) {
      Data = data;
      Name = (string)data.Attribute("Name");
      Parent = (string)data.Attribute("Parent");
    }
  }

  public class CWindow {
    internal bool Hidden;
    internal bool Enabled = true;
    internal string Target;

    public string Name { get; internal set; }
    public string TextureName { get; set; }

    // Buttons and spinners take the focus, disabled ones too (their hints show), but a disabled
    // one cannot be pressed or changed.
    internal virtual bool Focusable { get { return false; } }

    internal virtual string Describe() {
      return Name + (TextureName != null ? " [" + TextureName + "]" : "");
    }
  }

  internal class CButton : CWindow {
    internal override bool Focusable { get { return true; } }

    internal override string Describe() {
      return "[" + Name + "]" + (Enabled ? "" : " (disabled)");
    }
  }

  public class CLabel : CWindow {
    public StringBuilder Text { get; set; }

    internal override string Describe() {
      return Name + ": " + Text;
    }
  }

  public class CSpinner : CWindow {
    internal string[] Labels = new string[0];
    internal int Value;

    public string CurrentLabel { get { return Labels.Length > 0 ? Labels[Value] : ""; } }

    internal override bool Focusable { get { return true; } }

    internal override string Describe() {
      return "<" + Name + ": " + CurrentLabel + ">" + (Enabled ? "" : " (disabled)");
    }
  }

  public class CLayer {
    private CLayerParams mParams;
    private List<CWindow> mWindows = new List<CWindow>();

    public CLayer(CLayerParams param) {
      mParams = param;
      foreach(XElement element in param.Data.Elements()) {
        CWindow window = element.Name.LocalName == "Button" ? new CButton()
          : element.Name.LocalName == "Spinner" ? new CSpinner() { Labels = ((string)element.Attribute("Labels") ?? "").Split('|') }
          : element.Name.LocalName == "Label" ? new CLabel() { Text = new StringBuilder((string)element.Attribute("Text") ?? "") }
          : new CWindow();
        window.Name = (string)element.Attribute("Name");
        window.TextureName = (string)element.Attribute("Texture");
        window.Target = (string)element.Attribute("Target");
        window.Hidden = (bool?)element.Attribute("Hidden") ?? false;
        mWindows.Add(window);
      }
    }

    internal string Name { get { return mParams.Name; } }
    internal string Parent { get { return mParams.Parent; } }
    internal XElement Data { get { return mParams.Data; } }
    internal IEnumerable<CWindow> VisibleWindows { get { return mWindows.Where(window => !window.Hidden); } }

    public bool IsOpen { get; private set; }
    public bool IsFadingIn { get { return false; } }
    public bool IsFadingOut { get { return false; } }

    internal void Open(object param) {
      IsOpen = true;
      OnOpen(param);
    }

    internal void Close(bool closingAllLayers) {
      IsOpen = false;
      OnClose(closingAllLayers);
    }

    protected virtual void OnOpen(object param) {
    }

    protected virtual void OnClose(bool closingAllLayers) {
    }

    public virtual void Update(TTime elapsed) {
    }

    internal virtual bool HandleInput(string[] command, EControllerId controllerId) {
      return false;
    }

    protected void CloseThisLayer() {
      LayerManager.CloseLayer(this);
    }

    public CWindow GetWindow(string name) {
      return mWindows.Find(window => window.Name == name);
    }

    protected void HideWindow(string name, bool hide) {
      CWindow window = GetWindow(name);
      if(window != null) {
        window.Hidden = hide;
      }
    }

    protected void ChangeLabelText(string name, StringBuilder text) {
      CLabel label = GetWindow(name) as CLabel;
      if(label != null) {
        label.Text = text;
      }
    }

    internal virtual void Print(TextWriter writer) {
      writer.WriteLine("-- " + Name + " --");
      foreach(CWindow window in VisibleWindows) {
        writer.WriteLine("  " + window.Describe());
      }
    }
  }

  public class CMenu : CLayer {
    private Dictionary<string, Action> mButtonCallbacks = new Dictionary<string, Action>();
    private Dictionary<string, Action<bool>> mFocusCallbacks = new Dictionary<string, Action<bool>>();
    private Dictionary<string, Action<CSpinner, int>> mSpinnerCallbacks = new Dictionary<string, Action<CSpinner, int>>();
    private CWindow mFocus;
    private bool mCancelled;

    public CMenu(CLayerParams param) : base(param) {
    }

    protected void RegisterButtonCallback(string name, Action callback) {
      Register(mButtonCallbacks, name, callback);
    }

    protected void RegisterFocusCallback(string name, Action<bool> callback) {
      Register(mFocusCallbacks, name, callback);
    }

    protected void RegisterSpinnerCallback(string name, Action<CSpinner, int> callback) {
      Register(mSpinnerCallbacks, name, callback);
    }

    private static void Register<T>(Dictionary<string, T> callbacks, string name, T callback) where T : class {
      if(callback == null) {
        callbacks.Remove(name);
      }
      else {
        callbacks[name] = callback;
      }
    }

    protected override void OnOpen(object param) {
      ResetFocus();
    }

    protected void EnableButton(string name, bool enable) {
      CWindow window = GetWindow(name);
      if(window != null) {
        window.Enabled = enable;
      }
    }

    protected bool ButtonIsEnabled(string name) {
      CWindow window = GetWindow(name);
      return window != null && window.Enabled;
    }

    protected void ClearFocus() {
      CWindow focus = mFocus;
      mFocus = null;
      Action<bool> callback;
      if(focus != null && mFocusCallbacks.TryGetValue(focus.Name, out callback)) {
        callback(false);
      }
    }

    protected void ResetFocus() {
      ClearFocus();
      SetFocus(VisibleWindows.FirstOrDefault(window => window.Focusable));
    }

    private void SetFocus(CWindow window) {
      mFocus = window;
      Action<bool> callback;
      if(window != null && mFocusCallbacks.TryGetValue(window.Name, out callback)) {
        callback(true);
      }
    }

    protected void SetSpinnerValue(string name, int value) {
      CSpinner spinner = GetWindow(name) as CSpinner;
      if(spinner != null && value >= 0 && value < spinner.Labels.Length) {
        spinner.Value = value;
      }
    }

    protected int GetSpinnerValue(string name) {
      CSpinner spinner = GetWindow(name) as CSpinner;
      return spinner != null ? spinner.Value : 0;
    }

    // Presses the focused button: its callback, or else the layer that the data names for it.
    protected virtual void OnAccept(TAction action, EControllerId controllerId) {
      Action callback;
      if(mFocus == null || !mFocus.Enabled || mFocus.Hidden) {
        return;
      }
      if(mButtonCallbacks.TryGetValue(mFocus.Name, out callback)) {
        callback();
      }
      else if(mFocus.Target != null) {
        CloseThisLayer();
        LayerManager.OpenLayer(mFocus.Target, null);
      }
    }

    // By default b closes this layer and opens its parent, once the game's override has run.
    protected virtual void OnCancel(TAction action, EControllerId controllerId) {
      mCancelled = true;
    }

    private void Cancel(EControllerId controllerId) {
      mCancelled = false;
      OnCancel(default(TAction), controllerId);
      if(mCancelled && IsOpen) {
        CloseThisLayer();
        if(Parent != null) {
          LayerManager.OpenLayer(Parent, null);
        }
      }
    }

    protected virtual void OnXButtonPressed(TAction action, EControllerId controllerId) {
    }

    protected virtual void OnYButtonPressed(TAction action, EControllerId controllerId) {
    }

    internal virtual void OnUpDown(int step) {
      List<CWindow> windows = VisibleWindows.Where(window => window.Focusable).ToList();
      int index = windows.IndexOf(mFocus) + step;
      if(index >= 0 && index < windows.Count) {
        ClearFocus();
        SetFocus(windows[index]);
      }
    }

    internal override bool HandleInput(string[] command, EControllerId controllerId) {
      if(Engine.Input.API.ControllerManager.GetActiveController(controllerId) == null) {
        return false;
      }
      switch(command[0]) {
        case "up": OnUpDown(-1); break;
        case "down": OnUpDown(1); break;
        case "left": ChangeSpinner(-1); break;
        case "right": ChangeSpinner(1); break;
        case "a": OnAccept(default(TAction), controllerId); break;
        case "b": Cancel(controllerId); break;
        case "x": OnXButtonPressed(default(TAction), controllerId); break;
        case "y": OnYButtonPressed(default(TAction), controllerId); break;
        default: return false;
      }
      return true;
    }

    private void ChangeSpinner(int step) {
      CSpinner spinner = mFocus as CSpinner;
      Action<CSpinner, int> callback;
      if(spinner != null && spinner.Enabled && spinner.Value + step >= 0 && spinner.Value + step < spinner.Labels.Length) {
        spinner.Value += step;
        if(mSpinnerCallbacks.TryGetValue(spinner.Name, out callback)) {
          callback(spinner, spinner.Value);
        }
      }
    }

    internal override void Print(TextWriter writer) {
      writer.WriteLine("-- " + Name + " --");
      foreach(CWindow window in VisibleWindows) {
        writer.WriteLine((window == mFocus ? "> " : "  ") + window.Describe());
      }
    }
  }

  public class CDialogParams {
    internal Action Confirm, Cancel;

    public CDialogParams(Action confirm, Action cancel) {
      Confirm = confirm;
      Cancel = cancel;
    }
  }

  // A dialog: a runs the confirm action, b the cancel action; both close it.
  public class CDialog : CMenu {
    private CDialogParams mDialogParams;

    public CDialog(CLayerParams param) : base(param) {
    }

    protected override void OnOpen(object param) {
      mDialogParams = param as CDialogParams;
      base.OnOpen(param);
    }

    protected override void OnAccept(TAction action, EControllerId controllerId) {
      CloseThisLayer();
      if(mDialogParams != null && mDialogParams.Confirm != null) {
        mDialogParams.Confirm();
      }
    }

    protected override void OnCancel(TAction action, EControllerId controllerId) {
      CloseThisLayer();
      if(mDialogParams != null && mDialogParams.Cancel != null) {
        mDialogParams.Cancel();
      }
    }
  }

  // Shows each notification for the time that it was given.
  public class CNotificationWindow : CLayer {
    private List<KeyValuePair<string, long>> mNotifications = new List<KeyValuePair<string, long>>();

    public CNotificationWindow(CLayerParams param) : base(param) {
    }

    public void AddNotification(string text, int milliseconds) {
      mNotifications.Add(new KeyValuePair<string, long>(text, milliseconds));
    }

    public override void Update(TTime elapsed) {
      mNotifications = mNotifications.Select(n => new KeyValuePair<string, long>(n.Key, n.Value - elapsed.Milliseconds)).Where(n => n.Value > 0).ToList();
    }

    internal override void Print(TextWriter writer) {
      base.Print(writer);
      foreach(KeyValuePair<string, long> notification in mNotifications) {
        writer.WriteLine("  " + notification.Key);
      }
    }
  }
}

namespace Engine.Gui.API {
  // Holds every layer that the data names, opens and closes them, and routes the input.
  public static class LayerManager {
    private static Dictionary<string, CLayer> mLayers = new Dictionary<string, CLayer>();
    private static List<CLayer> mOpenLayers = new List<CLayer>();

    internal static void Reset() {
      mLayers.Clear();
      mOpenLayers.Clear();
    }

    internal static void AddLayer(CLayer layer) {
      mLayers[layer.Name] = layer;
    }

    public static CLayer GetLayer(string name) {
      CLayer layer;
      return mLayers.TryGetValue(name, out layer) ? layer : null;
    }

    public static void OpenLayer(string name, object param) {
      CLayer layer = GetLayer(name);
      if(layer == null) {
        throw new InvalidOperationException("The data has no layer named " + name);
      }
      OpenLayer(layer, param);
    }

    public static void OpenLayer(CLayer layer, object param) {
      if(layer != null) {
        // Dialogs stay above the other layers: a layer opened while one is open waits behind it.
        mOpenLayers.Remove(layer);
        int dialog = layer is CDialog ? -1 : mOpenLayers.FindIndex(open => open is CDialog);
        mOpenLayers.Insert(dialog >= 0 ? dialog : mOpenLayers.Count, layer);
        layer.Open(param);
      }
    }

    public static void CloseLayer(string name) {
      CloseLayer(GetLayer(name), false);
    }

    internal static void CloseLayer(CLayer layer, bool closingAllLayers = false) {
      if(layer != null && mOpenLayers.Remove(layer)) {
        layer.Close(closingAllLayers);
      }
    }

    public static void CloseAllLayers() {
      for(int index = mOpenLayers.Count - 1; index >= 0; index = Math.Min(index, mOpenLayers.Count) - 1) {
        CloseLayer(mOpenLayers[index], true);
      }
    }

    internal static bool AnyLayerOpen { get { return mOpenLayers.Count > 0; } }

    public static bool LayerIsOpen(string name) {
      CLayer layer = GetLayer(name);
      return layer != null && layer.IsOpen;
    }

    internal static void HandleInput(string[] command, EControllerId controllerId) {
      foreach(CLayer layer in Enumerable.Reverse(mOpenLayers.ToList())) {
        if(layer.IsOpen && layer.HandleInput(command, controllerId)) {
          return;
        }
      }
    }

    internal static void Update(TTime elapsed) {
      foreach(CLayer layer in mOpenLayers.ToList()) {
        if(layer.IsOpen) {
          layer.Update(elapsed);
        }
      }
    }

    internal static void Print(TextWriter writer) {
      foreach(CLayer layer in Enumerable.Reverse(mOpenLayers.ToList())) {
        layer.Print(writer);
      }
      writer.WriteLine();
    }
  }
}
