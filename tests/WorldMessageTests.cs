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

	/// <summary>
	/// A block the server changed in a loaded chunk is set in the world and its chunk is drawn again; one in a chunk not
	/// loaded changes nothing.
	/// </summary>
	[Fact]
	public void ABlockTheServerChangesIsSetAndDrawnWhereItsChunkIsLoaded()
	{
		CreatePlayer(EnterSingleplayerWorld());
		World world = GameManager.WorldContext.World;
		Vector3 spawn = ClientWrapper.ReceivedPosition.Value;
		var hole = new Welremex.Vector3Int((int)spawn.x + 2, (int)spawn.y - 1, (int)spawn.z);
		ushort type = 0;
		Assert.True(FramesUntil(() => world.TryGetTypeAt(hole, out type) && type != 0), "no chunk beside the player");
		// The renderer of the 32-block meshing chunk that holds it, once that chunk is drawn.
		Vector3 at = FloatingOrigin.RealToFake(new Welremex.Vector3Int(hole.x & -32, hole.y & -32, hole.z & -32)).Vector;
		Mesh Drawn() => WorldRenderer.RootChunkRendererObject?.GetComponentsInChildren<MeshFilter>().FirstOrDefault(f => f.gameObject.activeInHierarchy && f.transform.position == at)?.sharedMesh;
		Assert.True(FramesUntil(() => Drawn() != null), "the chunk was not drawn");
		Mesh before = Drawn();
		// Handed in on the main thread within a frame, as the client receives it, where the world may be written.
		void Change(Welremex.Vector3Int position, ushort to)
		{
			ThreadManager.InvokeOnMainThread(() => Process(b =>
			{
				b.Write(ClientMessageType.BlockChange);
				b.WriteVariable(position);
				b.WriteVariable(to);
			}));
			EngineLoop.Frame();
		}
		Change(hole, 0);
		Assert.True(world.TryGetTypeAt(hole, out type) && type == 0);
		Assert.True(FramesUntil(() => Drawn() != null && !ReferenceEquals(Drawn(), before), 5), "the chunk was not drawn again");
		var far = new Welremex.Vector3Int(hole.x + 100000, hole.y, hole.z);
		Change(far, ItemTypes.GetType("stone").ItemIndex);
		Assert.False(world.TryGetTypeAt(far, out _));
		AssertNoException();
		ReloadToMainMenuCleanly();
	}

	/// <summary>
	/// The server's close message closes its open popup, and leaves another popup open when its own is closed.
	/// </summary>
	[Fact]
	public void TheServerClosesItsOwnPopupAndNoOther()
	{
		CreatePlayer(EnterSingleplayerWorld());
		InGameMenu popups = InGameMenuScene(out _, out _);
		void Close() => Process(b => b.Write(ClientMessageType.CloseNetworkMenu));
		try
		{
			// The quick start guide opens with the menu and is closed.
			EngineLoop.Frame();
			Assert.True(ManagementObject.ClosePopup(false));
			var menu = new NetworkMenu { Identifier = "test" };
			menu.Items.Add(new Label("label"));
			Process(b =>
			{
				b.Write(ClientMessageType.NetworkMenu);
				menu.Serialize(b);
			});
			EngineLoop.Frame();
			Assert.True(popups.IsActivePopup("Server"));
			Close();
			Assert.False(popups.IsActivePopup("Server") || ManagementObject.IsMenu);
			ManagementObject.ActivatePopup("QuickStart");
			Close();
			Assert.True(popups.IsActivePopup("QuickStart"));
		}
		finally
		{
			Object.DestroyImmediate(popups.gameObject);
		}
		ReloadToMainMenuCleanly();
	}

	/// <summary>
	/// A stack moved in the inventory, as its clicks move it, is replayed over an inventory the server sent before it had
	/// the move; the server stand-in acknowledges each move, and an acknowledged move is not replayed. A stockpile the
	/// server sent leaves the moves alone.
	/// </summary>
	[Fact]
	public void ItemMovesAreReplayedOverTheServersInventoryUntilAcknowledged()
	{
		CreatePlayer(EnterSingleplayerWorld());
		ushort stone = ItemTypes.GetType("stone").ItemIndex;
		// Five stone in the first slot; the other seven slots and the dragged item are empty.
		void ReceiveInventory() => Process(b =>
		{
			b.Write(ClientMessageType.Inventory);
			b.WriteVariable(stone);
			b.WriteVariable(5u);
			for (int i = 0; i < 8; i++)
			{
				b.WriteVariable(0);
				b.WriteVariable(0);
			}
		});
		var queue = (Welremex.Collections.SortedList<uint, ItemManagementAction.ActionQueue.RedoAction>)typeof(ItemManagementAction.ActionQueue).GetField("RedoActionQueue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		ReceiveInventory();
		// Picked up from the first slot and put down in the fourth.
		Assert.True(InventoryStockpileMenu.OnClickInventory(0, true, false, false));
		Assert.True(InventoryStockpileMenu.OnClickInventory(3, true, false, false));
		ReceiveInventory();
		Assert.Equal((0, 5), (Inventory.GetAt(0).Amount, Inventory.GetAt(3).Amount));
		Assert.True(FramesUntil(() => queue.Count == 0, 5), "the moves were not acknowledged");
		ReceiveInventory();
		Assert.Equal((5, 0), (Inventory.GetAt(0).Amount, Inventory.GetAt(3).Amount));

		// Half of 200 dirt taken from the stockpile into the hand, then the stockpile the server sent before it had the
		// move: the hand keeps what the click took.
		ushort dirt = ItemTypes.GetType("dirt").ItemIndex;
		ReceiveHomeColony((dirt, 200));
		Assert.True(InventoryStockpileMenu.OnClickStockpile(dirt, 200, false, false, false));
		InventoryItem held = GameManager.WorldContext.InventoryDraggedItem;
		ReceiveHomeColony((dirt, 200));
		Assert.Equal((dirt, held.Amount), (GameManager.WorldContext.InventoryDraggedItem.Type, GameManager.WorldContext.InventoryDraggedItem.Amount));
		AssertNoException();
		ReloadToMainMenuCleanly();
	}

	/// <summary>
	/// A walk on the grass, then a fall from rest whose last falling frame ends within the controller's skin above the
	/// grass, faster than the safe speed: the server hears of one fall damage.
	/// </summary>
	[Fact]
	public void AFallEndingWithinTheSkinAboveTheGroundLandsOnce()
	{
		OpenCharacterController controller = StandingBody();
		InputAction move = InputBehaviour.Instance.Actions.Player.Get().FindAction("MoveKeyboard");
		Assert.True(move.Raise(InputActionPhase.Performed, Vector2.up));
		var walking = System.Diagnostics.Stopwatch.StartNew();
		FramesUntil(() => walking.Elapsed.TotalSeconds > 0.5);
		move.Raise(InputActionPhase.Canceled, Vector2.zero);
		Assert.True(FramesUntil(() => controller.isGrounded, 5));

		// From rest, falling frames until faster than the safe speed; the feet start that far, and 0.06 more, above
		// the grass. The first frame, still grounded, does not fall.
		var settings = ServerProvidedSettings.Instance;
		float speed = 0f, drop = 0.06f;
		int frames = 1;
		for (; speed < settings.FallDamageSafeSpeed; frames++)
		{
			speed += settings.Gravity * 0.2f;
			drop += speed * 0.2f;
		}
		SetFeetAboveTheGrass(drop);
		// Frames more than 0.2 s apart, the longest step the body takes, and more than the 250 ms between two damages.
		for (int i = 0; i < frames + 3; i++)
		{
			SlowFrame(300);
		}
		Assert.True(controller.isGrounded);
		Assert.True(FramesUntil(() => ServerLog().Contains("PlayerTakeDamage"), 5), "no fall damage");
		Assert.Single(Regex.Matches(ServerLog(), "PlayerTakeDamage"));
		ReloadToMainMenuCleanly();
	}

	/// <summary>
	/// A body at rest 3 m above the grass, with frames 250 ms apart, so that each step is the body's longest, 0.2 s:
	/// once it lands, its feet stay within the controller's skin above the grass and it stays grounded.
	/// </summary>
	[Fact]
	public void AFallingBodyComesToRestWithinTheSkinAboveTheGround()
	{
		OpenCharacterController controller = StandingBody();
		float grassTop = SetFeetAboveTheGrass(3f);
		float Feet() => PlayerBody.PositionReal.y - 1.7f;
		for (int i = 0; i < 10 && Feet() > grassTop + controller.skinWidth; i++)
		{
			SlowFrame(250);
		}
		for (int i = 0; i < 10; i++)
		{
			Assert.InRange(Feet(), grassTop, grassTop + controller.skinWidth);
			SlowFrame(250);
			Assert.True(controller.isGrounded, $"landed, not grounded on frame {i}");
		}
		ReloadToMainMenuCleanly();
	}

	/// <summary>
	/// The FirstPerson scene's player in a singleplayer world, once its body stands.
	/// </summary>
	static OpenCharacterController StandingBody()
	{
		var controller = CreatePlayer(EnterSingleplayerWorld()).GetComponent<OpenCharacterController>();
		Assert.True(FramesUntil(() => PlayerBody.IsLoaded && controller.isGrounded), "the body did not stand");
		return controller;
	}

	/// <summary>
	/// Sets the body at rest above the spawn, its feet height above the grass top, which it returns.
	/// </summary>
	static float SetFeetAboveTheGrass(float height)
	{
		Vector3 spawn = ClientWrapper.ReceivedPosition.Value;
		float grassTop = (int)spawn.y - 0.5f;
		// The received position is raised by 1.23; the feet are 1.7 below the body.
		PlayerBody.SetPosition(new Vector3(spawn.x, grassTop + height + 1.7f - 1.23f, spawn.z), null);
		return grassTop;
	}

	static void SlowFrame(int milliseconds)
	{
		Thread.Sleep(milliseconds);
		EngineLoop.Frame();
	}
}
