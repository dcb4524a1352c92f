// Stand-in for Unity's Graphic, MaskableGraphic, Image, RawImage and Text: they keep colour, material, sprite/texture and text; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour
	{
		public virtual Color color { get; set; } = Color.white;
		public virtual Material material { get; set; }

		/// <summary>The renderer beside this graphic, added on first use like Unity's required component.</summary>
		public CanvasRenderer canvasRenderer
		{
			get
			{
				var r = GetComponent<CanvasRenderer>();
				return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
			}
		}
	}

	public abstract class MaskableGraphic : Graphic
	{
	}

	public class Image : MaskableGraphic
	{
		public Sprite sprite { get; set; }
	}

	public class RawImage : MaskableGraphic
	{
		public Texture texture { get; set; }
	}

	public class Text : MaskableGraphic
	{
		readonly TextGenerator layoutGenerator = new TextGenerator();

		public virtual string text { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; set; } = 14;

		public TextGenerator cachedTextGeneratorForLayout => layoutGenerator;

		public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings { font = font, fontSize = fontSize, generationExtents = extents };
	}
}
