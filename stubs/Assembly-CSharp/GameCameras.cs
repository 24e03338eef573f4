// Stand-in for the host (the game): the cameras and the HUD that slides in and out.
using UnityEngine;

public class GameCameras : MonoBehaviour
{
    public static GameCameras instance { get; private set; }

    public PlayMakerFSM hudCanvasSlideOut;

    void Awake() { instance = this; }
}
