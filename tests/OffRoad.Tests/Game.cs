using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OffRoad.Tests {
  // Runs the game as its player does: Program.Main reads the typed commands and prints the
  // screens. An Action among the commands is the test's own call, made between two commands; a
  // string[] among them is a run of commands.
  public abstract class Game : IDisposable {
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own storage folder, and
    /// Dispose deletes it.
    /// </summary>
    protected readonly string Storage = Path.Combine(Path.GetTempPath(), "offroad-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string GameParams = Path.Combine(AppContext.BaseDirectory, "Content", "GameParams.xml");

    protected Game() {
      // The environment variable, the console and the trial flag are process-wide, so parallel
      // tests in this assembly are turned off.
      Environment.SetEnvironmentVariable("OFFROAD_STORAGE", Storage);
      // Tests start in trial, and Dispose sets trial again so no bought state reaches the next
      // test.
      SetTrialMode(true);
    }

    protected static void SetTrialMode(bool trial) {
      Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode = trial;
    }

    // The screens that the game printed: the first at the start, then one after each command.
    protected static List<string> Play(params object[] commands) {
      TextReader input = Console.In;
      TextWriter output = Console.Out;
      StringWriter screen = new StringWriter();
      try {
        Console.SetIn(new Commands(commands));
        Console.SetOut(screen);
        typeof(CMainMenu).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
      } finally {
        Console.SetIn(input);
        Console.SetOut(output);
      }
      // Screens are separated by blank lines. "\r" is dropped so Windows line ends split the same
      // way, and blank pieces are dropped too.
      return screen.ToString().Replace("\r", "").Split("\n\n").Where(text => text.Trim().Length > 0).ToList();
    }

    public void Dispose() {
      SetTrialMode(true);
      if(Directory.Exists(Storage)) {
        Directory.Delete(Storage, true);
      }
    }

    private class Commands : TextReader {
      private Queue<object> mCommands;

      public Commands(object[] commands) {
        // A string[] is flattened into its commands, so each of them yields a screen; an Action or
        // a single string stays one entry.
        mCommands = new Queue<object>(commands.SelectMany(command => command as string[] ?? new[] { command }));
      }

      public override string ReadLine() {
        // Actions run before the next command is handed out, so they happen between two commands
        // and print no screen of their own.
        while(mCommands.Count > 0 && mCommands.Peek() is Action) {
          ((Action)mCommands.Dequeue())();
        }
        // Once the queue is empty, ReadLine returns null like the end of typed input.
        return mCommands.Count > 0 ? (string)mCommands.Dequeue() : null;
      }
    }
  }
}
