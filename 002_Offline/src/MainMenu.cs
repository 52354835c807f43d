/*
 * Main menu that offers an Unlock button only in trial mode. Pressing it opens the Marketplace,
 * and Update then polls the trial flag until the purchase takes effect; at that point the button
 * is hidden and a confirmation dialog opens. mCheckPurchase links the two: OnUnlock sets it,
 * Update clears it on success, and OnOpen and OnClose reset it.
 */
using Engine.Gui;
using Engine.Input;

namespace OffRoad {
  public class CMainMenu : CMenu {
    private bool mCheckPurchase;
    private Engine.TTime mPurchaseTimer;

    public CMainMenu(CLayerParams param) : base(param) {
      mPurchaseTimer = new Engine.TTime();
    }

    protected override void OnOpen(object param) {
      RegisterButtonCallback("Unlock", OnUnlock);
      HideWindow("Unlock", !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode);
      mCheckPurchase = false;
      mPurchaseTimer.Clear();
      base.OnOpen(null);
    }

    protected override void OnClose(bool closingAllLayers) {
      RegisterButtonCallback("Unlock", null);
      mCheckPurchase = false;
      base.OnClose(closingAllLayers);
    }

    public override void Update(Engine.TTime elapsed) {
      if(mCheckPurchase) {
        mPurchaseTimer += elapsed;

        // The trial flag is checked about twice a second rather than every frame; with 16 ms
        // frames the timer passes 500 after 32 frames.
        if(mPurchaseTimer.Milliseconds > 500) {
          mPurchaseTimer.Clear();

          if(!Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode) {
            HideWindow("Unlock", true);
            mCheckPurchase = false;
            // Focus is cleared and reset because the Unlock button may have held it and is now
            // hidden.
            ClearFocus();
            ResetFocus();
            Engine.Gui.API.LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
          }
        }
      }

      base.Update(elapsed);
    }

    private void OnUnlock() {
      IController controller = Engine.Input.API.ControllerManager.GetActiveController(0);

      if(controller != null && controller.CanPurchase) {
        mCheckPurchase = true;

        try {
          // Open the Marketplace so the user can purchase an unlock token
          Microsoft.Xna.Framework.GamerServices.Guide.ShowMarketplace(controller.PlayerIndex);
        } catch { }
      }
      else {
        // Guest accounts can't purchase
        Engine.Gui.API.LayerManager.OpenLayer("PurchaseNotAllowedDialog", null);
      }
    }
  }
}
