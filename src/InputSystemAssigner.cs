/*
 * Keeps a static list of enabled UI input modules and, on every enable or disable, turns on only
 * the one with the highest Priority and makes it the active input module.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.UI;

[RequireComponent(typeof(InputSystemUIInputModule))]
public class InputSystemAssigner : MonoBehaviour
{
	public int Priority;

	public bool Assigned;

	public static List<InputSystemAssigner> Systems;

	private void OnEnable()
	{
		Register(this);
	}

	private void OnDisable()
	{
		Release(this);
	}

	public static void Register(InputSystemAssigner assigner)
	{
		if (Systems == null)
		{
			Systems = new List<InputSystemAssigner>();
		}
		Systems.Add(assigner);
		ReAssign();
	}

	public static void Release(InputSystemAssigner assigner)
	{
		if (Systems == null)
		{
			return;
		}
		for (int i = 0; i < Systems.Count; i++)
		{
			if (Systems[i] == assigner)
			{
				Systems.RemoveAt(i);
				ReAssign();
				break;
			}
		}
	}

	public static void ReAssign()
	{
		for (int i = 0; i < Systems.Count; i++)
		{
			// Destroyed components compare equal to null here and are pruned. The i-- keeps the
			// next element from being skipped.
			if (Systems[i] == null)
			{
				Systems.RemoveAt(i);
				i--;
			}
		}
		// Sorts by Priority, highest first. List.Sort is not stable, so the winner among equal
		// priorities is not fixed.
		Systems.Sort((InputSystemAssigner a, InputSystemAssigner b) => b.Priority.CompareTo(a.Priority));
		if (Systems.Count > 0)
		{
			for (int j = 1; j < Systems.Count; j++)
			{
				Systems[j].GetComponent<InputSystemUIInputModule>().enabled = false;
			}
			Systems[0].GetComponent<InputSystemUIInputModule>().enabled = true;
			InputBehaviour.SetActiveInputModule(Systems[0].GetComponent<InputSystemUIInputModule>());
		}
		else
		{
			InputBehaviour.SetActiveInputModule(null);
		}
	}
}
