/*
 * Sets the font of a TextMeshPro text or input field on the same object when it wakes. If both
 * exist, the text component is used.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FontAssigner : MonoBehaviour
{
    public enum EFontType
    {
        AverageSans,
        Arial,
        Norse,
        DidactGothic
    }

    public EFontType FontType;

    private void Awake()
    {
        var tmp = GetComponent<TextMeshProUGUI>();
        if (tmp != null)
        {
            tmp.font = GetFontTMP(FontType);
            return;
        }

        var inp = GetComponent<TMP_InputField>();
        if (inp != null)
        {
            inp.fontAsset = GetFontTMP(FontType);
            return;
        }
    }

    public static TMP_FontAsset GetFontTMP (EFontType type)
    {
        // Every font type, the default case included, returns the game's AverageSansTMP asset.
        switch (type)
        {
            default: return GameManager.Instance.AverageSansTMP;
        }
    }
}
