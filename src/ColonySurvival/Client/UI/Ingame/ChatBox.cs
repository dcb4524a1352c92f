/*
 * Chat panel shown in one of three modes: closed, briefly shown after a new line arrives with a
 * lighter background, or opened by the player with input focus. Incoming text arrives through the
 * static AddText methods, which reach the lazily found scene instance. Outgoing text goes through
 * OnSubmit and SendText, either to the local command handler or to the server as a chat packet.
 * TrySetPopupState performs the open and close transitions and Update closes the passive mode
 * after timeTillFade seconds, with openedType, activateTime and disabledFrame carrying the state
 * between these calls.
 */
namespace ColonySurvival.Client.UI.Ingame {
    using Welremex;
    using Welremex.UI;
    using System.Collections;
    using Assets.Scripts.UI.Elements;
    using Shared.Networking;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public class ChatBox : Popup
    {
        /// <summary>
        /// Seconds without new activity before a passively shown box closes itself; manual mode
        /// ignores it.
        /// </summary>
        private const float timeTillFade = 6;
        private static ChatBox _instance;
        public static ChatBox Instance
        {
            get
            {
                // Inactive children are searched too, since the box is deactivated while closed.
                // If the box can't be found yet, null is returned and the search repeats on the
                // next access.
                if (_instance == null && InGameMenu.HasInstance)
                {
                    _instance = InGameMenu.Instance.GetComponentInChildren<ChatBox>(true);
                    if (_instance != null)
                    {
                        // One-time setup on first discovery: the entry prototype's font, the
                        // scroll view's capacity and the two background alphas come from saved
                        // settings. The colors are static, so these alphas apply to every ChatBox.
                        var variables = SavedVariables.Get;
                        _instance.scrollView.Prototype.GetComponent<TMPro.TMP_Text>().font =
                            FontAssigner.GetFontTMP(FontAssigner.EFontType.AverageSans);
                        _instance.scrollView.Implementation.SetCapacity(variables.ChatboxCapacity);

                        autoOpen.a = variables.ChatboxAutoOpenAlpha;
                        manualOpen.a = variables.ChatboxManualOpenAlpha;
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Reads one string from the packet and appends it; with no instance the call does nothing.
        /// </summary>
        public static void AddText(ByteReader data)
        {
            if (Instance != null)
            {
                Instance.InternalAddText(data.ReadString());
            }
        }

        public static void AddText(string text)
        {
            if (Instance != null)
            {
                Instance.InternalAddText(text);
            }
        }

        public static void SendText(string text)
        {
            // Text the command handler accepts is not sent; anything else goes out as a
            // ChatMessage packet holding the message type followed by the text.
            if (!Chat.Chat.TryIfCommand(text))
            {
                using (var builder = ByteBuilder.Get())
                {
                    builder.Write(ServerMessageType.ChatMessage);
                    builder.Write(text);
                    ClientWrapper.Send(builder);
                }
            }
        }

        /// <summary>
        /// True only during the frame in which the box was closed, so input handled later in that
        /// frame can tell the close just happened.
        /// </summary>
        public bool ClosedRecently => this.disabledFrame == UnityEngine.Time.frameCount;

        /// <summary>
        /// Only manual mode reacts, and the box drops back to the passive, fading view instead of
        /// closing outright.
        /// </summary>
        public void OnClickedMiss()
        {
            if (this.openedType == EOpenedType.ManualOpen)
            {
                this.SwapFromManualToNewChatEntry();
            }
        }
        private void InternalAddText(string text)
        {
            // Empty text appends nothing but still restarts the fade timer and reopens a closed
            // box, which SwapFromManualToNewChatEntry depends on.
            if (!string.IsNullOrEmpty(text))
            {
                scrollView.Implementation.AppendEntry(text);
            }

            activateTime = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            // A closed box opens in passive mode, with the input field and action mappings off and
            // the lighter autoOpen background. An already open box keeps its mode.
            if (this.openedType == EOpenedType.Closed)
            {
                this.openedType = EOpenedType.NewChatEntry;
                this.mappingAssigner.enabled = false;
                this.inputField.enabled = false;

                this.gameObject.SetActive(true);
                this.transparentBG.color = autoOpen;
            }
        }


        public override string GetPopupIdentifier()
        {
            return "ChatBox";
        }

        private IEnumerator DelayedInputFocus()
        {
            // Focus is applied at end of frame, and the enabled check skips it if the box was
            // closed in between.
            yield return new WaitForEndOfFrame();
            if (this.inputField != null && this.inputField.enabled)
            {
                this.inputField.Select();
                this.inputField.ActivateInputField();
            }
        }

        public override bool TrySetPopupState(bool state)
        {
            // Already in the requested state: opening a passively shown box promotes it to manual
            // mode, while repeating a close does nothing. Both report success.
            if (state == this.gameObject.activeSelf)
            {
                if (state)
                {
                    if (this.openedType != EOpenedType.ManualOpen)
                    {
                        this.mappingAssigner.enabled = true;
                        this.inputField.enabled = true;
                        CursorWrapper.Unlock();
                        this.StartCoroutine(this.DelayedInputFocus());

                        this.openedType = EOpenedType.ManualOpen;
                        this.transparentBG.color = manualOpen;
                    }
                }

                return true;
            }
            else
            {
                this.mappingAssigner.enabled = state;
                if (state)
                {
                    this.openedType = EOpenedType.ManualOpen;
                    this.transparentBG.color = manualOpen;
                    this.inputField.enabled = true;
                    // Activation comes before StartCoroutine, since Unity cannot start a coroutine
                    // on an inactive GameObject.
                    this.gameObject.SetActive(state);
                    this.StartCoroutine(this.DelayedInputFocus());
                    CursorWrapper.Unlock();
                }
                else
                {
                    // closing is true only around the deactivation, so an OnSubmit raised during
                    // SetActive(false) returns early instead of sending or reopening.
                    this.closing = true;
                    this.gameObject.SetActive(state);
                    this.closing = false;
                    this.openedType = EOpenedType.Closed;
                    // The draft is cleared without change notifications, and the frame is stored
                    // for ClosedRecently.
                    this.inputField.SetTextWithoutNotify("");
                    this.inputField.enabled = false;
                    this.disabledFrame = UnityEngine.Time.frameCount;
                }

                return true;
            }
        }

        private bool closing;

        public void OnSubmit(string text)
        {
            if(this.closing)
            {
                return;
            }

            var eventSystem = EventSystem.current;
            // Submissions arriving while the EventSystem is changing selection are ignored.
            if (eventSystem != null && eventSystem.alreadySelecting)
            {
                return;
            }

            this.SwapFromManualToNewChatEntry();
            if (!string.IsNullOrEmpty(text))
            {
                // Zero scrolls the list to its newest entries at the bottom before the message is
                // sent.
                this.scrollView.GetComponent<ScrollRect>().verticalNormalizedPosition = 0;
                SendText(text);
            }
        }

        private double activateTime;

        private enum EOpenedType
        {
            Closed,
            NewChatEntry,
            ManualOpen,
        }

        private EOpenedType openedType;

        [SerializeField]
        private void Update()
        {
            // A manually opened box stays until it is closed explicitly. Example for passive mode:
            // a line added at 100.0 s closes the box on the first frame at or after 106.0 s.
            if (this.openedType == EOpenedType.ManualOpen)
            {
                return;
            }

            if ((Welremex.Time.SecondsSinceStartDoubleThisFrame - activateTime) >= timeTillFade)
            {
                TrySetPopupState(false);
            }
        }

        /// <summary>
        /// Default background tints, black at 35% and 70% opacity; Instance replaces both alphas
        /// with saved settings.
        /// </summary>
        private static Color autoOpen = new Color(0f, 0f, 0f, .35f);
        private static Color manualOpen = new Color(0f, 0f, 0f, .7f);

        public PooledScrollRectText scrollView;
        public PipInputField inputField;
        public Image transparentBG;

        public ActionMappingAssigner mappingAssigner;

        private int disabledFrame;
    
        private void SwapFromManualToNewChatEntry()
        {
            // If closing the popups leaves this box Closed, the empty add that follows reopens it
            // in passive mode with a fresh fade timer.
            InGameMenu.Instance.TryClosePopups(true);
            this.InternalAddText("");
        }
    }
}
