/*
 * Reads the file at ImagePath into a new texture for the RawImage on each enable and destroys that
 * texture on disable, so textures do not pile up across enable cycles.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RawImage))]
public class ImageLoader : MonoBehaviour
{
    [SerializeField]
    private string? ImagePath;

    void OnEnable()
    {
        if (!string.IsNullOrEmpty(ImagePath))
        {
            var tex = new Texture2D(1, 1);
            tex.LoadImage(System.IO.File.ReadAllBytes(ImagePath), true);
            GetComponent<RawImage>().texture = tex;
        }
    }
    void OnDisable()
    {
        if (!string.IsNullOrEmpty(ImagePath))
        {
            Destroy(GetComponent<RawImage>().texture);
        }
    }
}
