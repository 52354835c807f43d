// Stand-in for the maker's race (namespaces Engine.Physics, Engine.Games.Racing): the vehicles'
// motion along a track with no shape, the drivers, laps, places and the finish, on the game's
// layers. Written from the game's calls (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Engine.Games.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Online;
using Engine.Physics;
using Microsoft.Xna.Framework;

namespace Engine.Physics {
  // A vehicle: the distance that it has covered along the track, its sideways offset from the
  // track's middle and its speed, with its way over the last seconds for rewinding.
  internal class CVehicle {
    private const float Acceleration = 10f, Deceleration = 5f, SteeringSpeed = 5f; // m/s², m/s², m/s
    private const int RewindFrames = 100; // 5 s of 50 ms frames
    private List<Vector2> mWay = new List<Vector2>();

    internal float Distance, Offset, Speed;

    // Moves for the elapsed seconds: throttle 1 speeds up towards the top speed, -1 towards the
    // reverse speed, 0 rolls to a stop; steering -1 moves to the left, 1 to the right.
    internal void Move(float seconds, int throttle, int steering, float topSpeed, float reverseSpeed) {
      mWay.Add(new Vector2(Distance, Offset));
      if(mWay.Count > RewindFrames) {
        mWay.RemoveAt(0);
      }
      float target = throttle > 0 ? topSpeed : throttle < 0 ? -reverseSpeed : 0f;
      float change = (throttle != 0 ? Acceleration : Deceleration) * seconds;
      Speed = Speed < target ? Math.Min(Speed + change, target) : Math.Max(Speed - change, target);
      Distance += Speed * seconds;
      Offset += steering * SteeringSpeed * seconds;
    }

    // Takes the vehicle one frame back along its way; false at the rewind limit.
    internal bool Rewind() {
      if(mWay.Count == 0) {
        return false;
      }
      Distance = mWay[mWay.Count - 1].X;
      Offset = mWay[mWay.Count - 1].Y;
      Speed = 0f;
      mWay.RemoveAt(mWay.Count - 1);
      return true;
    }

    internal void Respawn() {
      Offset = 0f;
      Speed = 0f;
      mWay.Clear();
    }
  }
}

namespace Engine.Games.Racing {
  // A driver: a local player with a controller, or a computer driver with its speed.
  internal class CDriver {
    internal string Name;
    internal IController Controller;
    internal float TopSpeed;
    internal CVehicle Vehicle = new CVehicle();
    internal string[] Control = new string[0]; // the race command held: drive, reverse, steer left|right, rewind
    internal long ControlTime, RespawnTime;
    internal int Lap = 1;
    internal TTime LapStart, BestLap, RaceTime;
    internal bool Finished;
  }

  // The race: its drivers, the clock from the green light, laps, places and the finish.
  internal class CRace {
    private const long RespawnDelay = 2000, DisqualifyDelay = 30000;
    private CDatabase mDatabase = CDatabase.Singleton;

    internal CRaceParams Params;
    internal CTrackParams Track;
    internal bool TimeTrial;
    internal CDriverDisplayLayer Display;
    internal List<CDriver> Drivers = new List<CDriver>();
    internal TTime Clock;

    // The local players, the remote players of an online race, then computer drivers up to four
    // (none in time trial). A remote player's vehicle, whose way a real network would carry, drives
    // at full throttle.
    internal CRace(CRaceParams param, bool timeTrial, CDriverDisplayLayer display, ISession session) {
      Params = param;
      Track = mDatabase.GetTrackParams(param.TrackName);
      TimeTrial = timeTrial;
      Display = display;
      for(int index = 0; index < ControllerManager.ActiveControllersCount; ++index) {
        IController controller = ControllerManager.GetActiveController(index);
        Drivers.Add(new CDriver() { Name = controller.ProfileName, Controller = controller, TopSpeed = mDatabase.TopSpeed });
      }
      for(int index = 0; session != null && index < session.AllPlayersCount; ++index) {
        IPlayer player = session.GetPlayerByIndex(index);
        if(!player.IsLocal) {
          Drivers.Add(new CDriver() { Name = player.Name, TopSpeed = mDatabase.TopSpeed });
        }
      }
      foreach(XElement computer in mDatabase.Computers.Take(timeTrial ? 0 : 4 - Drivers.Count)) {
        string[] speeds = ((string)computer.Attribute("Speeds")).Split('|');
        Drivers.Add(new CDriver() { Name = (string)computer.Attribute("Name"), TopSpeed = float.Parse(speeds[Math.Min(param.Difficulty, speeds.Length - 1)]) / 3.6f });
      }
    }

    internal CDriver FirstLocalDriver { get { return Drivers.Find(driver => driver.Controller != null); } }

    // Those who finished by their race time, then the others by the distance covered.
    internal List<CDriver> Standings {
      get {
        return Drivers.OrderBy(driver => driver.Finished ? driver.RaceTime.Milliseconds : long.MaxValue)
          .ThenByDescending(driver => driver.Vehicle.Distance).ToList();
      }
    }

    internal int GetPlace(CDriver driver) {
      return Standings.IndexOf(driver) + 1;
    }

    internal bool AllFinished { get { return Drivers.All(driver => driver.Finished); } }

    // A driver who has not finished a set time after the winner.
    internal bool TooLate(CDriver driver) {
      CDriver winner = Standings[0];
      return driver != null && !driver.Finished && winner.Finished && (Clock - winner.RaceTime).Milliseconds > DisqualifyDelay;
    }

    // The track's target lap time: the profile's, else the data's.
    internal TTime Target {
      get {
        CCommonProfileData profile = CCommonProfileData.PlayerOne;
        long target;
        return profile != null && profile.TargetTimes.TryGetValue(Track.TrackName, out target) ? new TTime(target) : Track.TargetTime;
      }
    }

    internal CRaceResults Results {
      get { return new CRaceResults(Standings.Select(driver => new CRaceResults.TEntry() { mDriverName = driver.Name, mRaceTime = driver.RaceTime })); }
    }

    internal Matrix WinnerMatrix {
      get {
        CVehicle winner = Standings[0].Vehicle;
        return Matrix.CreateTranslation(winner.Offset, 0f, -(winner.Distance % Track.Length));
      }
    }

    // One frame: the held controls run out; once the race runs, the clock and the vehicles move.
    internal void Update(TTime elapsed, bool running) {
      foreach(CDriver driver in Drivers) {
        if(running && !driver.Finished) {
          Drive(driver, elapsed.Milliseconds / 1000f);
          CountLaps(driver);
        }
        driver.ControlTime -= elapsed.Milliseconds;
      }
      if(running) {
        Clock += elapsed;
      }
    }

    private void Drive(CDriver driver, float seconds) {
      CVehicle vehicle = driver.Vehicle;
      bool shown = driver == FirstLocalDriver && Display != null;
      string control = driver.ControlTime > 0 ? driver.Control[0] : "";
      if(driver.Controller == null) {
        vehicle.Move(seconds, 1, 0, driver.TopSpeed, 0f);
        return;
      }
      if(driver.RespawnTime > 0) {
        driver.RespawnTime -= (long)(seconds * 1000);
        if(driver.RespawnTime <= 0) {
          vehicle.Respawn();
          mDatabase.VoicePlayer.PlayRespawnVoice();
          if(shown) {
            Display.ShowOutOfBoundsMessage(false);
          }
        }
        return;
      }
      bool rewinding = control == "rewind" && vehicle.Rewind();
      if(control != "rewind") {
        int steering = control == "steer" ? (driver.Control.Contains("left") ? -1 : 1) : 0;
        vehicle.Move(seconds, control == "drive" ? 1 : control == "reverse" ? -1 : 0, steering, driver.TopSpeed, mDatabase.ReverseSpeed);
        if(Math.Abs(vehicle.Offset) > mDatabase.HalfWidth) {
          driver.RespawnTime = RespawnDelay;
          if(shown) {
            Display.ShowOutOfBoundsMessage(true);
          }
        }
      }
      if(shown) {
        Display.ShowRewindingMessage(rewinding);
        Display.ShowRewindLimitMessage(control == "rewind" && !rewinding);
        Display.ShowWrongWaySign(vehicle.Speed < 0f);
      }
    }

    private void CountLaps(CDriver driver) {
      int lap = (int)Math.Floor(driver.Vehicle.Distance / Track.Length) + 1;
      if(lap > driver.Lap) {
        TTime lapTime = Clock - driver.LapStart;
        if(driver.BestLap.Milliseconds == 0 || lapTime.Milliseconds < driver.BestLap.Milliseconds) {
          driver.BestLap = lapTime;
        }
        driver.LapStart = Clock;
        driver.Lap = lap;
        if(lap > Params.LapCount) {
          Finish(driver);
        }
        else if(lap == Params.LapCount && driver.Controller != null) {
          mDatabase.VoicePlayer.PlayFinalLapVoice();
        }
      }
    }

    // The finish: the place and its voice, the checkered flag; in time trial a best lap under the
    // target becomes the new target (not for a reversed track) and an entry on the track's board.
    private void Finish(CDriver driver) {
      driver.Finished = true;
      driver.RaceTime = Clock;
      if(driver.Controller == null) {
        return;
      }
      int place = GetPlace(driver);
      mDatabase.VoicePlayer.PlayFinalPlaceVoice(place);
      if(driver != FirstLocalDriver || Display == null) {
        return;
      }
      Display.Place = place;
      Display.ShowWrongWaySign(false);
      Display.ShowCheckeredFlag(true);
      if(TimeTrial && !Params.ReverseTrack && driver.BestLap.Milliseconds < Target.Milliseconds) {
        Display.ShowNewTarget();
        CCommonProfileData profile = CCommonProfileData.PlayerOne;
        if(profile != null) {
          profile.TargetTimes[Track.TrackName] = driver.BestLap.Milliseconds;
          profile.Save();
        }
        ScoreBoardManager.InsertLocalScore(Track.ScoreBoard, 0, driver.Name, (int)driver.BestLap.Milliseconds);
        ScoreBoardManager.InsertGlobalScore(Track.ScoreBoard, 0, driver.Name, (int)driver.BestLap.Milliseconds);
      }
    }
  }
}
