/*
 * Plays the client's sounds. It decodes an audio mapping sent as compressed JSON, builds clip
 * collections from the world file table keyed both by name and by numeric id, and plays one-shot
 * clips on pooled AudioSources routed to mixer groups. Looping torch sounds are kept for light
 * sources within 12 units of the camera, sorted by position and refreshed whenever the player's
 * integer position changes. Ambient loops for day or night fade in and out on children of the
 * player object. Nearly all state is static, while the component instance supplies the mixer, its
 * groups, the menu clips and the applied settings version, so Start must run before those are
 * read.
 */
using Packet = Shared.Packets;

using UnityEngine.Audio;
using System.Collections.Generic;
using UnityEngine;
using System;
using Server;
using System.Linq;

[ModLoader.ModManagerAttribute]
public class AudioManager : MonoBehaviour
{
    [SerializeField]
    AudioMixer mixerRoot;
    [SerializeField]
    AudioMixerGroup groupMaster;
    [SerializeField]
    AudioMixerGroup groupAmbientLoop;
    [SerializeField]
    AudioMixerGroup groupEffects;
    [SerializeField]
    AudioMixerGroup groupIngame;
    [SerializeField]
    AudioMixerGroup groupMenu;
    [SerializeField]
    AudioMixerGroup groupBlockEditing;
    [SerializeField]
    AudioMixerGroup groupCombat;
    [SerializeField]
    AudioMixerGroup groupBlockLoop;
    [SerializeField]
    AudioMixerGroup groupWaterEffects;

    [SerializeField]
    List<AudioClip> menuBrowseClips;

    /// <summary>
    /// Squared form of MAX_RANGE_TORCH_AUDIO (12 × 12 = 144), so distance checks can use
    /// sqrMagnitude; change both together.
    /// </summary>
    const float MAX_RANGE_TORCH_AUDIO_SQRD = 144f;
    const float MAX_RANGE_TORCH_AUDIO = 12f;
    /// <summary>
    /// Free one-shot sources; entries may have been destroyed, so readers skip nulls when popping.
    /// </summary>
    static readonly Stack<AudioSource> pooledSources = new Stack<AudioSource>();
    /// <summary>
    /// Free looping torch sources, kept apart from pooledSources because torch sources are not
    /// counted against pooledSourcesCapacity.
    /// </summary>
    static readonly Stack<AudioSource> torchSourcesPool = new Stack<AudioSource>();
    /// <summary>
    /// Torch sources keyed by real world position, with room for 30 at the start; a position can
    /// hold only one looping source.
    /// </summary>
    static readonly Welremex.Collections.SortedList<Vector3, AudioSource> torchSourcesActive = new Welremex.Collections.SortedList<Vector3, AudioSource>(30,
        delegate (Vector3 a, Vector3 b) {
            // Orders by x, then y, then z with exact float comparison, so (1,5,0) sorts before
            // (2,0,0), and two positions match only when all three components are equal.
            int c = a.x.CompareTo(b.x);
            if(c != 0)
            {
                return c;
            }
            c = a.y.CompareTo(b.y);
            if (c != 0)
            {
                return c;
            }
            return a.z.CompareTo(b.z);
        }
    );

    static GameObject ambientRoot;
    /// <summary>
    /// Camera position rounded to integers; set to invalid by Clear, and AddTorch fills it in if it
    /// is still invalid.
    /// </summary>
    static Welremex.Vector3Int lastPlayerPosition;

    /// <summary>
    /// Both maps point at the same AudioCollection objects, filled together in Initialize, so a
    /// collection can be played by name or by the id that the network sends.
    /// </summary>
    static Dictionary<string, AudioCollection> clipCollectionsName = new Dictionary<string, AudioCollection>();
    static Dictionary<uint, AudioCollection> clipCollectionsIndex = new Dictionary<uint, AudioCollection>();

    static AudioManager Instance;
    
    void Start()
    {
        // Static members reach serialized fields through this, so nothing that calls GetGroup
        // should run before Start.
        Instance = this;
    }

    /// <summary>
    /// The reader must be positioned at a compressed block holding the AudioMapping JSON.
    /// </summary>
    public static void Initialize(Welremex.ByteReader reader)
    {
        Packet.AudioMapping msg = null;

        using (Welremex.ByteReader reader2 = reader.ReadCompressed())
        {
            msg = Welremex.JSONHelper.DeserializeFromMemory<Packet.AudioMapping>(reader2);
        }

        // Ambient entries are stored at once, while the clip collections are built later in the
        // deferred action below.
        ambientEntries = msg.AmbientEntries;

        // The clips are looked up in the world file table, so this work is queued as a
        // post-file-table action instead of running now.
        Scenes.ConnectionScreen.ConnectionScreenManager.AddPostFileTableAction(delegate ()
        {
            foreach (KeyValuePair<string, Packet.AudioMapping.ClipCollection> clipCollection in msg.Entries)
            {
                try
                {
                    // The collection is registered under its name and under its id from
                    // AudioNameMapping before any clips are added to it.
                    AudioCollection getClipCollection = new AudioCollection();
                    clipCollectionsName[clipCollection.Key] = getClipCollection;
                    clipCollectionsIndex[msg.AudioNameMapping[clipCollection.Key]] = getClipCollection;
                    foreach (Packet.AudioMapping.FileEntry fileEntry in clipCollection.Value.Files)
                    {
                        AudioClip clip;
                        // A clip missing from the file table is logged and skipped, and the
                        // collection keeps whatever other clips did load.
                        if (GameManager.WorldContext.Files.TryGetData(new FileTable.FileID(fileEntry.fileID), fileEntry.fileType, out clip))
                        {
                            // Range is set per collection and copied to each clip, and
                            // ShouldSpread is false for every clip built here.
                            getClipCollection.AddClip(new ClipWrapper()
                            {
                                Clip = clip,
                                Volume = fileEntry.volume,
                                IsThreeD = fileEntry.isThreeD,
                                ShouldSpread = false,
                                Group = fileEntry.audioGroup,
                                Range = clipCollection.Value.Range
                            });
                        }
                        else
                        {
                            Welremex.Log.WriteError("Non loaded audio clip!");
                        }
                    }
                }
                catch(Exception exception)
                {
                    // A failure on one entry is logged with its key, and the loop moves on to the
                    // next collection.
                    Welremex.Log.WriteException("Exception in parsing audio entry keyed " + clipCollection.Key, exception);
                }
            }
        });
    }

    public static void AddTorch(Vector3 position, float volume)
    {
        int index;

        // The index reported by Contains is passed to Add below, so one lookup serves both the
        // duplicate check and the insert.
        if (torchSourcesActive.Contains(position, out index))
        {
            return;
        }
        if (!lastPlayerPosition.IsValid)
        {
            lastPlayerPosition = new Welremex.Vector3Int(PlayerBody.PositionRealCamera);
        }
        // Example: with the player at the origin, a torch at (10,5,0) gives 125, which is within
        // 144, and gets a source; one at (10,7,0) gives 149 and is ignored.
        if ((lastPlayerPosition.Vector - position).sqrMagnitude > MAX_RANGE_TORCH_AUDIO_SQRD)
        {
            return;
        }

        AudioSource source = GetTorchSource(volume);
        // The key keeps the real position, while the transform gets the position converted by
        // FloatingOrigin.
        source.transform.localPosition = FloatingOrigin.RealToFake(position);

        torchSourcesActive.Add(position, source, index);
    }

    public static void RemoveTorch(Vector3 position)
    {
        int index;

        // Positions that have no active source are ignored.
        if (torchSourcesActive.Contains(position, out index))
        {
            ReturnTorchSource(torchSourcesActive.GetValueAtIndex(index));
            torchSourcesActive.RemoveAt(index, 1);
        }
    }
    
    public static void Play(Welremex.ByteReader data)
    {
        // The position is read before the collection id, so the sender must write them in that
        // order; network sounds play at volume 0.7.
        Play(data.ReadVector3Single(), data.ReadVariableUInt(), 0.7f);
    }

    public static void Play(string type)
    {
        // Plays at the origin through the name lookup.
        Play(Vector3.zero, type);
    }

    /// <summary>
    /// The given volume is multiplied by the clip's own volume, so a clip of 0.5 played at 0.7
    /// sounds at 0.35.
    /// </summary>
    public static void Play(Vector3 pos, uint clipCollection, float volume = 1f)
    {
        AudioCollection collection;

        if(clipCollectionsIndex.TryGetValue(clipCollection, out collection))
        {
            Play(pos, collection, volume);
            return;
        }
        
        Welremex.Log.WriteError("Attempted to play audio type: {0}, but do not have such audio.", clipCollection);
    }

    public static void Play(Vector3 pos, string clipCollection, float volume = 1f)
    {
        AudioCollection collection;

        if (clipCollectionsName.TryGetValue(clipCollection, out collection))
        {
            Play(pos, collection, volume);
            return;
        }

        Welremex.Log.WriteError("Attempted to play audio type: {0}, but do not have such audio.", clipCollection);
    }

    public static void PlayRandomMenuBrowseclip()
    {
        AudioSource source;
        // Needs Start to have run, and at least one clip in the serialized menuBrowseClips list.
        AudioClip clip = Instance.menuBrowseClips[Welremex.Random.Next(0, Instance.menuBrowseClips.Count)];

        // Menu clips are 2D with no spread, so the position set next does not change how they
        // sound.
        if (TryGetSource(Packet.AudioMapping.EGroupType.Menu, false, false, out source))
        {
            source.transform.position = Vector3.zero;
            source.PlayOneShot(clip);
            // The source goes back to the pool 0.1 seconds after the clip ends.
            ThreadManager.InvokeOnMainThread(delegate () { ReturnSource(source); }, clip.length + 0.1f);
        }
    }

    static void Play(Vector3 pos, AudioCollection collection, float volume = 1f)
    {
        AudioSource source;
        // Each call picks a new random clip from the collection.
        ClipWrapper clip = collection.GetRandomClip();

        if (clip.Clip == null)
        {
            Welremex.Log.WriteWarning("Tried to play null clip of group {0}", clip.Group.ToString());
            return;
        }

        // Created once and shared by every one-shot source: volume 1 at the source, falling to 0
        // at maxDistance.
        if (RolloffCurve == null)
        {
            RolloffCurve = AnimationCurve.EaseInOut(0, 1f, 1, 0f);
        }

        // Nothing plays when the pool is at capacity.
        if (TryGetSource(clip.Group, clip.IsThreeD, clip.ShouldSpread, out source))
        {
            source.transform.position = FloatingOrigin.RealToFake(pos);
            // Unity reads a custom rolloff curve over distance relative to maxDistance, so the
            // clip's Range sets where the sound reaches silence.
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, RolloffCurve);
            source.maxDistance = clip.Range;
            source.PlayOneShot(clip.Clip, clip.Volume * volume);
            ThreadManager.InvokeOnMainThread(delegate () { ReturnSource(source); }, clip.Clip.length + 0.1f);
        }
    }

    /// <summary>
    /// Upper bound on one-shot sources counted by pooledSourcesActive; OnUpdate sets it from
    /// Unity's virtual voice count.
    /// </summary>
    public static int pooledSourcesCapacity;
    public static int pooledSourcesActive = 0;
    /// <summary>
    /// Starts at -1 so that the first update applies the saved volume settings whenever
    /// VolumeVersion differs from -1.
    /// </summary>
    int appliedAudioSettingsVersion = -1;

    [ModLoader.ModCallbackAttribute(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.clearaudiomanager")]
    static void Clear()
    {
        SetUnderWaterWeight(0f);
        clipCollectionsName.Clear();
        clipCollectionsIndex.Clear();
        lastPlayerPosition = Welremex.Vector3Int.invalidPos;
        torchSourcesActive.Clear();
    }

    public static void SetUnderWaterWeight(float weight)
    {
        // Has no effect before Start or when no mixer is assigned.
        if (Instance != null && Instance.mixerRoot != null)
        {
            // Weight 0 gives a cutoff of 22000, weight 0.5 gives 11000 and weight 1 gives 0, so
            // deeper water muffles the ingame sound more.
            Instance.mixerRoot.SetFloat("IngameLowPassCutOff", 22000f * (1f - weight));
        }
    }

    [ModLoader.ModCallbackAttribute(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.shiftaudio")]
    static void Shift(Welremex.Vector3Int shift)
    {
        // No source has been created yet, so there is nothing to move.
        if (pooledParent == null)
        {
            return;
        }

        int max = pooledParent.childCount;
        Vector3 reverseShift = -shift.Vector;

        for (int i = 0; i < max; i++)
        {
            pooledParent.GetChild(i).localPosition += reverseShift;
        }
    }

    /// <summary>
    /// Runs once per frame and does three jobs: it pushes volume settings to the mixer when they
    /// change, drives the ambient fades, and keeps torch sources matched to the camera's position.
    /// </summary>
    class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
    {
        public void OnUpdate()
        {
            // Settings are pushed only when VolumeVersion differs from the last value applied, not
            // on every frame.
            if (Instance != null && Instance.appliedAudioSettingsVersion != SavedVariables.Get.VolumeVersion)
            {
                Instance.mixerRoot.SetFloat("MasterVolume", SavedVariables.Get.MasterVolume);
                Instance.mixerRoot.SetFloat("EffectsVolume", SavedVariables.Get.EffectsVolume);
                Instance.mixerRoot.SetFloat("TorchVolume", SavedVariables.Get.TorchVolume);
                // The torch threshold follows the torch volume and sits 35 below it.
                Instance.mixerRoot.SetFloat("TorchThreshold", SavedVariables.Get.TorchVolume - 35);
                Instance.mixerRoot.SetFloat("AmbientVolume", SavedVariables.Get.AmbientVolume);
                Instance.mixerRoot.SetFloat("MenuVolume", SavedVariables.Get.MenuVolume);
                Instance.appliedAudioSettingsVersion = SavedVariables.Get.VolumeVersion;

                pooledSourcesActive = 0;
                // Example: 512 virtual voices give a capacity of 462, while any count below 100
                // gives 50.
                pooledSourcesCapacity = AudioSettings.GetConfiguration().numVirtualVoices - 50;
                pooledSourcesCapacity = Welremex.Math.Max(50, pooledSourcesCapacity);
            }

            if (PlayerBody.Exists)
            {
                // The player object becomes the ambient parent and the controller is built only
                // once; its players are built from collections loaded so far.
                if (ambientRoot == null)
                {
                    AudioManager.ambientRoot = PlayerBody.Instance.gameObject;
                    AudioManager.ambientAudio = new AmbientAudioController();
                }

                if (ambientAudio != null)
                {
                    ambientAudio.UpdateVolumes();
                }

                Welremex.Vector3Int newPosition = new Welremex.Vector3Int(PlayerBody.PositionRealCamera);

                // Torch work runs only when the rounded camera position changes, not on every
                // frame.
                if (newPosition != lastPlayerPosition)
                {
                    lastPlayerPosition = newPosition;
                    Vector3 fPosition = newPosition.Vector;

                    // The buffer is shared scratch space, so it is cleared before the query fills
                    // it.
                    if(closeLightsBuffer.Count > 0)
                    {
                        closeLightsBuffer.Clear();
                    }

                    // When World is null the lifted comparison is false, and no torches are added.
                    if (GameManager.WorldContext.World?.LightingManager.GetSourcesInSphereRange(fPosition, MAX_RANGE_TORCH_AUDIO, closeLightsBuffer) > 0)
                    {
                        for (int i = 0; i < closeLightsBuffer.Count; i++)
                        {
                            Lighting.LightInstance tuple = closeLightsBuffer[i];
                            // AddTorch skips positions that already have a source and any beyond
                            // 12 units of lastPlayerPosition, which was just updated.
                            AddTorch(tuple.Position, tuple.Volume);
                        }
                        closeLightsBuffer.Clear();
                    }

                    // Runs backwards, so RemoveAt does not shift entries that are still to be
                    // checked.
                    for (int i = torchSourcesActive.Count - 1; i >= 0; i--)
                    {
                        if ((torchSourcesActive.GetKeyAtIndex(i) - fPosition).sqrMagnitude > MAX_RANGE_TORCH_AUDIO_SQRD)
                        {
                            ReturnTorchSource(torchSourcesActive.GetValueAtIndex(i));
                            torchSourcesActive.RemoveAt(i, 1);
                        }
                    }
                }
            }
        }
    }

    static AnimationCurve RolloffCurve;
    static AmbientAudioController ambientAudio;

    class AudioCollection
    {
        /// <summary>
        /// Holds every clip loaded for the collection, starting with room for one.
        /// </summary>
        readonly List<ClipWrapper> Some = new List<ClipWrapper>(1);

        public void AddClip(ClipWrapper c)
        {
            Some.Add(c);
        }

        public ClipWrapper GetRandomClip()
        {
            // The integer form of Random.Range excludes its upper bound, so any index from 0 to
            // Count - 1 can be chosen; there must be at least one clip.
            return Some[UnityEngine.Random.Range(0, Some.Count)];
        }
    }

    [Flags]
    enum DayTime
    {
        /// <summary>
        /// Flags enum in which DayAndNight equals 3.
        /// </summary>
        Invalid = 0,
        Day = 1,
        Night = 2,
        DayAndNight = Day | Night
    }

    class AmbientAudioController
    {
        /// <summary>
        /// Null until the first update, so the first call always sets the fade targets.
        /// </summary>
        bool? lastIsSun;
        List<AmbientAudioPlayer> playersList = new List<AmbientAudioPlayer>();

        /// <summary>
        /// Adds one player for each day type and one for each night type that an entry names, so
        /// one entry can give two players.
        /// </summary>
        public AmbientAudioController()
        {
            for (int i = 0; i < ambientEntries.Count; i++)
            {
                Packet.AudioMapping.AmbientEntry aEntry = ambientEntries[i];

                if (aEntry.dayAudioType != null)
                {
                    RegisterClip(aEntry.dayAudioType, aEntry, true);
                }
                if(aEntry.nightAudioType != null)
                {
                    RegisterClip(aEntry.nightAudioType, aEntry, false);
                }
            }
        }

        public void RegisterClip(string audioType, Packet.AudioMapping.AmbientEntry entry, bool isDay)
        {
            AudioCollection collection;

            // Audio types whose collection is not loaded are skipped without logging.
            if(clipCollectionsName.TryGetValue(audioType, out collection))
            {
                // The clip is picked once here, and the player loops that same clip from then on.
                playersList.Add(new AmbientAudioPlayer(audioType, collection.GetRandomClip(), entry, isDay));
            }
        }

        void SetNewValues(bool isSun)
        {
            // The first pass sets a target of 1 on players whose day flag matches, which also
            // marks them updated.
            for (int i = 0; i < playersList.Count; i++)
            {
                if (playersList[i].Matches(isSun))
                {
                    playersList[i].DesiredVolume = 1f;
                }
            }

            // The second pass sets a target of 0 on players left unmarked and clears every flag.
            // Example: at nightfall the night players fade toward 1 and the day players toward 0.
            for (int i = 0; i < playersList.Count; i++)
            {
                playersList[i].CheckActive();
            }
        }

        public void UpdateVolumes()
        {
            // The fade targets change only when IsSun flips, but every player steps its fade on
            // each call.
            bool isSun = GameManager.WorldContext.Time.IsSun;

            if (!lastIsSun.HasValue || lastIsSun.Value != isSun)
            {
                lastIsSun = isSun;
                SetNewValues(isSun);
            }

            for (int i = 0; i < playersList.Count; i++)
            {
                playersList[i].UpdateVolume();
            }
        }

        class AmbientAudioPlayer
        {
            /// <summary>
            /// Fades stop within 0.01 of the target, and targets below 0.01 count as silence.
            /// </summary>
            const float VOLUME_DIFF_TOLERANCE = 0.01f;
            /// <summary>
            /// Scaled by unscaledDeltaTime, so fades still move while game time is paused.
            /// </summary>
            const float DELTA_TIME_MULTIPLIER_LERP = 0.5f;//per second

            Packet.AudioMapping.AmbientEntry entry;
            AudioSource audioSource;
            ClipWrapper clipWrapper;
            float currentVolume;
            float desiredVolume;
            bool isDayEntry;

            public bool IsUpdated { private get; set; }
            /// <summary>
            /// Setting the target marks the player updated, and CheckActive relies on that mark;
            /// assigning desiredVolume directly does not set it.
            /// </summary>
            public float DesiredVolume
            {
                private get
                {
                    return desiredVolume;
                }
                set
                {
                    IsUpdated = true;
                    desiredVolume = value;
                }
            }

            public AmbientAudioPlayer(string name, ClipWrapper clipWrapper, Packet.AudioMapping.AmbientEntry entry, bool isDay)
            {
                this.isDayEntry = isDay;
                this.entry = entry;
                this.clipWrapper = clipWrapper;
                GameObject audioPlayerGO = new GameObject(name);
                // The source sits at the player's origin and moves with the player, outside the
                // pools and the origin shift.
                audioPlayerGO.transform.SetParent(ambientRoot.transform);
                audioPlayerGO.transform.localPosition = Vector3.zero;
                audioSource = audioPlayerGO.AddComponent<AudioSource>();
                audioSource.outputAudioMixerGroup = GetGroup(clipWrapper.Group);
                audioSource.spread = clipWrapper.ShouldSpread ? 180f : 0f;
                audioSource.spatialBlend = clipWrapper.IsThreeD ? 1f : 0f;
                audioSource.loop = true;
                audioSource.clip = clipWrapper.Clip;
                // Starting at a random point keeps loops that use the same clip from playing in
                // step.
                audioSource.time = UnityEngine.Random.Range(0f, clipWrapper.Clip.length);
                // Starts silent, and UpdateVolume starts playback once the target is raised.
                audioSource.volume = 0f;

                currentVolume = 0f;
                desiredVolume = 0f;
            }

            public bool Matches(bool isDay)
            {
                return isDay == isDayEntry;
            }

            public void UpdateVolume()
            {
                // Within tolerance, a silent player does nothing, and one whose target is about 0
                // is snapped to 0 and paused.
                if(Welremex.Math.Abs(desiredVolume - currentVolume) < VOLUME_DIFF_TOLERANCE)
                {
                    if(currentVolume == 0f)
                    {
                        return;
                    }
                    if(desiredVolume < VOLUME_DIFF_TOLERANCE)
                    {
                        currentVolume = 0f;
                        audioSource.Pause();
                    }
                    return;
                }

                // Example: at 60 frames per second the blend factor is 0.5 × 0.0167, about 0.0083.
                float newVolume = Welremex.Math.Lerp(currentVolume, desiredVolume, DELTA_TIME_MULTIPLIER_LERP * Time.unscaledDeltaTime);

                // A current volume of 0 means the source is paused or has never played, so it is
                // started as the fade begins.
                if(currentVolume == 0f)
                {
                    currentVolume = newVolume;
                    // The faded level runs from 0 to 1 and is scaled by the clip's configured
                    // volume.
                    audioSource.volume = newVolume * clipWrapper.Volume;
                    audioSource.Play();
                }
                else
                {
                    currentVolume = newVolume;
                    audioSource.volume = newVolume * clipWrapper.Volume;
                }
            }

            public void CheckActive()
            {
                // Players not marked since the last check are sent toward silence.
                if(!IsUpdated)
                {
                    desiredVolume = 0f;
                }

                IsUpdated = false;
            }
        }
    }

    /// <summary>
    /// A struct, so each collection stores its own copy of the clip settings.
    /// </summary>
    struct ClipWrapper
    {
        public AudioClip Clip;
        public float Volume;
        public Packet.AudioMapping.EGroupType Group;
        public bool IsThreeD;
        public bool ShouldSpread;
        public float Range;
    }

    /// <summary>
    /// Replaced by Initialize and read only when the ambient controller is built.
    /// </summary>
    static List<Packet.AudioMapping.AmbientEntry> ambientEntries = new List<Packet.AudioMapping.AmbientEntry>();
    /// <summary>
    /// Scratch list for the light query, cleared before and after use.
    /// </summary>
    static List<Lighting.LightInstance> closeLightsBuffer = new List<Lighting.LightInstance>();

    static AudioMixerGroup GetGroup(Packet.AudioMapping.EGroupType group)
    {
        // Maps each group type to its serialized mixer group, which needs Instance to be set.
        switch (group)
        {
            case Packet.AudioMapping.EGroupType.Master:
                return Instance.groupMaster;
            case Packet.AudioMapping.EGroupType.Ingame:
                return Instance.groupIngame;
            case Packet.AudioMapping.EGroupType.AmbientLoop:
                return Instance.groupAmbientLoop;
            case Packet.AudioMapping.EGroupType.Effects:
                return Instance.groupEffects;
            case Packet.AudioMapping.EGroupType.Menu:
                return Instance.groupMenu;
            case Packet.AudioMapping.EGroupType.BlockEditing:
                return Instance.groupBlockEditing;
            case Packet.AudioMapping.EGroupType.Combat:
                return Instance.groupCombat;
            case Packet.AudioMapping.EGroupType.BlockLoop:
                return Instance.groupBlockLoop;
            case Packet.AudioMapping.EGroupType.WaterEffects:
                return Instance.groupWaterEffects;
            // A null group sends the source's output straight to the listener, bypassing the
            // mixer.
            case Packet.AudioMapping.EGroupType.None:
                return null;
            default:
                // Unknown values are logged and get no group.
                Welremex.Log.WriteError("Unexpected audiomixer type {0}", group);
                return null;
        }
    }

    /// <summary>
    /// Every return lowers the active count, but only a source that still exists is deactivated and
    /// pooled.
    /// </summary>
    static void ReturnSource(AudioSource source)
    {
        pooledSourcesActive--;
        if (source != null)
        {
            source.gameObject.SetActive(false);
            pooledSources.Push(source);
        }
    }

    /// <summary>
    /// Group, spatial blend and spread are set on every use, because a pooled source keeps the
    /// settings from its last use.
    /// </summary>
    static bool TryGetSource(Packet.AudioMapping.EGroupType group, bool isThreeD, bool shouldSpread, out AudioSource source)
    {
        if(TryGetSourceFromPool(out source))
        {
            source.outputAudioMixerGroup = GetGroup(group);
            source.spatialBlend = isThreeD ? 1f : 0f;
            source.spread = shouldSpread ? 180f : 0f;
            return true;
        }
        return false;
    }

    static Transform pooledParent;
    static bool TryGetSourceFromPool(out AudioSource source)
    {
        // Pops past entries whose objects have been destroyed, since those compare equal to null.
        while (pooledSources.Count > 0)
        {
            source = pooledSources.Pop();
            if (source != null)
            {
                source.gameObject.SetActive(true);
                pooledSourcesActive++;
                return true;
            }
        }

        // New sources are created only while fewer than pooledSourcesCapacity are active.
        if (pooledSourcesActive >= pooledSourcesCapacity)
        {
            source = null;
            return false;
        }
        GameObject pooledGO = new GameObject();
        if(pooledParent == null)
        {
            // One-shot sources share the parent that torch sources use, so Shift moves both kinds.
            pooledParent = new GameObject("TorchParent").transform;
        }
        pooledGO.transform.SetParent(pooledParent);
        source = pooledGO.AddComponent<AudioSource>();
        pooledSourcesActive++;

        // Unity's implicit bool conversion on AudioSource returns true here, because the component
        // was just added.
        return source;
    }

    static AudioSource GetTorchSource(float volume)
    {
        AudioSource source = null;

        // Pops until it finds a live source or the pool runs out.
        while(source == null)
        {
            if (torchSourcesPool.Count == 0)
            {
                break;
            }

            source = torchSourcesPool.Pop();
        }

        // Torch sources are not capped and have no counter, so a new one is made whenever the pool
        // is empty.
        if(source == null)
        {
            if (pooledParent == null)
            {
                pooledParent = new GameObject("TorchParent").transform;
            }
            GameObject pooledGO = new GameObject();
            pooledGO.transform.SetParent(pooledParent);
            source = pooledGO.AddComponent<AudioSource>();
        }
        else
        {
            source.gameObject.SetActive(true);
        }

        // Needs a collection named "torch"; without one the dictionary indexer throws.
        ClipWrapper clipWrapper = clipCollectionsName["torch"].GetRandomClip();
        // Linear rolloff gives full volume within 2 units, falling to silence at 8.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.maxDistance = 8f;
        source.minDistance = 2f;
        source.loop = true;
        source.outputAudioMixerGroup = GetGroup(clipWrapper.Group);
        source.spread = clipWrapper.ShouldSpread ? 180f : 0f;
        source.spatialBlend = clipWrapper.IsThreeD ? 1f : 0f;
        source.volume = clipWrapper.Volume * volume;
        source.clip = clipWrapper.Clip;
        // A random start offset keeps neighbouring torches out of step, and a null clip starts at
        // 0.
        source.time = clipWrapper.Clip != null ? UnityEngine.Random.Range(0f, clipWrapper.Clip.length) : 0f;
        source.Play();
        return source;
    }

    static void ReturnTorchSource(AudioSource source)
    {
        if (source != null)
        {
            // Stopping before deactivating makes sure the loop does not carry on when the source
            // is reused.
            source.Stop();
            source.gameObject.SetActive(false);
            torchSourcesPool.Push(source);
        }
    }
}
