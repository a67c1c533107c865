namespace Garmeza.Gui.Settings;

/// <summary>The Riot Client, which starts Riot's games: a product and patchline given to its
/// services program.</summary>
public static class RiotClient
{
    /// <summary>Asks the client to start the launch's product on its patchline. A client that is
    /// already running takes the request from the new instance, so the same start serves both.</summary>
    public static bool Play(GameLaunch launch) =>
        launch.Product.Length > 0 && launch.Patchline.Length > 0 && launch.Run();
}
