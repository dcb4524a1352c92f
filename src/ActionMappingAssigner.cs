/*
 * Enabled assigners join a shared static list, and after each enable or disable the list is
 * re-sorted so the highest-Priority entry's IsInterface flag picks the input mapping.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActionMappingAssigner : MonoBehaviour
{
	public static List<ActionMappingAssigner> Instances = new List<ActionMappingAssigner>();

	public bool IsInterface;

	public float Priority;

	private void OnEnable()
	{
		Instances.Add(this);
		UpdateInstances();
	}

	private void OnDisable()
	{
		Instances.Remove(this);
		UpdateInstances();
	}

	public void UpdateInstances()
	{
		// Comparing b to a sorts in descending order, so Priority 5 comes before 1.
		Instances.Sort((ActionMappingAssigner a, ActionMappingAssigner b) => b.Priority.CompareTo(a.Priority));
		if (Instances.Count == 0)
		{
			InputBehaviour.SetMapping(isInterface: false);
		}
		else
		{
			InputBehaviour.SetMapping(Instances[0].IsInterface);
		}
	}
}
