/*
 * Builds a License from a license text and an encoded key given on the command line. It prints the
 * license's validity, status, restriction and activation results, then writes a setting and reads
 * it back. Finally it counts words with a ThreadSafeDictionary.
 */
using System;
using System.IO;
using Concurrency;
using DigitalRune.Linq;

namespace Example
{
  // checks a license text as a program that ships the library does:
  //   Example <license text | @file> <encoded key> [activation key]
  internal static class Program
  {
    #region Main

    private static int Main(string[] args)
    {
      // With fewer than two arguments, the program exits with code 1 before reading any file or
      // building a license.
      if (args.Length < 2)
      {
        Console.WriteLine("usage: Example <license text | @file> <encoded key> [activation key]");
        return 1;
      }
      // A leading @ makes the rest of the argument a file path, so "@lic.txt" reads lic.txt;
      // otherwise the argument itself is the text.
      string text = args[0].StartsWith("@") ? File.ReadAllText(args[0].Substring(1)) : args[0];
      License license = new License(text, args[1]);

      ValidationResult status = license.Status;
      Console.WriteLine("license valid: " + license.IsValid());
      Console.WriteLine("status: " + status);
      if (!license.IsValid())
      {
        Exception error;
        // When errors holds no Invalid entry, the fixed message is printed instead.
        string why = license.errors.TryGetValue(ValidationResult.Invalid, out error) ? error.Message : "the key did not sign this text";
        Console.WriteLine("why: " + why);
      }
      Console.WriteLine("restricted: " + license.IsRestricted() + ", has issues: " + license.HasIssues());

      // Without a third argument, activation is attempted with an empty key.
      string activationKey = args.Length > 2 ? args[2] : string.Empty;
      Console.WriteLine("activation of '" + activationKey + "': " + license.Activate(activationKey));

      license.SetValue("lastRun", DateTime.Now.ToString("s"));
      string lastRun;
      if (license.TryGetValue("lastRun", out lastRun))
        Console.WriteLine("setting lastRun read back: " + lastRun);

      ThreadSafeDictionary<string, int> counts = new ThreadSafeDictionary<string, int>(2);
      foreach (string word in "to be or not to be".Split(' '))
      {
        int count;
        // The TryGetValue result is ignored, so an unseen word is stored as whatever count came
        // back plus one; with 0 on a miss, "to" and "be" end at 2 and the rest at 1.
        counts.TryGetValue(word, out count);
        counts.Set(word, count + 1);
      }
      counts.ForEach(pair => Console.WriteLine("word '" + pair.Key + "': " + pair.Value));
      Console.WriteLine("index of 'not': " + counts.IndexOf(pair => pair.Key == "not"));
      LinqHelper.Sequence("done").ForEach(Console.WriteLine);
      return 0;
    }

    #endregion
  }
}
