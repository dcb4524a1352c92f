using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using ModLoader.Helpers;
using NetworkUI;
using NetworkUI.Items;
using Shared;
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Welremex;
using Xunit;
using static ConnectionTests;
using Object = UnityEngine.Object;

/// <summary>
/// In the world through the server stand-in: what the server sends reaches the HUD, the world, the server popup and the
/// item moves, and a fall lands.
/// </summary>
public class WorldMessageTests
{
	/// <summary>
	/// The HUD as the FirstPerson scene holds it, fields set before Awake: hidden with no colony, shown with the colony's
	/// name and counts once the colony data comes, following a later change, and hidden when the active colony goes.
	/// </summary>
	[Fact]
	public void TheHudShowsTheActiveColonyAndFollowsItsData()
	{
		CreatePlayer(EnterSingleplayerWorld());
		var root = new GameObject("FirstPersonData", typeof(RectTransform));
		root.SetActive(false);
		var hud = root.AddComponent<FirstPersonData>();
		hud.canvas = root.AddComponent<Canvas>();
		foreach (FieldInfo field in typeof(FirstPersonData).GetFields().Where(f => f.FieldType == typeof(TMP_Text)))
		{
			field.SetValue(hud, Add<TextMeshProUGUI>(field.Name, root));
		}
		hud.TopLeftTransforms = new[] { Add<RectTransform>("Name", root), Add<RectTransform>("Counts", root) };
		root.SetActive(true);
		try
		{
			Assert.False(hud.canvas.enabled);
			ReceiveHomeColony();
			Assert.True(hud.canvas.enabled);
			Assert.Equal(("Home", "9 / 20", "0 - 0"), (hud.colonyName.text, hud.colonistCountDynamic.text, hud.ammoSling.text));
			// Colony 7 now has 6 beds.
			Process(b => { b.Write(ClientMessageType.ColonyData); b.WriteVariable(4); b.WriteVariable(7); b.WriteVariable(6); });
			Assert.Equal("6", hud.bedCountDynamic.text);
			Process(b => { b.Write(ClientMessageType.ColonyData); b.WriteVariable(0); });
			Assert.False(hud.canvas.enabled);
		}
		finally
		{
			Object.DestroyImmediate(root);
		}
		ReloadToMainMenuCleanly();
	}
}
