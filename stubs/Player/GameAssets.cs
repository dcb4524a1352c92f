// Stands in for the first scene's assets: the prefabs, materials, meshes and sounds its objects' inspector fields point at, in their plainest form (blank art).
using System.Collections.Generic;
using System.Reflection;
using ColonySurvival.Client;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public static class GameAssets
{
	/// <summary>GameManager's asset fields that the code reads.</summary>
	public static void Fill(GameManager manager)
	{
		manager.PrefabNameText = Prefab("NameText", TextChild);
		manager.PrefabSignText = Prefab("SignText", TextChild);
		manager.PrefabChunkRenderer = Prefab("ChunkRenderer", go =>
		{
			go.AddComponent<MeshFilter>();
			go.AddComponent<MeshRenderer>();
		});
		manager.LightMaterialClose = Material("Hidden/LightVolumeClose");
		manager.LightMaterialFar = Material("Hidden/LightVolumeFar");
		manager.WaterLightMaterialClose = Material("Hidden/WaterLightVolumeClose");
		manager.WaterLightMaterialFar = Material("Hidden/WaterLightVolumeFar");
		manager.LightMesh = Cube();
		manager.WaterMaterial = Material("Custom/Water");
		manager.CopyCameraDepthMaterial = Material("Hidden/CopyCameraDepth");
		manager.TorchesBlitMaterial = Material("Hidden/TorchesBlit");
		manager.RotationMesh = Cube();
		manager.AreaRenderingStandard = Material("Custom/AreaRendering");
		manager.AreaRenderingTransparent = Material("Custom/AreaRenderingTransparent");
		manager.BannerRenderingMaterial = Material("Custom/BannerRendering");
		manager.AreaHighlightMaterial = Material("Custom/AreaHighlight");
		manager.UIDefault = Material("UI/Default");
		manager.UIGrayScale = Material("UI/GrayScale");
		manager.NPCIndicator = Material("Custom/NPCIndicator");
		manager.UnityCube = Cube();
		manager.AverageSansFont = new Font("AverageSans");
	}

	/// <summary>The NPC baking rig: a skinned cube on 16 bones (one named Head) under an Animator, a ragdoll, the NPC shaders and blank clips.</summary>
	public static void Fill(AnimationManager animation)
	{
		animation.BririvanPrefab = Prefab("Bririvan", go =>
		{
			go.AddComponent<UnityEngine.Animator>();
			var bones = new Transform[16];
			for (int i = 0; i < bones.Length; i++)
			{
				bones[i] = Child(i == 0 ? go : bones[0].gameObject, i == 1 ? "Head" : "Bone" + i).transform;
			}
			Mesh mesh = Cube();
			mesh.boneWeights = System.Array.ConvertAll(mesh.vertices, v => new BoneWeight { boneIndex0 = v.y > 0f ? 1 : 0, weight0 = 1f });
			SkinnedMeshRenderer body = Child(go, "Body").AddComponent<SkinnedMeshRenderer>();
			body.sharedMesh = mesh;
			body.bones = bones;
		});
		animation.RagdollPrefab = Prefab("Ragdoll", go =>
		{
			GameObject body = Child(go, "Body");
			body.AddComponent<Rigidbody>();
			body.AddComponent<SkinnedMeshRenderer>();
		});
		animation.NPCShaderTexture = Shader.Find("Custom/NPCTexture");
		animation.NPCShaderVertex = Shader.Find("Custom/NPCVertex");
		foreach (FieldInfo f in typeof(AnimationManager).GetFields())
		{
			if (f.FieldType == typeof(RuntimeAnimatorController))
			{
				f.SetValue(animation, new RuntimeAnimatorController { name = f.Name });
			}
		}
	}

	/// <summary>AudioManager's mixer with its groups and one blank menu browse clip.</summary>
	public static void Fill(AudioManager audio)
	{
		foreach (FieldInfo f in typeof(AudioManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
		{
			if (f.FieldType == typeof(AudioMixer))
			{
				f.SetValue(audio, new AudioMixer { name = "Master" });
			}
			else if (f.FieldType == typeof(AudioMixerGroup))
			{
				f.SetValue(audio, new AudioMixerGroup { name = f.Name });
			}
			else if (f.FieldType == typeof(List<AudioClip>))
			{
				f.SetValue(audio, new List<AudioClip> { AudioClip.Create("MenuBrowse", 441, 1, 44100, false) });
			}
		}
	}

	static Material Material(string shader) => new Material(Shader.Find(shader)) { name = shader };

	/// <summary>A prefab asset, built inactive and made an asset out of the scene; Instantiate places an active copy.</summary>
	static GameObject Prefab(string name, System.Action<GameObject> build)
	{
		var prefab = new GameObject(name);
		prefab.SetActive(false);
		build(prefab);
		Resources.Add(name, prefab);
		return prefab;
	}

	/// <summary>A placed root's text, in a child.</summary>
	static void TextChild(GameObject root) => Child(root, "Text").AddComponent<RectTransform>().gameObject.AddComponent<TextMeshProUGUI>();

	static GameObject Child(GameObject parent, string name)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		return go;
	}

	/// <summary>A unit cube centred on the origin: 24 vertices (4 a face) with UVs, 12 triangles.</summary>
	static Mesh Cube()
	{
		var vertices = new List<Vector3>();
		var uv = new List<Vector2>();
		var triangles = new List<int>();
		Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
		foreach (Vector3 n in normals)
		{
			Vector3 u = new Vector3(n.y, n.z, n.x), v = Vector3.Cross(n, u);
			int start = vertices.Count;
			for (int i = 0; i < 4; i++)
			{
				float a = i == 1 || i == 2 ? 1f : 0f, b = i >= 2 ? 1f : 0f;
				vertices.Add((n + (a * 2f - 1f) * u + (b * 2f - 1f) * v) * 0.5f);
				uv.Add(new Vector2(a, b));
			}
			triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
		}
		var mesh = new Mesh { name = "Cube" };
		mesh.SetVertices(vertices);
		mesh.uv = uv.ToArray();
		mesh.triangles = triangles.ToArray();
		mesh.RecalculateNormals();
		return mesh;
	}
}
