/*
 * Maps numeric ids to the texts that the license classes use: parameter names and messages,
 * framework public key tokens, service methods and storage suffixes and markers. All texts sit in
 * one static dictionary, built when the class is first used, and GetString looks them up by id.
 */
using System.Collections.Generic;

namespace Concurrency
{
  // the texts of the license classes, by id
  internal static class ResourceStrings
  {
    #region Strings

    /// <summary>
    /// A repeated id in this initializer would make Add throw, so the class could not initialize
    /// and every GetString call would fail.
    /// </summary>
    private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
    {
      // parameter names and messages
      { 1401, "value" },
      { 8096, "The text is an activation key, not a license text: activate it first." },
      { 8284, "The license cannot be changed." },
      { 8369, "The hash may not be longer than 255 bytes." },
      { 9183, "A license that is kept in a resource cannot be saved." },
      { 9296, "The encoded key may not be empty." },
      { 9599, "The license service did not answer." },
      { 9742, "key" },
      { 9749, "The renew interval may not be longer than 35790 minutes." },

      // public key tokens of the framework's assemblies
      { 8474, "PUBLICKEYTOKEN=B77A5C561934E089" },
      { 8507, "PUBLICKEYTOKEN=B03F5F7F11D50A3A" },
      { 8540, "PUBLICKEYTOKEN=31BF3856AD364E35" },
      { 8573, "PUBLICKEYTOKEN=CC7B13FFCD2DDD51" },
      { 8606, "PUBLICKEYTOKEN=7CEC85D7BEA7798E" },
      { 8639, "PUBLICKEYTOKEN=ADB9793829DDAE60" },
      { 8672, "PUBLICKEYTOKEN=71E9BCE111E9429C" },
      { 8705, "PUBLICKEYTOKEN=89845DCD8080CC91" },
      { 8738, "PUBLICKEYTOKEN=0738EB9F132ED756" },
      { 8771, "PUBLICKEYTOKEN=842CF8BE1DE50553" },

      // service methods, their parameters and answers
      { 8804, "license" },
      { 8827, "machineToken" },
      { 8862, "salt" },
      { 8895, "Refresh" },
      { 8975, "CheckShared" },
      { 9006, "Deactivate" },
      { 9027, "activationKey" },
      { 9040, "product" },
      { 9057, "Activate" },
      { 9373, "serial" },
      { 9396, "Register" },
      { 9439, "IsServiceAvailable" },
      { 9474, "GetActivationCount" },
      { 9525, "IsRevoked" },
      { 9562, "TestService" },
      { 9626, "False" },
      { 9637, "True" },
      { 9646, "CanTransfer" },
      { 9673, "CanExtend" },
      { 9702, "GetServerTime" },

      // storage: code group separator, resource suffix, settings file suffix, markers of stored pairs
      { 7748, "-" },
      { 9086, ".resources" },
      { 9729, ".settings" },
      { 10722, "\u0001" },
      { 10725, "\u0001\u0001" }
    };

    /// <summary>
    /// An id that is not in the table throws KeyNotFoundException instead of giving null.
    /// LicenseUtil reads 7748, 10722 and 10725, so those entries must stay.
    /// </summary>
    internal static string GetString(int id)
    {
      return strings[id];
    }

    #endregion
  }
}
