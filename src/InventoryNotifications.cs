/*
 * Draws the active group's notifications as an IMGUI scroll list inside the screen area covered by
 * this object's RectTransform. Nothing is drawn without an active group.
 */
using Welremex;
using UnityEngine;

public class InventoryNotifications : MonoBehaviour
{
    private Vector2 scrollPos;

    private void OnGUI()
    {
        var group = GameManager.WorldContext.GetActiveGroup();
        if (group == null)
            return;
        var rt = GetComponent<RectTransform>();
        var rect = rt.rect;
        Vector2 min = rt.TransformPoint(rect.min);
        Vector2 max = rt.TransformPoint(rect.max);
        // IMGUI measures y from the top, so y is flipped. On a 1080-pixel screen, corners at y 100
        // and 300 give a rect from 780 to 980.
        rect = Rect.MinMaxRect(min.x, Screen.height - max.y, max.x, Screen.height - min.y);
        GUILayout.BeginArea(rect, GUI.skin.box);
        GUILayout.BeginVertical();
        scrollPos = GUILayout.BeginScrollView(scrollPos);
        ref var noti = ref group.Notifications;
        for (int i = 0; i < noti.Notifications.Count; i++)
        {
            noti.Notifications.GetAt(i).OnGUI();
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }
}
