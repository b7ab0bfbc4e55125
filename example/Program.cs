// The host's part, and no more: BepInEx loads ZoomyEyes, the game builds its scene, then each input line
// `FRAMES [KEY] [up|down]` runs FRAMES frames of 1/60 s with KEY held and the wheel turned on the first of them.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

Host host = Host.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0)
        continue;
    try
    {
        Console.WriteLine(host.Run(line));
    }
    catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
    {
        Console.Error.WriteLine($"Skipped \"{line}\": a line is FRAMES [KEY] [up|down], as in 90 Z up");
    }
}

public class Host
{
    public RunManager RunManager;
    public PlayerAvatar LocalAvatar;
    public PlayerAvatar RemoteAvatar;
    public PlayerEyes MenuEyes;

    public static Host Start()
    {
        // BepInEx loads the plug-ins before any scene
        Chainloader.LoadPlugins(Assembly.Load("ZoomyEyes"));

        // The scene, as the game makes it
        Host host = new Host();
        host.RunManager = new GameObject("Run Manager").AddComponent<RunManager>();
        host.RunManager.levelMainMenu = new Level();
        host.RunManager.levelCurrent = new Level();

        GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>().fieldOfView = 70f;
        cameraObject.AddComponent<CameraZoom>().playerZoomDefault = 70f;

        host.LocalAvatar = AddAvatar("Player", true);
        host.RemoteAvatar = AddAvatar("Player (other player's copy)", false);

        GameObject menuAvatar = new GameObject("Menu Avatar");
        host.MenuEyes = menuAvatar.AddComponent<PlayerEyes>();
        menuAvatar.AddComponent<PlayerAvatarVisuals>();
        menuAvatar.AddComponent<PlayerAvatarMenu>();
        new GameObject("Menu Manager").AddComponent<MenuManager>();

        PhotonNetwork.IsConnected = true;
        PhotonNetwork.InRoom = true;
        return host;
    }

    // One player's avatar as each player's game holds it: the same ViewID, its own on one machine only
    private static PlayerAvatar AddAvatar(string name, bool isMine)
    {
        GameObject avatar = new GameObject(name);
        PhotonView photonView = avatar.AddComponent<PhotonView>();
        photonView.ViewID = 1;
        photonView.IsMine = isMine;
        avatar.AddComponent<PlayerEyes>();
        avatar.AddComponent<PlayerAvatarVisuals>();
        return avatar.AddComponent<PlayerAvatar>();
    }

    public string Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int frames = int.Parse(words[0]);
        float wheel = 0f;
        Input.HeldKeys.Clear();
        foreach (string word in words[1..])
        {
            if (word == "up" || word == "down")
                wheel = word == "up" ? 0.1f : -0.1f;
            else
                Input.HeldKeys.Add(Enum.Parse<KeyCode>(word, true));
        }
        for (int frame = 0; frame < frames; frame++)
        {
            Input.ScrollWheel = frame == 0 ? wheel : 0f;
            Frame.Step(1f / 60f);
        }
        return FormattableString.Invariant(
            $"t={Time.time:F2} fov={Camera.main.fieldOfView:F1} pupil={Pupils(LocalAvatar):F2} remote={Pupils(RemoteAvatar):F2} menu={MenuEyes.pupilSizeMultiplier:F2}");
    }

    public static float Pupils(PlayerAvatar avatar)
    {
        return avatar.playerAvatarVisuals.playerEyes.pupilSizeMultiplier;
    }
}
