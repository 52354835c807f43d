// Stand-in for the maker's engine input, sound, cameras, device, physics and storage
// (namespaces Engine.Input, Engine.Audio, Engine.Graphics, Engine.Physics, Engine.Storage and
// their API namespaces). Written from the game's calls; it plays, draws and simulates nothing
// and prints what changes (see README).
using System;
using System.Collections.Generic;
using System.IO;
using Engine.Games.Racing;
using Microsoft.Xna.Framework;

namespace Engine.Input {
  public enum EControllerId {
    ePlayer1,
    ePlayer2
  }

  public struct TAction {
  }

  public interface IController {
    EControllerId Id { get; }
    PlayerIndex PlayerIndex { get; }
    string ProfileName { get; }
    object ProfileData { get; }
    string Avatar { get; }
    bool CanPurchase { get; }
    bool CanPlayOnline { get; }
  }

  // A controller, signed in to a local profile or playing as a guest.
  internal class CController : IController {
    public EControllerId Id { get; internal set; }
    public PlayerIndex PlayerIndex { get { return (PlayerIndex)Id; } }
    public string ProfileName { get; internal set; }
    public object ProfileData { get; internal set; }
    public string Avatar { get { return ProfileName + "'s avatar"; } }
    public bool CanPurchase { get { return ProfileData != null; } }
    public bool CanPlayOnline { get { return ProfileData != null; } }
  }
}

namespace Engine.Input.API {
  public static class ControllerManager {
    private static List<CController> mActiveControllers = new List<CController>();

    // Signs controller one in to the profile that the data names, or as a guest without one.
    internal static void SignIn(string profileName, string profileDataClass) {
      mActiveControllers.Clear();
      CController controller = new CController() { Id = EControllerId.ePlayer1, ProfileName = profileName ?? "Guest" };
      if(profileName != null) {
        CCommonProfileData data = (CCommonProfileData)CReflectionHelper.CreateInstance(profileDataClass, profileName);
        data.Load();
        controller.ProfileData = data;
      }
      mActiveControllers.Add(controller);
    }

    public static int ActiveControllersCount { get { return mActiveControllers.Count; } }

    public static IController GetActiveController(int index) {
      return index >= 0 && index < mActiveControllers.Count ? mActiveControllers[index] : null;
    }

    public static IController GetActiveController(EControllerId id) {
      return mActiveControllers.Find(controller => controller.Id == id);
    }

    public static void EnableController(EControllerId id, bool enable) {
      if(!enable) {
        mActiveControllers.RemoveAll(controller => controller.Id == id);
      }
      else if(GetActiveController(id) == null) {
        mActiveControllers.Add(new CController() { Id = id, ProfileName = "Guest " + ((int)id + 1) });
      }
    }

    public static T GetProfileData<T>(EControllerId id) where T : class {
      IController controller = GetActiveController(id);
      return controller != null ? controller.ProfileData as T : null;
    }
  }
}

namespace Engine.Audio {
  public static class SoundPlayer {
    internal static int SoundVolume = 10, MusicVolume = 10, VoiceVolume = 10;

    public static void PlaySound(string name) {
      CScreen.Report("sound " + name + " at volume " + SoundVolume);
    }

    internal static void SetVolumes(int sound, int music, int voice) {
      if(sound != SoundVolume || music != MusicVolume || voice != VoiceVolume) {
        SoundVolume = sound;
        MusicVolume = music;
        VoiceVolume = voice;
        CScreen.Report("volumes: sound " + sound + ", music " + music + ", voice " + voice);
      }
    }
  }
}

namespace Engine.Graphics {
  public static class Device {
    private static bool mFullFrameRate = true;

    public static bool FullFrameRate {
      get { return mFullFrameRate; }
      set {
        if(value != mFullFrameRate) {
          mFullFrameRate = value;
          CScreen.Report("full frame rate " + (value ? "on" : "off"));
        }
      }
    }
  }
}

namespace Engine.Graphics.API {
  public interface IFreeCamera {
  }

  public interface IFlyByCamera {
    TTime Duration { get; set; }
    TVector3 StartPosition { get; set; }
    TVector3 EndPosition { get; set; }
    TVector3 StartTarget { get; set; }
    TVector3 EndTarget { get; set; }
    void Reset();
  }

  internal class CCamera : IFreeCamera, IFlyByCamera {
    internal string Name;
    public TTime Duration { get; set; }
    public TVector3 StartPosition { get; set; }
    public TVector3 EndPosition { get; set; }
    public TVector3 StartTarget { get; set; }
    public TVector3 EndTarget { get; set; }

    public void Reset() {
      CScreen.Report("camera " + Name + " flies from " + StartPosition + " to " + EndPosition + " in " + Duration.Milliseconds / 1000f + " s, looking from " + StartTarget + " to " + EndTarget);
    }
  }

  public static class CameraManager {
    private static Dictionary<string, CCamera> mCameras = new Dictionary<string, CCamera>();
    private static bool mAllowMultipleCameras;

    public static T GetCamera<T>(string name) where T : class {
      CCamera camera;
      if(!mCameras.TryGetValue(name, out camera)) {
        mCameras[name] = camera = new CCamera() { Name = name };
      }
      return camera as T;
    }

    public static void EnableCamera(string name, bool enable) {
      CScreen.Report("camera " + name + (enable ? " enabled" : " disabled"));
    }

    public static bool AllowMultipleCameras {
      get { return mAllowMultipleCameras; }
      set {
        if(value != mAllowMultipleCameras) {
          mAllowMultipleCameras = value;
          CScreen.Report(value ? "split screen cameras on" : "split screen cameras off");
        }
      }
    }
  }
}

namespace Engine.Physics.API {
  public static class Simulator {
    public static void Reset() {
      CScreen.Report("simulator reset");
    }

    public static void EnableCollisions(int group1, int group2, bool enable) {
      CScreen.Report("collisions between groups " + group1 + " and " + group2 + (enable ? " on" : " off"));
    }
  }
}

namespace Engine.Storage {
  // The folder that profiles and scoreboards are kept in: OFFROAD_STORAGE, else one under the
  // user's local application data.
  internal static class StorageManager {
    internal static string GetFilePath(string fileName) {
      string folder = Environment.GetEnvironmentVariable("OFFROAD_STORAGE");
      if(string.IsNullOrEmpty(folder)) {
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OffRoad");
      }
      Directory.CreateDirectory(folder);
      return Path.Combine(folder, fileName);
    }
  }
}
