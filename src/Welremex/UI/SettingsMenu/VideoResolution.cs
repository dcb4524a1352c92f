using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	/// <summary>
	/// Resolution dropdown. It lists the display's own modes plus a fixed set of common sizes,
	/// filtered to what fits the current display.
	/// </summary>
	public class VideoResolution : MonoBehaviour
	{
		private static List<Vector2Int> additionalResolutions;

		private readonly List<Vector2Int> supportedResolutions = new List<Vector2Int>();

		static VideoResolution()
		{
			var i = new List<Vector2Int>();
			i.Add(new Vector2Int(10240, 4320));
			i.Add(new Vector2Int(8192, 4608));
			i.Add(new Vector2Int(8192, 8192));
			i.Add(new Vector2Int(7680, 4800));
			i.Add(new Vector2Int(7680, 4320));
			i.Add(new Vector2Int(6400, 4800));
			i.Add(new Vector2Int(6400, 4096));
			i.Add(new Vector2Int(5120, 4096));
			i.Add(new Vector2Int(5120, 3200));
			i.Add(new Vector2Int(5120, 2880));
			i.Add(new Vector2Int(5120, 2160));
			i.Add(new Vector2Int(4500, 3200));
			i.Add(new Vector2Int(4096, 3072));
			i.Add(new Vector2Int(4096, 2304));
			i.Add(new Vector2Int(3840, 2400));
			i.Add(new Vector2Int(3840, 2160));
			i.Add(new Vector2Int(3440, 1440));
			i.Add(new Vector2Int(3200, 2400));
			i.Add(new Vector2Int(3200, 2048));
			i.Add(new Vector2Int(3200, 1800));
			i.Add(new Vector2Int(2880, 1800));
			i.Add(new Vector2Int(2880, 900));
			i.Add(new Vector2Int(2800, 2100));
			i.Add(new Vector2Int(2736, 1824));
			i.Add(new Vector2Int(2732, 2048));
			i.Add(new Vector2Int(2560, 2048));
			i.Add(new Vector2Int(2560, 1920));
			i.Add(new Vector2Int(2560, 1800));
			i.Add(new Vector2Int(2560, 1700));
			i.Add(new Vector2Int(2560, 1600));
			i.Add(new Vector2Int(2560, 1440));
			i.Add(new Vector2Int(2560, 1080));
			i.Add(new Vector2Int(2538, 1080));
			i.Add(new Vector2Int(2304, 1728));
			i.Add(new Vector2Int(2304, 1440));
			i.Add(new Vector2Int(2160, 1440));
			i.Add(new Vector2Int(2048, 1536));
			i.Add(new Vector2Int(2048, 1280));
			i.Add(new Vector2Int(2048, 1152));
			i.Add(new Vector2Int(1920, 1440));
			i.Add(new Vector2Int(1920, 1400));
			i.Add(new Vector2Int(1920, 1280));
			i.Add(new Vector2Int(1920, 1200));
			i.Add(new Vector2Int(1920, 1080));
			i.Add(new Vector2Int(1856, 1392));
			i.Add(new Vector2Int(1800, 1440));
			i.Add(new Vector2Int(1792, 1344));
			i.Add(new Vector2Int(1776, 1000));
			i.Add(new Vector2Int(1768, 992));
			i.Add(new Vector2Int(1680, 1050));
			i.Add(new Vector2Int(1600, 1280));
			i.Add(new Vector2Int(1600, 1200));
			i.Add(new Vector2Int(1600, 1024));
			i.Add(new Vector2Int(1600, 900));
			i.Add(new Vector2Int(1600, 768));
			i.Add(new Vector2Int(1440, 1080));
			i.Add(new Vector2Int(1440, 1024));
			i.Add(new Vector2Int(1440, 960));
			i.Add(new Vector2Int(1440, 900));
			i.Add(new Vector2Int(1400, 1050));
			i.Add(new Vector2Int(1366, 768));
			i.Add(new Vector2Int(1334, 750));
			i.Add(new Vector2Int(1280, 1024));
			i.Add(new Vector2Int(1280, 960));
			i.Add(new Vector2Int(1280, 854));
			i.Add(new Vector2Int(1280, 800));
			i.Add(new Vector2Int(1280, 768));
			i.Add(new Vector2Int(1280, 720));
			i.Add(new Vector2Int(1152, 900));
			i.Add(new Vector2Int(1152, 864));
			i.Add(new Vector2Int(1152, 768));
			i.Add(new Vector2Int(1152, 720));
			i.Add(new Vector2Int(1024, 768));
			additionalResolutions = i;
		}
		private void Start()
		{
			RemakeList();
		}

		/// <summary>
		/// The dropdown is only interactable in full screen. On entering full screen, the selected
		/// size is reapplied right away.
		/// </summary>
		private void Update()
		{
			if (((Selectable)GetComponent<PipDropdown>()).interactable != SettingsVideo.FullScreen)
			{
				if (SettingsVideo.FullScreen)
				{
					SetIndex(GetComponent<PipDropdown>().value);
				}
				((Selectable)GetComponent<PipDropdown>()).interactable = SettingsVideo.FullScreen;
			}
		}

		/// <summary>
		/// Rebuilds the option list. The dropdown index is the position in supportedResolutions, so
		/// the two lists must stay in step.
		/// </summary>
		private void RemakeList()
		{
			supportedResolutions.Clear();
			int num = -1;
			// The HashSet removes sizes that appear both in Screen.resolutions and in the fixed
			// list, since refresh rates differ but width and height are the same. The second sort
			// is by width, so sizes end up widest first; among equal widths, the earlier height
			// sort carries over because OrderByDescending is stable, e.g. 1920x1200 comes before
			// 1920x1080.
			List<Vector2Int> list = new HashSet<Vector2Int>(
				Screen.resolutions
				.Select(delegate(Resolution res)
				{
					return new Vector2Int(res.width, res.height);
				}).Concat(additionalResolutions))
				.ToList()
				.OrderByDescending(delegate(Vector2Int res)
				{
					return res.y;
				}).OrderByDescending(delegate(Vector2Int res)
				{
					return res.x;
				})
				.ToList();
			for (int i = 0; i < list.Count; i++)
			{
				Vector2Int vector2Int = list[i];
				// Keeps sizes from at least 1024x720 up to the display's native size. On a
				// 1920x1080 monitor, 2560x1440 and 1152x864 are both dropped.
				if (vector2Int.x >= 1024 && vector2Int.x <= Display.main.systemWidth && vector2Int.y >= 720 && vector2Int.y <= Display.main.systemHeight)
				{
					// Only the first entry equal to the current window size becomes the initial
					// selection.
					if (vector2Int.x == Screen.width && vector2Int.y == Screen.height && num == -1)
					{
						num = supportedResolutions.Count;
					}
					supportedResolutions.Add(vector2Int);
				}
			}
			List<TMP_Dropdown.OptionData> list2 = new List<TMP_Dropdown.OptionData>(supportedResolutions.Count);
			for (int j = 0; j < supportedResolutions.Count; j++)
			{
				Vector2Int vector2Int2 = supportedResolutions[j];
				list2.Add(new TMP_Dropdown.OptionData($"{vector2Int2.x}x{vector2Int2.y}"));
			}
			GetComponent<PipDropdown>().options = list2;
			// Stays -1 when the current window size is not in the list, for example in a small
			// window.
			GetComponent<PipDropdown>().value = num;
		}

		/// <summary>
		/// newIndex must be a valid index into supportedResolutions.
		/// </summary>
		public void SetIndex(int newIndex)
		{
			SettingsVideo.ScreenResolution = supportedResolutions[newIndex];
		}
	}
}
