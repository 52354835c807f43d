// Stand-in for the maker's racing engine (namespace Engine.Games.Racing): the game loop on a text
// screen and the racing database. Written from the game's calls (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Engine.Games.API;
using Engine.Graphics.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Online.API;

namespace Engine.Games.Racing {
  // Reads the game's data, creates its layers, opens the start layer and runs one command a line.
  public class CRacingGame : IDisposable {
    private string mGameParams, mRacingParams;

    public CRacingGame(string gameParams, string racingParams) {
      mGameParams = gameParams;
      mRacingParams = racingParams;
    }

    private static XElement LoadData(string name) {
      return XElement.Load(Path.Combine(AppContext.BaseDirectory, "Content", name + ".xml"));
    }

    public void Run() {
      Start();
      string line;
      while(LayerManager.AnyLayerOpen && (line = Console.ReadLine()) != null && line.Trim() != "quit") {
        Command(line);
      }
    }

    internal void Start() {
      XElement game = LoadData(mGameParams);
      XElement racing = LoadData(mRacingParams);
      LayerManager.Reset();
      ScoreBoardManager.Load(game);
      CDatabase.Singleton = new CDatabase(racing);
      SessionManager.Reset();
      SessionManager.InvitationHandlerClass = (string)game.Attribute("InvitationHandler");
      ControllerManager.SignIn((string)game.Attribute("ProfileName"), (string)game.Attribute("ProfileData"));
      foreach(XElement element in game.Elements("Layer")) {
        CLayerParams param = new CLayerParams(element);
        string className = (string)element.Attribute("Class");
        LayerManager.AddLayer(className != null ? (CLayer)CReflectionHelper.CreateInstance(className, param) : new CDialog(param));
      }
      LayerManager.OpenLayer((string)game.Attribute("StartLayer"), null);
      LayerManager.Print(Console.Out);
    }

    // Runs one command for a controller, then its frames of 50 ms, then prints the screen.
    internal void Command(string line) {
      string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
      EControllerId controllerId = EControllerId.ePlayer1;
      if(words.Length > 1 && words[0] == "p2") {
        controllerId = EControllerId.ePlayer2;
        words = words.Skip(1).ToArray();
      }
      if(words.Length == 0) {
        return;
      }
      // A command that ends in a number of milliseconds (wait, drive, steer left ...) runs that long.
      int frames = Math.Max(1, CStringHelper.StringToInt(words[words.Length - 1]) / 50);
      if(words[0] != "wait") {
        LayerManager.HandleInput(words, controllerId);
      }
      for(int frame = 0; frame < frames; ++frame) {
        LayerManager.Update(new TTime(50));
      }
      LayerManager.Print(Console.Out);
    }

    public void Dispose() {
      LayerManager.CloseAllLayers();
    }
  }

  public enum ECareerDifficultyLevel {
    EASY,
    MEDIUM,
    HARD
  }

  public class CTrackParams {
    internal float Length;
    internal TTime TargetTime;
    internal int ScoreBoard;

    public string TrackName { get; internal set; }
    public string MiniMap { get; internal set; }
    public bool AvailableInDemo { get; internal set; }
  }

  // An objective: for each difficulty, the place to reach, the laps, its texts and the score per place.
  public class CObjective {
    internal string Name;
    internal XElement[] Levels;

    private XElement Level(int difficulty) {
      return Levels[Math.Max(0, Math.Min(difficulty, Levels.Length - 1))];
    }

    public int GetPosition(int difficulty) {
      return (int)Level(difficulty).Attribute("Place");
    }

    public int GetLaps(int difficulty) {
      return (int)Level(difficulty).Attribute("Laps");
    }

    public string GetDescription(int difficulty) {
      return (string)Level(difficulty).Attribute("Description");
    }

    public string GetRewardDescription(int difficulty) {
      return (string)Level(difficulty).Attribute("Reward");
    }

    // The score for a place (0: not raced) at a difficulty.
    public int GetScore(int difficulty, int position) {
      string[] scores = ((string)Level(difficulty).Attribute("Scores")).Split('|');
      return position > 0 && position <= scores.Length ? int.Parse(scores[position - 1]) : 0;
    }
  }

  // The racing data: tracks, objectives, arcade races, computer drivers, speeds and the race's layers.
  public class CDatabase {
    private XElement mData;
    internal List<CTrackParams> Tracks;
    internal List<CObjective> Objectives;
    internal List<XElement> ArcadeRaces, Computers;
    internal IVoicePlayer VoicePlayer;
    internal float TopSpeed, ReverseSpeed, HalfWidth; // m/s (km/h in the data), m/s, m

    public static CDatabase Singleton { get; internal set; }

    internal CDatabase(XElement data) {
      mData = data;
      Tracks = data.Elements("Track").Select(track => new CTrackParams() {
        TrackName = (string)track.Attribute("Name"), MiniMap = (string)track.Attribute("MiniMap"),
        AvailableInDemo = (bool?)track.Attribute("Demo") ?? false, Length = (float)track.Attribute("Length"),
        TargetTime = new TTime((long)track.Attribute("TargetTime")), ScoreBoard = (int)track.Attribute("ScoreBoard")
      }).ToList();
      ArcadeRaces = data.Elements("ArcadeRace").ToList();
      Computers = data.Elements("Computer").ToList();
      VoicePlayer = (IVoicePlayer)CReflectionHelper.CreateInstance((string)data.Attribute("VoicePlayer"));
      TopSpeed = (float)data.Attribute("TopSpeed") / 3.6f;
      ReverseSpeed = (float)data.Attribute("ReverseSpeed") / 3.6f;
      HalfWidth = (float)data.Attribute("HalfWidth");
      Objectives = data.Elements("Objective").Select(objective => new CObjective() {
        Name = (string)objective.Attribute("Name"), Levels = objective.Elements("Level").ToArray()
      }).ToList();
    }

    // The name of the race's layer of a kind: Countdown, DriverDisplay, Classification, Results, Podium, Pause,
    // Notification.
    internal string LayerName(string kind) {
      return (string)mData.Attribute(kind + "Layer");
    }

    public CTrackParams GetTrackParams(string trackName) {
      return Tracks.Find(track => track.TrackName == trackName);
    }

    public int GetTrackIndex(string trackName) {
      return Tracks.FindIndex(track => track.TrackName == trackName);
    }

    public CObjective GetObjective(string name) {
      return Objectives.Find(objective => objective.Name == name);
    }
  }
}
