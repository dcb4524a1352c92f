/*
 * Keeps a static registry of enabled instances, which join on OnEnable and leave on OnDisable.
 * TryIsRepressed lets each one, in turn, select something through its OnAutoSelect event.
 */
namespace Assets.Scripts.UI.Elements
{
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Welremex;
using Welremex.JSON;
using Steamworks;
using TMPro;
using UnityEngine.Events;

public class AutoSelectionRepression : UnityEngine.MonoBehaviour
    {
        public static List<AutoSelectionRepression> Entries = new List<AutoSelectionRepression>();

        public UnityEngine.Events.UnityEvent OnAutoSelect;

        /// <summary>
        /// Returns false only when nothing is registered and true otherwise; the loop stops early
        /// once any handler has left an object selected.
        /// </summary>
        public static bool TryIsRepressed() {
            if (Entries.Count==0) { return false; }

            for (int i = 0; i < Entries.Count; i++)
            {
                Entries[i].OnAutoSelect.Invoke();
                if (EventSystem.current.currentSelectedGameObject != null) { return true; }
            }
            return true;
        }

        void OnEnable()
        {
            Entries.Add(this);
        }

        void OnDisable()
        {
            Entries.Remove(this);
        }
    }
}
