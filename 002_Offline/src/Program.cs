using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using System.Diagnostics;
using System.Runtime;
using Engine;
using Engine.Input;
using Engine.Input.API;
using Engine.Physics;
using Engine.Physics.API;
using Engine.Storage;
using Engine.Online;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
#if WINDOWS || XBOX
static class Program
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main(string[] args)
    {
        CReflectionHelper.AddCurrentAssembly();

        if(Debugger.IsAttached)
        {
            using (CRacingGame game = new CRacingGame("GameParams", "RacingGameParams"))
            {
                game.Run();
            }
        }
        else
        {
            try
            {
                using (CRacingGame game = new CRacingGame("GameParams", "RacingGameParams"))
                {
                    game.Run();
                }
            }
            catch(Exception ex)
            {
                Simulator.Reset(); // in case the exception was execute while a simulation was running

                IController controller = ControllerManager.GetActiveController(0);
                PlayerIndex playerIndex = (null == controller) ? PlayerIndex.One : controller.PlayerIndex;
                using (CExceptionHandler game = new CExceptionHandler(ex, playerIndex, "fonts\\Debug"))
                {
                    game.Run();
                }
            }
        }
    }
}
#endif
}
