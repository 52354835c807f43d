// Stand-in for XNA's Guide (Microsoft.Xna.Framework.GamerServices): trial mode, marketplace and
// game invites are a billing and sign-in service, not rebuilt here (see README). The game is
// unpaid: IsTrialMode is true, and only a test's own call may mark the game bought.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices {
  public static class Guide {
    public static bool IsTrialMode { get; internal set; } = true;

    public static void ShowMarketplace(PlayerIndex player) {
      Console.WriteLine("* marketplace opened for player " + player + "; nothing was bought");
    }

    public static void ShowGameInvite(PlayerIndex player, IEnumerable<string> recipients) {
      Console.WriteLine("* game invite sent by player " + player);
    }
  }
}
