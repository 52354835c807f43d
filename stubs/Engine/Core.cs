// Stand-in for the maker's engine (namespace Engine): value types and helpers that the game
// calls, written from the game's calls. It renders nothing; the screen is text (see README).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;

namespace Engine {
  public struct TTime {
    private long mMilliseconds;

    public TTime(long milliseconds) {
      mMilliseconds = milliseconds;
    }

    public long Milliseconds { get { return mMilliseconds; } }

    public void Clear() {
      mMilliseconds = 0;
    }

    public static TTime operator +(TTime left, TTime right) {
      return new TTime(left.mMilliseconds + right.mMilliseconds);
    }

    public static TTime operator -(TTime left, TTime right) {
      return new TTime(left.mMilliseconds - right.mMilliseconds);
    }

    // Writes the time as m:ss with the given number of fraction digits into the text.
    public void GetAsStopWatch(StringBuilder text, int fractionDigits) {
      text.Clear();
      Append(text, Math.Abs(mMilliseconds), fractionDigits);
    }

    public void GetAsStopWatchSigned(StringBuilder text, int fractionDigits) {
      text.Clear();
      text.Append(mMilliseconds < 0 ? '-' : '+');
      Append(text, Math.Abs(mMilliseconds), fractionDigits);
    }

    private static void Append(StringBuilder text, long milliseconds, int fractionDigits) {
      text.Append(milliseconds / 60000).Append(':').Append((milliseconds / 1000 % 60).ToString("00"));
      if(fractionDigits > 0) {
        text.Append('.').Append((milliseconds % 1000).ToString("000").Substring(0, Math.Min(fractionDigits, 3)));
      }
    }

    public override string ToString() {
      StringBuilder text = new StringBuilder();
      GetAsStopWatch(text, 2);
      return text.ToString();
    }
  }

  public struct TVector3 {
    public float X, Y, Z;

    public TVector3(float x, float y, float z) {
      X = x;
      Y = y;
      Z = z;
    }

    public TVector3(Vector3 vector) : this(vector.X, vector.Y, vector.Z) {
    }

    public static TVector3 operator +(TVector3 left, TVector3 right) {
      return new TVector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    }

    public static TVector3 operator -(TVector3 left, TVector3 right) {
      return new TVector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    }

    public static TVector3 operator *(TVector3 vector, float factor) {
      return new TVector3(vector.X * factor, vector.Y * factor, vector.Z * factor);
    }

    public override string ToString() {
      return string.Format("({0:0.#}, {1:0.#}, {2:0.#})", X, Y, Z);
    }
  }

  public struct TAngle3 {
    public float Yaw, Pitch, Roll;

    public TAngle3(float yaw, float pitch, float roll) {
      Yaw = yaw;
      Pitch = pitch;
      Roll = roll;
    }
  }

  public static class CMath {
    public static int Max(int left, int right) {
      return Math.Max(left, right);
    }
  }

  public static class CStringHelper {
    public static int StringToInt(string text) {
      int value;
      return int.TryParse(text, out value) ? value : 0;
    }

    // Writes the digits of the number into the text from the index on, moving the index past them.
    public static void CopyNumberDigitsLeftAlign(int number, StringBuilder text, ref int index) {
      foreach(char digit in number.ToString()) {
        if(index < text.Length) {
          text[index] = digit;
        }
        else {
          text.Append(digit);
        }
        ++index;
      }
    }

    public static void FillString(char fill, StringBuilder text, int startIndex) {
      for(int index = startIndex; index < text.Length; ++index) {
        text[index] = fill;
      }
    }
  }

  // Finds the classes that the data names in the assemblies registered here and in the engine.
  public static class CReflectionHelper {
    private static readonly List<Assembly> mAssemblies = new List<Assembly>() { typeof(CReflectionHelper).Assembly };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddCurrentAssembly() {
      Assembly assembly = Assembly.GetCallingAssembly();
      if(!mAssemblies.Contains(assembly)) {
        mAssemblies.Add(assembly);
      }
    }

    // The game's assembly: the last one registered.
    internal static Assembly GameAssembly { get { return mAssemblies[mAssemblies.Count - 1]; } }

    internal static Type FindType(string name) {
      foreach(Assembly assembly in mAssemblies) {
        Type type = assembly.GetType(name);
        if(type != null) {
          return type;
        }
      }
      throw new TypeLoadException("No class named " + name + " in the registered assemblies");
    }

    internal static object CreateInstance(string name, params object[] args) {
      try {
        return Activator.CreateInstance(FindType(name), args);
      } catch(TargetInvocationException ex) {
        throw ex.InnerException;
      }
    }
  }

  // Shows an exception that escaped the game on the crash screen.
  public class CExceptionHandler : IDisposable {
    private Exception mException;
    private PlayerIndex mPlayerIndex;

    public CExceptionHandler(Exception exception, PlayerIndex playerIndex, string fontName) {
      mException = exception;
      mPlayerIndex = playerIndex;
    }

    public void Run() {
      Console.WriteLine("-- CExceptionHandler --");
      Console.WriteLine("  The game has stopped: " + mException.GetType().FullName);
      Console.WriteLine("  " + mException.Message);
      Console.WriteLine("  (controller " + mPlayerIndex + ")");
    }

    public void Dispose() {
      Console.Out.Flush();
    }
  }

  // The lines that the text screen prints for what happened between two screens.
  internal static class CScreen {
    internal static void Report(string text) {
      Console.WriteLine("* " + text);
    }
  }
}
