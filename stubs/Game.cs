// Stand-in for R.E.P.O.'s own classes, the game: the members ZoomyEyes uses, with no gameplay.
// Each finds in Awake what the game's scene would hand it.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>();
    }

    // The game moves the avatar here; ZoomyEyes patches it
    private void Update()
    {
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerEyes playerEyes;

    private void Awake()
    {
        playerEyes = GetComponentInChildren<PlayerEyes>();
    }
}

public class PlayerEyes : MonoBehaviour
{
    public float pupilSizeMultiplier = 1f;
}

public class PlayerAvatarMenu : MonoBehaviour
{
    public static PlayerAvatarMenu instance;

    private void Awake()
    {
        instance = this;
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public List<Camera> cams = new List<Camera>();
    public float playerZoomDefault;

    // The game's player cameras are those of the scene
    private void Awake()
    {
        Instance = this;
        cams.AddRange(FindObjectsOfType<Camera>());
    }
}

public class MenuManager : MonoBehaviour
{
    // The game builds its menus here; ZoomyEyes patches it
    private void Start()
    {
    }
}

public class Level
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelMainMenu;

    private void Awake()
    {
        instance = this;
    }
}
