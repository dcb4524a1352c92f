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
        // The rect transform's corners give the IMGUI area; the list is drawn only while a group
        // is active.
        var rt = GetComponent<RectTransform>();
        var rect = rt.rect;
        rect.min = rt.TransformPoint(rect.min);
        rect.max = rt.TransformPoint(rect.max);
        GUILayout.BeginArea(rect, GUI.skin.box);
        GUILayout.BeginVertical();
        scrollPos = GUILayout.BeginScrollView(scrollPos);
        // Taken by ref so the list is read in place.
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
