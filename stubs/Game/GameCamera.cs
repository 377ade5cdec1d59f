// Stand-in for the game's camera: the main camera behind the local player, capturing the mouse while a player plays; CameraEffects holds its post-processing.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;
    public Vector3 m_offset = new Vector3(0f, 2.5f, -4f);

    private void Awake()
    {
        instance = this;
        gameObject.tag = "MainCamera";
        m_camera = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
        if (GetComponent<CameraEffects>() == null) gameObject.AddComponent<CameraEffects>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            // The offset follows the player's facing with no mouse orbit, zoom or collision
            // against the terrain, unlike the game's camera.
            transform.position = player.transform.position + player.transform.rotation * m_offset;
            transform.LookAt(player.transform.position + Vector3.up * 1.5f);
        }
        UpdateMouseCapture();
    }

    // The mouse is captured while a local player is in the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer != null;
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    private void Awake()
    {
        instance = this;
        PostProcessingBehaviour post = GetComponent<PostProcessingBehaviour>() ?? gameObject.AddComponent<PostProcessingBehaviour>();
        if (post.profile == null) post.profile = ScriptableObject.CreateInstance<PostProcessingProfile>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
