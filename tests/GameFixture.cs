using System.IO;
using UnityEngine;
using ZoomyEyes;

// BepInEx loads the plug-in once, before the scene: once per test run, with a settings file written first
public class GameFixture
{
    public readonly Host Host;

    public GameFixture()
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        // The cfg must exist before Host.Start, since the plug-in reads its settings once at load;
        // the asserted 2.2 and the clamped 9 come from this file.
        File.WriteAllLines(Path.Combine("BepInEx", "config", "ZoomyEyes.cfg"), new[]
        {
            "[General]",
            "ZoomKey = X",
            "[Zoom Levels]",
            "DefaultPupilSize = 2.2",
            "ZoomedOutPupilSize = 9",
        });
        Host = Host.Start();
    }

    // Runs input lines as the example does; each test begins with idle frames that let the last zoom ease back
    public void Run(params string[] lines)
    {
        foreach (string line in lines)
        {
            Host.Run(line);
        }
    }

    /// <summary>
    /// Read from the loaded setting, so the tests press whatever key the cfg names, here X.
    /// </summary>
    public static string Key => ZoomyEyesPlugin.ZoomKey.Value.ToString();
    public static float Fov => Camera.main.fieldOfView;
    public float Pupils => Host.Pupils(Host.LocalAvatar);
    public float RemotePupils => Host.Pupils(Host.RemoteAvatar);
}
