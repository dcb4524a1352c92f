/*
 * Hangs a name label 1.2 units above a network body and turns it every frame so it faces away from
 * the fake camera position.
 */
using Welremex;
using UnityEngine;
using NPC;
using UnityEngine.UI;

public class NetworkBodyName : MonoBehaviour
{
    static GameObject prefab;

    private void Update()
    {
        LookAtPlayer();
    }

    private void LookAtPlayer()
    {
        var toCamera = PlayerBody.PositionFakeCamera - transform.position;
        // Aims the label's forward axis along the camera's view direction rather than at the
        // camera.
        transform.LookAt(transform.position - toCamera, Vector3.up);
    }

    public static void AttachTo(GameObject networkBody, string name)
    {
        if (prefab == null)
        {
            prefab = Resources.Load<GameObject>("NetworkBodyNamePrefab");
        }
        GameObject instance = Instantiate(prefab);
        instance.GetComponentInChildren<Text>(true).text = name;
        instance.transform.SetParent(networkBody.transform);
        instance.transform.localPosition = new Vector3(0, 1.2f, 0);
    }
}
