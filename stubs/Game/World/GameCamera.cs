// Stand-in for the game's GameCamera: a Camera on the same object, tagged MainCamera, that sits at
// the local player's eye each LateUpdate and looks where the player faces, or where the host aims
// it (a point to look at); free-fly leaves it wherever it is put.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private static GameCamera s_instance;
    public static GameCamera instance => s_instance;

    public float m_fov = 65f;
    public bool m_freeFly;

    private enum AimMode
    {
        None,
        Point,
        Angles
    }

    private AimMode m_aim;
    private Vector3 m_aimPoint;
    private float m_aimYaw;
    private float m_aimPitch;

    private void Awake()
    {
        s_instance = this;
        Camera cam = GetComponent<Camera>();
        if (cam) cam.fieldOfView = m_fov;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool InFreeFly() => s_instance && s_instance.m_freeFly;

    // Looks at a world point from the player's eye until released.
    public void AimAt(Vector3 point)
    {
        m_aim = AimMode.Point;
        m_aimPoint = point;
    }

    public void ReleaseAim() => m_aim = AimMode.None;

    public static Vector3 EyePoint(Player player)
    {
        return player.m_eye ? player.m_eye.position : player.transform.position + Vector3.up * 1.7f;
    }

    private void LateUpdate()
    {
        if (m_freeFly) return;
        Player player = Player.m_localPlayer;
        if (!player) return;
        Vector3 eye = EyePoint(player);
        transform.position = eye;
        switch (m_aim)
        {
            case AimMode.Point:
                Vector3 dir = m_aimPoint - eye;
                if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(dir);
                break;
            case AimMode.Angles:
                transform.rotation = Quaternion.Euler(m_aimPitch, m_aimYaw, 0f);
                break;
            default:
                Vector3 fwd = player.transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(fwd);
                break;
        }
    }
}
