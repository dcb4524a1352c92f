using UnityEngine;

public class PipRequireDevice : MonoBehaviour
{
    public InputBehaviour.EActiveControl ControlType;

    private InputBehaviour.EActiveControl lastType;

    private bool didSetup;

    /// <summary>
    /// Shows the children only while the active control matches ControlType, touching them only
    /// when that changes.
    /// </summary>
    public void Update()
    {
        var control = InputBehaviour.Control;
        if (didSetup && control == lastType) return;
        bool prevEnabled = lastType == ControlType;
        bool enabled = control == ControlType;
        lastType = control;
        // The first call always applies, so children start in the right state whatever they were
        // set to in the scene.
        if (didSetup && prevEnabled == enabled) return;
        didSetup = true;
        var tr = transform;
        for (int i = 0; i < tr.childCount; i++)
            tr.GetChild(i).gameObject.SetActive(enabled);
    }
}
