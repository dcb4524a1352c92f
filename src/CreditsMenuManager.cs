using UnityEngine;
using UnityEngine.UI;
using System.IO;

/// <summary>
/// Just holds off loading the image until you actually visit the menu.
/// </summary>
public class CreditsMenuManager : MonoBehaviour
{
	[SerializeField]
	private RawImage image;
    private Texture2D text;

    private void OnEnable()
    {
        // The texture is created only on first show; later shows reuse it.
        if (text == null)
        {
            text = new Texture2D(1, 1);
            text.LoadImage(File.ReadAllBytes("gamedata/textures/credits.png"), true);
            image.texture = text;
        }
    }

    private void OnDisable()
    {
        Destroy(text);
    }
}
