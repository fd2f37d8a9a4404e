/*
 * Builds a copy of the game's UnifiedPopup dialog and runs it as a downed-state prompt, with one
 * persistent controller created on demand that survives scene loads. Update rebinds to the current
 * Hud each frame and starts setup when needed. Setup is BindHud → BeginSetup → SetupPopupWhenReady
 * → TrySetupPopup: it finds the source popup, reads its button roles by reflection, clones its
 * blocking background, maps left/center/right buttons, then relabels and rewires them. While
 * downed, Update refreshes the clone every 0.1s, or OnGUI draws a fallback window if the clone
 * isn't ready. CaptureInput and ReleaseInputCapture share the cursor flag and the disabled-camera
 * field, and LateUpdate's Escape handling blocks release clicks until the key is up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace BraleNo
{
    /// <summary>
    /// Attaches itself to the vanilla UnifiedPopup tree (the game's native yes/no modal dialog)
    /// and drives a cloned copy of it while the local player is downed.
    /// </summary>
    internal sealed class BRSHudController : MonoBehaviour
    {
        /// <summary>
        /// Full path of the preferred source popup; FindUnifiedPopupTransform matches it with
        /// Contains, so a longer path that embeds this one still counts as the preferred match.
        /// </summary>
        private const string UnifiedPopupPath = "_GameMain/LoadingGUI/PixelFix/IngameGui/UnifiedPopup";
        /// <summary>
        /// Singleton backing field, filled lazily by EnsureInstance; nothing in this class resets
        /// it, but Unity's overloaded null check lets a destroyed controller be replaced.
        /// </summary>
        private static BRSHudController _instance;
        /// <summary>
        /// Static display-name cache; only a non-empty value counts as a hit, so a null or empty
        /// value makes GetResurrectionItemDisplayName look the item up again.
        /// </summary>
        private static string _cachedItemDisplayName;
        /// <summary>
        /// Clone buttons that received none of the three roles; DisableExtraPopupButtons hides them
        /// at setup and again on every refresh.
        /// </summary>
        private readonly List<Button> _extraPopupButtons = new List<Button>();

        /// <summary>
        /// Root of the clone, parented under the source UnifiedPopup; it is null before setup,
        /// after UnbindHud and after a setup exception, and Update treats null as "not set up".
        /// </summary>
        private GameObject _downedPopupRoot;
        /// <summary>
        /// True only once TrySetupPopup has completed; Update forces it back to false when the
        /// clone root has been destroyed.
        /// </summary>
        private bool _isSetup;
        /// <summary>
        /// True while SetupPopupWhenReady runs, so BeginSetup and the recovery path never start a
        /// second coroutine.
        /// </summary>
        private bool _isBinding;
        /// <summary>
        /// Earliest unscaled time at which Update may refresh the popup again.
        /// </summary>
        private float _nextRefreshTime;
        /// <summary>
        /// Set in LateUpdate when Escape goes down, cleared in Update once Escape is no longer
        /// held; OnReleaseSoulClicked returns early while it is set.
        /// </summary>
        private bool _suppressReleaseUntilEscapeUp;
        /// <summary>
        /// True from CaptureInput until ReleaseInputCapture; ReleaseInputCapture does nothing while
        /// it is false.
        /// </summary>
        private bool _wantPopupCursor;
        /// <summary>
        /// The camera this controller turned off, kept so ReleaseInputCapture re-enables only that
        /// one and never a camera disabled by other code.
        /// </summary>
        private GameCamera _gameCameraDisabledByPopup;
        /// <summary>
        /// Hud the clone belongs to; binding a different Hud unbinds this one first and destroys
        /// its clone.
        /// </summary>
        private Hud _boundHud;
        /// <summary>
        /// Handle kept so UnbindHud can stop a setup coroutine that is still retrying.
        /// </summary>
        private Coroutine _setupRoutine;
        /// <summary>
        /// Throttles Update's recovery calls to BeginSetup to at most one per second of unscaled
        /// time.
        /// </summary>
        private float _nextRecoveryAttempt;
        /// <summary>
        /// Unscaled time after which SetupFailure may log the same reason again.
        /// </summary>
        private float _nextDiagnosticTime;
        /// <summary>
        /// Last reason SetupFailure logged, compared with the next one to drop repeats.
        /// </summary>
        private string _lastFailure;
        /// <summary>
        /// Makes the fallback-overlay message log once per stretch of being downed without a ready
        /// clone.
        /// </summary>
        private bool _fallbackLogged;
        /// <summary>
        /// Previous downed state, used only to log transitions into and out of it.
        /// </summary>
        private bool _downedObserved;
        /// <summary>
        /// Clone's PopupBlockingBackground; it carries the CanvasGroup and is the object HidePopup
        /// deactivates.
        /// </summary>
        private GameObject _popupBackground;
        /// <summary>
        /// Clone's Popup panel under the background; ShowPopup reactivates it if something turned
        /// it off.
        /// </summary>
        private GameObject _popupPanel;
        /// <summary>
        /// Optional "bkg" child of the panel; it may be null, and ShowPopup skips it then.
        /// </summary>
        private GameObject _popupBkg;
        /// <summary>
        /// Either a TMP_Text or a legacy Text, typed as Component so SetText can handle both.
        /// </summary>
        private Component _headerText;
        private Component _bodyText;
        /// <summary>
        /// Right-hand role, wired to self-revive.
        /// </summary>
        private Button _buttonYes;
        /// <summary>
        /// Center role; it may be the same object as _buttonNo when the popup has only two action
        /// buttons, and it is hidden whenever it is a separate button.
        /// </summary>
        private Button _buttonOk;
        /// <summary>
        /// Left-hand role, wired to release soul.
        /// </summary>
        private Button _buttonNo;
        /// <summary>
        /// Preferred label components for the three roles; null makes SetButtonLabel score the
        /// button's child texts instead.
        /// </summary>
        private Component _buttonYesText;
        private Component _buttonOkText;
        private Component _buttonNoText;
        /// <summary>
        /// Paths of the source component's buttons and labels, relative to the source
        /// PopupBlockingBackground. The clone copies that subtree, so the same paths resolve inside
        /// it. Each is null when a field is missing or its target lies outside the background.
        /// </summary>
        private string _sourceLeftButtonPath;
        private string _sourceCenterButtonPath;
        private string _sourceRightButtonPath;
        private string _sourceConfirmButtonPath;
        private string _sourceLeftTextPath;
        private string _sourceCenterTextPath;
        private string _sourceRightTextPath;

        /// <summary>
        /// Treats an unbound config entry as off, so diagnostics before config binding don't throw.
        /// </summary>
        private static bool DebugEnabled => BRSConfig.DebugLogging != null && BRSConfig.DebugLogging.Value;

        /// <summary>
        /// Debug-gated diagnostics for the UI setup / downed polling loop.
        /// </summary>
        private void Diagnostic(string message)
        {
            if (DebugEnabled) Debug.Log("[RalmeRa][UI] " + message);
        }

        /// <summary>
        /// Reports a setup-attempt failure when debugging is enabled, but de-duplicates it: the
        /// same reason is only re-emitted once the 15s window has elapsed.
        /// </summary>
        private void SetupFailure(string reason)
        {
            // Example: the reason "X" logged at t=10 sets the next allowed time to 25. "X" again
            // at t=12 is dropped, "Y" at t=12 logs at once, and "X" at t=25 logs again.
            if (!DebugEnabled) return;
            if (_lastFailure != reason || Time.unscaledTime >= _nextDiagnosticTime)
            {
                Debug.LogWarning("[RalmeRa][UI] " + reason);
                _lastFailure = reason;
                _nextDiagnosticTime = Time.unscaledTime + 15f;
            }
        }

        /// <summary>
        /// Reading Instance creates the controller when none exists; use HasInstance to test
        /// without creating one.
        /// </summary>
        internal static BRSHudController Instance
        {
            get
            {
                return EnsureInstance();
            }
        }

        internal static bool HasInstance
        {
            get { return _instance != null; }
        }

        /// <summary>
        /// The new GameObject is marked DontDestroyOnLoad, so the controller and its static
        /// reference outlive scene changes; a destroyed instance compares equal to null and is
        /// replaced here.
        /// </summary>
        internal static BRSHudController EnsureInstance()
        {
            if (_instance != null) return _instance;
            GameObject go = new GameObject("BRS_HudController");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<BRSHudController>();
            return _instance;
        }

        /// <summary>
        /// Drops the resolved resurrection item display name so the next popup refresh re-localizes it
        /// from ObjectDB.
        /// </summary>
        internal static void ClearCachedItemDisplayName()
        {
            _cachedItemDisplayName = null;
        }

        /// <summary>
        /// Reports whether the downed UI currently wants a free cursor; this covers both the cloned
        /// popup and the fallback overlay path.
        /// </summary>
        internal bool ShouldForceMouseActive()
        {
            return _wantPopupCursor;
        }

        /// <summary>
        /// Null is ignored. A different Hud unbinds the old one first, which destroys its clone.
        /// BeginSetup is called even for the same Hud and does nothing if setup is done or in
        /// progress.
        /// </summary>
        internal void BindHud(Hud hud)
        {
            if (hud == null)
                return;

            if (_boundHud != hud)
            {
                if (_boundHud != null)
                    UnbindHud(_boundHud);

                _boundHud = hud;
                Diagnostic("HUD bound: " + hud.name);
            }

            BeginSetup();
        }

        private void BeginSetup()
        {
            // Starts the retry coroutine only when a Hud is bound and no setup is finished or
            // running, so repeated calls are harmless.
            if (_boundHud != null && !_isSetup && !_isBinding)
                _setupRoutine = StartCoroutine(SetupPopupWhenReady());
        }

        /// <summary>
        /// A request for a Hud other than the bound one is ignored, but with nothing bound it still
        /// resets everything. It stops setup, releases input, destroys the clone and clears every
        /// cached reference and captured path, so the next setup starts from scratch.
        /// </summary>
        internal void UnbindHud(Hud hud)
        {
            if (_boundHud != null && hud != _boundHud)
                return;

            if (_setupRoutine != null)
                StopCoroutine(_setupRoutine);
            // StopCoroutine skips the coroutine's own cleanup lines, so the handle and the flags
            // are reset here instead.
            _setupRoutine = null;

            _isBinding = false;
            _isSetup = false;
            _boundHud = null;
            ReleaseInputCapture();

            if (_downedPopupRoot != null)
                UnityEngine.Object.Destroy(_downedPopupRoot);
            _downedPopupRoot = null;
            _popupBackground = null;
            _popupPanel = null;
            _popupBkg = null;
            _headerText = null;
            _bodyText = null;
            _buttonYes = null;
            _buttonOk = null;
            _buttonNo = null;
            _buttonYesText = null;
            _buttonOkText = null;
            _buttonNoText = null;
            _extraPopupButtons.Clear();
            ClearSourcePopupSemanticPaths();
            Diagnostic("HUD unbound; popup invalidated.");
        }

        /// <summary>
        /// Calls TrySetupPopup every 0.5s of real time until it succeeds or the Hud is unbound. A
        /// false return keeps any clone already built for the next try; an exception destroys it so
        /// the next attempt rebuilds from a fresh copy.
        /// </summary>
        private IEnumerator SetupPopupWhenReady()
        {
            _isBinding = true;
            while (!_isSetup && _boundHud != null)
            {
                try
                {
                    if (TrySetupPopup())
                    {
                        Diagnostic("UnifiedPopup clone initialized successfully.");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    SetupFailure("Popup initialization exception: " + ex);
                    // A half-built clone is thrown away so TrySetupPopup creates a new one instead
                    // of reusing a broken tree.
                    if (_downedPopupRoot != null)
                        UnityEngine.Object.Destroy(_downedPopupRoot);

                    _downedPopupRoot = null;
                }

                // Real-time wait, so retries continue while the game's time scale is zero.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Reached on success or when _boundHud becomes null; the flags must be cleared so
            // BeginSetup can run again later.
            _isBinding = false;
            _setupRoutine = null;
        }

        /// <summary>
        /// Order matters: semantic paths are captured from the live source before refs are cached,
        /// because ResolveActionButtons and the label lookups read them. Input fields are hidden,
        /// texts and navigation set, and listeners replaced before the popup is marked ready and
        /// hidden. Any false return leaves state in place for the next retry.
        /// </summary>
        private bool TrySetupPopup()
        {
            Transform unifiedPopupTransform = FindUnifiedPopupTransform();
            if (unifiedPopupTransform == null)
            {
                SetupFailure("UnifiedPopup not found in active UI hierarchy.");
                return false;
            }

            Transform sourceBackground = unifiedPopupTransform.Find("PopupBlockingBackground");
            if (sourceBackground == null)
            {
                SetupFailure("UnifiedPopup exists without PopupBlockingBackground.");
                return false;
            }

            // Recaptured on every attempt, so a retry picks up roles the source component exposes
            // later.
            CaptureSourcePopupSemanticPaths(unifiedPopupTransform, sourceBackground);

            // The clone is built only once; retries after a failed ref lookup reuse it.
            if (_downedPopupRoot == null)
            {
                _downedPopupRoot = new GameObject("BRS_DownedUnifiedPopup");
                // Local layout is kept (worldPositionStays false), and being the last sibling
                // makes the clone draw above the source popup's own children.
                _downedPopupRoot.transform.SetParent(unifiedPopupTransform, false);
                _downedPopupRoot.transform.SetAsLastSibling();

                // Stretches the root to fill its parent with zero offsets, so the cloned
                // background covers the same area as the source.
                RectTransform rect = _downedPopupRoot.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;

                // Only the PopupBlockingBackground subtree is copied. Unity appends "(Clone)" to
                // instantiated names, so the rename is needed for CachePopupRefs' Find and for the
                // captured relative paths to match.
                GameObject clonedBackground = UnityEngine.Object.Instantiate(sourceBackground.gameObject, _downedPopupRoot.transform, false);
                clonedBackground.name = "PopupBlockingBackground";

                Brivovel.Shared.AudioRoutingService.Process(_downedPopupRoot);
            }

            if (!CachePopupRefs(_downedPopupRoot.transform))
            {
                SetupFailure("Cloned popup missing required text or action button references.");
                return false;
            }

            // Any input field carried over from the source is turned off so the downed prompt
            // shows only text and buttons.
            HideClonedPopupInputFields(_downedPopupRoot.transform);
            PrepareCloneForDownedUsage();
            WireButtons();

            // Marked ready before HidePopup, so the clone starts hidden and Update shows it only
            // while the player is downed.
            _isSetup = true;
            HidePopup();
            return true;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects. A candidate must be named
        /// UnifiedPopup and have PopupBlockingBackground/Popup under it. A path containing
        /// UnifiedPopupPath wins at once; otherwise the first candidate under an IngameGui parent
        /// is used, else null. The clone's own root has a different name, so it never matches.
        /// </summary>
        private Transform FindUnifiedPopupTransform()
        {
            Transform[] transforms = Resources.FindObjectsOfTypeAll<Transform>();
            Transform fallback = null;
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];
                if (t == null || t.name != "UnifiedPopup")
                    continue;

                Transform background = t.Find("PopupBlockingBackground");
                if (background == null || background.Find("Popup") == null)
                    continue;

                string path = GetHierarchyPath(t);
                if (path.Contains(UnifiedPopupPath))
                    return t;

                if (fallback == null && path.Contains("/IngameGui/"))
                    fallback = t;
            }

            return fallback;
        }

        /// <summary>
        /// Builds the path root-first by prepending each parent's name, e.g. B under A under R
        /// gives "R/A/B"; null gives an empty string.
        /// </summary>
        private static string GetHierarchyPath(Transform t)
        {
            if (t == null)
                return string.Empty;

            string path = t.name;
            Transform parent = t.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }

            return path;
        }

        /// <summary>
        /// Requires PopupBlockingBackground/Popup with HeaderText and BodyText under it; bkg is
        /// optional. On a false return some fields may already be assigned; the next attempt
        /// overwrites them.
        /// </summary>
        private bool CachePopupRefs(Transform root)
        {
            Transform bkgRoot = root.Find("PopupBlockingBackground");
            if (bkgRoot == null)
                return false;

            Transform popup = bkgRoot.Find("Popup");
            if (popup == null)
                return false;

            Transform bkg = popup.Find("bkg");
            Transform header = popup.Find("HeaderText");
            Transform body = popup.Find("BodyText");
            if (header == null || body == null)
                return false;

            _popupBackground = bkgRoot.gameObject;
            _popupPanel = popup.gameObject;
            _popupBkg = bkg != null ? bkg.gameObject : null;
            _headerText = GetTextComponent(header);
            _bodyText = GetTextComponent(body);

            if (!ResolveActionButtons(bkgRoot))
                return false;

            // Each label prefers the source component's recorded text path; if it doesn't resolve
            // in the clone, the best-scoring text under the mapped button is used.
            _buttonNoText = ResolveTextByRelativePath(bkgRoot, _sourceLeftTextPath) ?? GetButtonTextComponent(_buttonNo);
            _buttonOkText = ResolveTextByRelativePath(bkgRoot, _sourceCenterTextPath) ?? GetButtonTextComponent(_buttonOk);
            _buttonYesText = ResolveTextByRelativePath(bkgRoot, _sourceRightTextPath) ?? GetButtonTextComponent(_buttonYes);

            // Not gated by DebugEnabled, so it logs on every successful ref resolution.
            LogResolvedPopupButtons();

            return _popupBackground != null
                && _popupPanel != null
                && _headerText != null
                && _bodyText != null
                && _buttonYes != null
                && _buttonNo != null
                && _buttonOk != null;
        }

        /// <summary>
        /// Each role is resolved in order: the path captured from the source, then a name alias,
        /// then screen position. Buttons inside input fields are excluded, and unassigned buttons
        /// become extras. Fewer than two action buttons fails at once.
        /// </summary>
        private bool ResolveActionButtons(Transform clonedBackgroundRoot)
        {
            _buttonYes = null;
            _buttonOk = null;
            _buttonNo = null;
            _extraPopupButtons.Clear();

            // The true argument includes inactive buttons, since the source may keep some switched
            // off.
            Button[] buttons = clonedBackgroundRoot.GetComponentsInChildren<Button>(true);
            List<Button> actionButtons = new List<Button>();
            for (int i = 0; i < buttons.Length; i++)
            {
                Button b = buttons[i];
                if (b == null)
                    continue;
                // Buttons that belong to an input field are skipped so they never take a role.
                if (b.GetComponentInParent<TMP_InputField>() != null || b.GetComponentInParent<InputField>() != null)
                    continue;
                actionButtons.Add(b);
            }

            // At least two buttons are needed for separate release and self-revive actions.
            if (actionButtons.Count < 2)
                return false;

            // Semantic mapping is captured from the source UnifiedPopup before cloning:
            // left = release, center = single ok, right = secondary/self-revive, confirm = unused/disabled in this modal.
            _buttonNo = ResolveButtonByRelativePath(clonedBackgroundRoot, _sourceLeftButtonPath);
            _buttonOk = ResolveButtonByRelativePath(clonedBackgroundRoot, _sourceCenterButtonPath);
            _buttonYes = ResolveButtonByRelativePath(clonedBackgroundRoot, _sourceRightButtonPath);
            Button sourceConfirmButton = ResolveButtonByRelativePath(clonedBackgroundRoot, _sourceConfirmButtonPath);

            // Fallback to clone-local names if source capture does not line up with the clone.
            if (_buttonNo == null) _buttonNo = FindButtonByAliases(actionButtons, "buttonLeft", "ButtonLeft", "ButtonNo", "buttonNo");
            // Alias lookup runs only for roles the captured paths didn't fill.
            if (_buttonOk == null) _buttonOk = FindButtonByAliases(actionButtons, "buttonCenter", "ButtonCenter", "ButtonOk", "buttonOk");
            if (_buttonYes == null) _buttonYes = FindButtonByAliases(actionButtons, "buttonRight", "ButtonRight", "ButtonYes", "buttonYes");

            // Sorted by world-space x, ascending, so index 0 is the leftmost button.
            List<Button> sortedButtons = new List<Button>(actionButtons);
            sortedButtons.Sort((a, b) => GetButtonScreenX(a).CompareTo(GetButtonScreenX(b)));

            // An unresolved release role takes the leftmost button.
            if (_buttonNo == null && sortedButtons.Count > 0)
                _buttonNo = sortedButtons[0];
            // An unresolved self-revive role takes the rightmost button that isn't already the
            // release button.
            if (_buttonYes == null && sortedButtons.Count > 1)
            {
                for (int i = sortedButtons.Count - 1; i >= 0; i--)
                {
                    if (sortedButtons[i] != _buttonNo)
                    {
                        _buttonYes = sortedButtons[i];
                        break;
                    }
                }
            }
            // The center role goes to the remaining button closest to the midpoint of the two
            // ends. Example: left at x=100 and right at x=500 give center 300; leftovers at 280
            // and 350 are 20 and 50 away, so 280 is chosen.
            if (_buttonOk == null)
            {
                float leftScreenX = _buttonNo != null ? GetButtonScreenX(_buttonNo) : 0f;
                float rightScreenX = _buttonYes != null ? GetButtonScreenX(_buttonYes) : 0f;
                // A missing end counts as x=0 in this midpoint.
                float center = (leftScreenX + rightScreenX) * 0.5f;

                float best = float.MaxValue;
                for (int i = 0; i < sortedButtons.Count; i++)
                {
                    Button b = sortedButtons[i];
                    if (b == _buttonNo || b == _buttonYes)
                        continue;

                    float dist = Mathf.Abs(GetButtonScreenX(b) - center);
                    if (dist < best)
                    {
                        best = dist;
                        _buttonOk = b;
                    }
                }
            }

            // With only two action buttons no center candidate is left, so the center role shares
            // the release button; later code checks for this shared reference before hiding or
            // rewiring it.
            if (_buttonOk == null)
                _buttonOk = _buttonNo;

            // Every action button without a role is collected for hiding; the Contains check
            // prevents duplicates.
            for (int i = 0; i < actionButtons.Count; i++)
            {
                Button button = actionButtons[i];
                if (button == _buttonNo || button == _buttonYes || button == _buttonOk)
                    continue;

                if (!_extraPopupButtons.Contains(button))
                    _extraPopupButtons.Add(button);
            }

            // The source confirm button is added to the extras even when it was not an action
            // button, so it is hidden in the clone as well.
            if (sourceConfirmButton != null
                && sourceConfirmButton != _buttonNo
                && sourceConfirmButton != _buttonYes
                && sourceConfirmButton != _buttonOk
                && !_extraPopupButtons.Contains(sourceConfirmButton))
            {
                _extraPopupButtons.Add(sourceConfirmButton);
            }

            return _buttonNo != null && _buttonYes != null && _buttonOk != null;
        }

        /// <summary>
        /// Clears the old paths first, so a missing component or field leaves nulls and makes the
        /// Resolve* helpers fall back. Each field of the live UnifiedPopup read by reflection
        /// becomes a path relative to the source background, which the clone reproduces.
        /// </summary>
        private void CaptureSourcePopupSemanticPaths(Transform unifiedPopup, Transform sourceBackground)
        {
            ClearSourcePopupSemanticPaths();

            if (unifiedPopup == null || sourceBackground == null)
                return;

            UnifiedPopup unifiedPopupComponent = unifiedPopup.GetComponent<UnifiedPopup>();
            if (unifiedPopupComponent == null)
                return;

            // A missing field or a value of another type yields null for that role.
            Button sourceLeftButton = GetPrivateFieldValue<Button>(unifiedPopupComponent, "buttonLeft");
            Button sourceCenterButton = GetPrivateFieldValue<Button>(unifiedPopupComponent, "buttonCenter");
            Button sourceRightButton = GetPrivateFieldValue<Button>(unifiedPopupComponent, "buttonRight");
            Button sourceConfirmButton = GetPrivateFieldValue<Button>(unifiedPopupComponent, "buttonConfirm");
            Component sourceLeftText = GetPrivateFieldValue<Component>(unifiedPopupComponent, "buttonLeftText");
            Component sourceCenterText = GetPrivateFieldValue<Component>(unifiedPopupComponent, "buttonCenterText");
            Component sourceRightText = GetPrivateFieldValue<Component>(unifiedPopupComponent, "buttonRightText");

            _sourceLeftButtonPath = GetRelativePath(sourceBackground, sourceLeftButton != null ? sourceLeftButton.transform : null);
            _sourceCenterButtonPath = GetRelativePath(sourceBackground, sourceCenterButton != null ? sourceCenterButton.transform : null);
            _sourceRightButtonPath = GetRelativePath(sourceBackground, sourceRightButton != null ? sourceRightButton.transform : null);
            _sourceConfirmButtonPath = GetRelativePath(sourceBackground, sourceConfirmButton != null ? sourceConfirmButton.transform : null);

            _sourceLeftTextPath = GetRelativePath(sourceBackground, sourceLeftText != null ? sourceLeftText.transform : null);
            _sourceCenterTextPath = GetRelativePath(sourceBackground, sourceCenterText != null ? sourceCenterText.transform : null);
            _sourceRightTextPath = GetRelativePath(sourceBackground, sourceRightText != null ? sourceRightText.transform : null);
        }

        private void ClearSourcePopupSemanticPaths()
        {
            _sourceLeftButtonPath = null;
            _sourceCenterButtonPath = null;
            _sourceRightButtonPath = null;
            _sourceConfirmButtonPath = null;
            _sourceLeftTextPath = null;
            _sourceCenterTextPath = null;
            _sourceRightTextPath = null;
        }

        /// <summary>
        /// Looks up the field on the runtime type with public and non-public instance flags; a
        /// private field declared only on a base class is not found this way. A value of the wrong
        /// type yields null through the as cast.
        /// </summary>
        private static T GetPrivateFieldValue<T>(object instance, string fieldName) where T : class
        {
            if (instance == null || string.IsNullOrEmpty(fieldName))
                return null;

            FieldInfo field = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field != null ? field.GetValue(instance) as T : null;
        }

        /// <summary>
        /// Walks up from target to root, collecting names, then reverses them. Example: root Bg
        /// with target Bg/Popup/ButtonLeft gives "Popup/ButtonLeft". The same transform gives an
        /// empty string, which the Resolve helpers treat as absent. A target outside root gives
        /// null.
        /// </summary>
        private static string GetRelativePath(Transform root, Transform target)
        {
            if (root == null || target == null)
                return null;

            if (target == root)
                return string.Empty;

            List<string> segments = new List<string>();
            Transform node = target;
            while (node != null && node != root)
            {
                segments.Add(node.name);
                node = node.parent;
            }

            if (node != root)
                return null;

            segments.Reverse();
            return string.Join("/", segments.ToArray());
        }

        /// <summary>
        /// Resolves a captured path inside the clone; a missing node or a node without a Button
        /// gives null.
        /// </summary>
        private static Button ResolveButtonByRelativePath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return null;

            Transform resolved = root.Find(path);
            return resolved != null ? resolved.GetComponent<Button>() : null;
        }

        private static Component ResolveTextByRelativePath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return null;

            Transform resolved = root.Find(path);
            return GetTextComponent(resolved);
        }

        /// <summary>
        /// Returns the first button, in list order, whose name equals any alias ignoring case, so
        /// list order takes priority over alias order.
        /// </summary>
        private static Button FindButtonByAliases(List<Button> buttons, params string[] aliases)
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                Button button = buttons[i];
                if (button == null)
                    continue;

                string buttonName = button.gameObject.name;
                for (int j = 0; j < aliases.Length; j++)
                {
                    if (string.Equals(buttonName, aliases[j], StringComparison.OrdinalIgnoreCase))
                        return button;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses world-space x, so the comparison only works among buttons under the same canvas;
        /// null counts as 0.
        /// </summary>
        private static float GetButtonScreenX(Button button)
        {
            return button != null ? button.transform.position.x : 0f;
        }

        /// <summary>
        /// Only deactivates buttons; nothing in this class turns the extras back on.
        /// </summary>
        private void DisableExtraPopupButtons()
        {
            for (int i = 0; i < _extraPopupButtons.Count; i++)
            {
                Button button = _extraPopupButtons[i];
                if (button != null && button.gameObject.activeSelf)
                    button.gameObject.SetActive(false);
            }
        }

        private void LogResolvedPopupButtons()
        {
            Debug.Log("[RalmeRa] UnifiedPopup buttons resolved: left/release=" + GetButtonDebugName(_buttonNo)
                + ", center/single=" + GetButtonDebugName(_buttonOk)
                + ", right/self-revive=" + GetButtonDebugName(_buttonYes)
                + ", confirm-source-path=" + (_sourceConfirmButtonPath ?? "<none>")
                + ", disabled-extra-buttons=" + _extraPopupButtons.Count + ".");
        }

        private static string GetButtonDebugName(Button button)
        {
            return button != null ? GetHierarchyPath(button.transform) : "<null>";
        }

        /// <summary>
        /// Prefers TextMeshPro over legacy Text on the same object; null if neither is present.
        /// </summary>
        private static Component GetTextComponent(Transform t)
        {
            if (t == null)
                return null;

            TMP_Text tmp = t.GetComponent<TMP_Text>();
            if (tmp != null)
                return tmp;

            return t.GetComponent<Text>();
        }

        /// <summary>
        /// Scores every TMP_Text and then every legacy Text under the button, including inactive
        /// ones, and skips texts inside input fields. The strict greater-than keeps the earlier
        /// match on ties, so TMP wins an equal score. Null if there are no candidates.
        /// </summary>
        private static Component GetButtonTextComponent(Button button)
        {
            if (button == null)
                return null;

            Component best = null;
            int bestScore = int.MinValue;

            TMP_Text[] tmpTexts = button.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < tmpTexts.Length; i++)
            {
                TMP_Text candidate = tmpTexts[i];
                if (candidate == null || candidate.GetComponentInParent<TMP_InputField>() != null)
                    continue;

                int score = ScoreButtonLabel(candidate.transform, candidate.gameObject.activeSelf, candidate.rectTransform);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            Text[] uiTexts = button.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < uiTexts.Length; i++)
            {
                Text candidate = uiTexts[i];
                if (candidate == null || candidate.GetComponentInParent<InputField>() != null)
                    continue;

                int score = ScoreButtonLabel(candidate.transform, candidate.gameObject.activeSelf, candidate.rectTransform);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Example: an active child named "Text", directly under the button, 160x30 in size, scores
        /// 200+25+50+30=305; an inactive one named "ButtonText" of 40x20 scores 100+10=110.
        /// </summary>
        private static int ScoreButtonLabel(Transform textTransform, bool activeSelf, RectTransform rect)
        {
            int score = 0;
            string name = textTransform != null ? textTransform.name : string.Empty;

            if (string.Equals(name, "Text", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Label", StringComparison.OrdinalIgnoreCase))
                score += 200;
            else if (name.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("label", StringComparison.OrdinalIgnoreCase) >= 0)
                score += 100;

            if (activeSelf)
                score += 25;

            if (textTransform != null && textTransform.parent != null && textTransform.parent.GetComponent<Button>() != null)
                score += 50;

            if (rect != null)
            {
                // Abs keeps a negative width or height from cancelling the size bonus.
                float area = Mathf.Abs(rect.rect.width * rect.rect.height);
                if (area > 1000f)
                    score += 30;
                else if (area > 100f)
                    score += 10;
            }

            return score;
        }

        /// <summary>
        /// Deactivates every TMP and legacy input field in the clone, including inactive ones, so
        /// none can take focus.
        /// </summary>
        private static void HideClonedPopupInputFields(Transform root)
        {
            if (root == null)
                return;

            TMP_InputField[] tmpFields = root.GetComponentsInChildren<TMP_InputField>(true);
            for (int i = 0; i < tmpFields.Length; i++)
            {
                if (tmpFields[i] != null)
                    tmpFields[i].gameObject.SetActive(false);
            }

            InputField[] uiFields = root.GetComponentsInChildren<InputField>(true);
            for (int i = 0; i < uiFields.Length; i++)
            {
                if (uiFields[i] != null)
                    uiFields[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The value is passed through Localization.instance.Localize when it exists; without it
        /// the token string is shown as given. Components that are neither TMP_Text nor Text are
        /// ignored.
        /// </summary>
        private static void SetText(Component textComponent, string value)
        {
            if (textComponent == null)
                return;

            if (Localization.instance != null)
                value = Localization.instance.Localize(value);

            TMP_Text tmp = textComponent as TMP_Text;
            if (tmp != null)
            {
                tmp.text = value;
                return;
            }

            Text ui = textComponent as Text;
            if (ui != null)
                ui.text = value;
        }

        private static void SetButtonLabel(Button button, Component preferredText, string value)
        {
            if (button == null)
                return;

            // The explicit label wins; otherwise the best-scoring child text is searched on every
            // call.
            Component textComponent = preferredText ?? GetButtonTextComponent(button);
            SetText(textComponent, value);
        }

        /// <summary>
        /// Relies on CachePopupRefs having filled the background and all three buttons. The
        /// background's CanvasGroup is forced visible and interactive, overwriting whatever state
        /// was copied from the source.
        /// </summary>
        private void PrepareCloneForDownedUsage()
        {
            if (_downedPopupRoot == null)
                return;

            CanvasGroup canvasGroup = _popupBackground.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = _popupBackground.AddComponent<CanvasGroup>();

            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;

            DisableExtraPopupButtons();

            // Initial texts; RefreshPopup rewrites the body with live details each time it runs.
            SetText(_headerText, "$tag_brs_popup_header_bal");
            SetText(_bodyText, "$tag_brs_popup_wait_for_revive_bal");
            SetButtonLabel(_buttonYes, _buttonYesText, "$tag_brs_button_resurrect_self_bal");
            SetButtonLabel(_buttonNo, _buttonNoText, "$tag_brs_button_release_soul_bal");
            SetButtonLabel(_buttonOk, _buttonOkText, "$tag_brs_button_release_soul_bal");

            // Keep keyboard/controller traversal from selecting either action;
            // clicks remain the explicit action path.
            Navigation yesNav = _buttonYes.navigation;
            yesNav.mode = Navigation.Mode.None;
            _buttonYes.navigation = yesNav;
            Navigation noNav = _buttonNo.navigation;
            noNav.mode = Navigation.Mode.None;
            _buttonNo.navigation = noNav;
            Navigation okNav = _buttonOk.navigation;
            okNav.mode = Navigation.Mode.None;
            _buttonOk.navigation = okNav;

            // A separate center button is hidden; when it shares the release button it stays
            // visible as that button.
            if (_buttonOk != _buttonNo && _buttonOk != _buttonYes)
                _buttonOk.gameObject.SetActive(false);
        }

        /// <summary>
        /// Assigning a new ButtonClickedEvent drops the listeners copied from the source, so clicks
        /// reach only these handlers. The center button is wired only when separate, so a shared
        /// button does not get two release listeners.
        /// </summary>
        private void WireButtons()
        {
            if (_buttonYes != null)
            {
                _buttonYes.onClick = new Button.ButtonClickedEvent();
                _buttonYes.onClick.AddListener(OnSelfReviveClicked);
            }

            if (_buttonNo != null)
            {
                _buttonNo.onClick = new Button.ButtonClickedEvent();
                _buttonNo.onClick.AddListener(OnReleaseSoulClicked);
            }

            if (_buttonOk != null && _buttonOk != _buttonNo && _buttonOk != _buttonYes)
            {
                _buttonOk.onClick = new Button.ButtonClickedEvent();
                _buttonOk.onClick.AddListener(OnReleaseSoulClicked);
            }
        }

        /// <summary>
        /// Each frame: log downed transitions, follow Hud changes, and recover a lost clone. It
        /// hides everything when not downed, uses the fallback path when downed without a clone,
        /// and otherwise refreshes or hides the popup depending on the game menu.
        /// </summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            bool isDowned = p != null && p.IsDowned();
            if (isDowned != _downedObserved)
            {
                _downedObserved = isDowned;
                Diagnostic(isDowned ? "Local player entered Downed State." : "Local player left Downed State.");
            }

            // Follows Hud.instance changes; BindHud unbinds the old Hud and starts setup for the
            // new one.
            if (Hud.instance != null && _boundHud != Hud.instance)
                BindHud(Hud.instance);

            // Covers a clone destroyed from outside, for example with its parent hierarchy. Setup
            // is marked undone and retried at most once per second, and not while the coroutine is
            // already retrying.
            if (_boundHud != null && (!_isSetup || _downedPopupRoot == null))
            {
                _isSetup = false;
                if (!_isBinding && Time.unscaledTime >= _nextRecoveryAttempt)
                {
                    _nextRecoveryAttempt = Time.unscaledTime + 1f;
                    BeginSetup();
                }
            }

            // The check avoids calling HidePopup every frame once everything is already released
            // and hidden.
            if (!isDowned)
            {
                _fallbackLogged = false;
                if (_wantPopupCursor || (_downedPopupRoot != null && _downedPopupRoot.activeSelf))
                    HidePopup();
                return;
            }

            // The suppression flag set in LateUpdate is cleared only once Escape is no longer
            // held. Until then OnReleaseSoulClicked returns early. The check runs before the
            // fallback branch, so the fallback window's release button is covered too.
            if (_suppressReleaseUntilEscapeUp && !Input.GetKey(KeyCode.Escape))
                _suppressReleaseUntilEscapeUp = false;

            // Without a ready clone, input is still captured so the OnGUI overlay can be clicked,
            // except while the game menu is open.
            if (!_isSetup || _downedPopupRoot == null)
            {
                if (!_fallbackLogged)
                {
                    Diagnostic("Downed without ready popup; enabling independent recovery overlay.");
                    _fallbackLogged = true;
                }

                if (!Menu.IsVisible())
                    CaptureInput();

                return;
            }

            _fallbackLogged = false;

            // Popup text and state refresh at most every 0.1s of unscaled time, so they go on
            // while a pause stops scaled time.
            if (Time.unscaledTime < _nextRefreshTime)
                return;
            _nextRefreshTime = Time.unscaledTime + 0.1f;

            // With the menu open the popup is hidden and input released, and the selection is
            // cleared so no popup button stays selected under the menu; the next refresh after it
            // closes shows it again.
            if (Menu.IsVisible())
            {
                HidePopup();
                if (EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(null);
            }
            else
            {
                RefreshPopup(p);
            }
        }

        /// <summary>
        /// Draws only while downed with no ready clone and no menu, which is the same case as
        /// Update's fallback branch. The box is at most 420 wide and 170 tall, centered; on a
        /// 300-wide screen the width becomes 276 and x becomes 12.
        /// </summary>
        private void OnGUI()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !p.IsDowned() || (_isSetup && _downedPopupRoot != null) || Menu.IsVisible())
                return;

            float width = Mathf.Min(420f, Screen.width - 24f);
            Rect rect = new Rect((Screen.width - width) * 0.5f, (Screen.height - 170f) * 0.5f, width, 170f);
            GUI.Box(rect, "Second Chance - Downed");
            GUI.Label(new Rect(rect.x + 15f, rect.y + 32f, width - 30f, 48f), "Recovery interface unavailable. You can still wait for assistance or release your soul.");

            if (BRSConfig.AllowSelfPotionRevive.Value)
            {
                // GUI.enabled greys out the revive button when the rule refuses, and is restored
                // so the release button stays clickable.
                GUI.enabled = BRSReviveRules.CanSelfRevive(p, out _);
                if (GUI.Button(new Rect(rect.x + 15f, rect.y + 85f, width - 30f, 30f), "Try to resurrect"))
                    OnSelfReviveClicked();
                GUI.enabled = true;
            }

            if (GUI.Button(new Rect(rect.x + 15f, rect.y + 125f, width - 30f, 30f), "Release soul"))
                OnReleaseSoulClicked();
        }

        /// <summary>
        /// Shows the popup and rebuilds its body from config and rules, for example a wait line, a
        /// release countdown and then an item-use line or a refusal reason. It then sets button
        /// visibility and keeps focus inside the popup unless chat has it.
        /// </summary>
        private void RefreshPopup(Player player)
        {
            ShowPopup();

            // The shown amount is at least 1, even when the config is zero or negative.
            int requiredAmount = Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value);
            string itemName = GetResurrectionItemDisplayName();

            bool selfEnabled = BRSConfig.AllowSelfPotionRevive.Value;
            bool requireItem = BRSConfig.RequireItemForSelfReviveEffective;

            bool hasItem = true;
            // The inventory is searched only when an item is required; otherwise hasItem stays
            // true.
            if (requireItem)
                hasItem = BRSItemUtils.TryFindResurrectionPotion(player, out _);

            bool canRevive = false;
            string reason = string.Empty;
            if (selfEnabled)
            {
                canRevive = BRSReviveRules.CanSelfRevive(player, out reason);
            }
            else
            {
                reason = "$tag_brs_reason_self_revive_disabled_bal";
            }

            // The "0" format rounds to a whole number, e.g. 12.6 seconds shows as "13s".
            float remaining = player.GetRemainingDownedSeconds();
            string body = "$tag_brs_popup_wait_for_revive_bal" + "\n\n"
                          + "$tag_brs_release_in_bal " + remaining.ToString("0") + "s";

            // An item requirement only changes the body text when the revive is possible.
            // Otherwise the rule's reason text is shown, if it has one; a disabled self-revive
            // shows its reason too.
            if (selfEnabled)
            {
                if (requireItem)
                {
                    if (hasItem && canRevive)
                        body += "\n\n"
                                + "$tag_brs_popup_self_revive_use_item_bal " + requiredAmount + "x " + itemName
                                + " $tag_brs_popup_self_revive_suffix_bal";
                    else if (!string.IsNullOrEmpty(reason))
                        body += "\n\n" + reason;
                }
                else
                {
                    if (canRevive)
                        body += "\n\n" + "$tag_brs_popup_self_revive_free_bal";
                    else if (!string.IsNullOrEmpty(reason))
                        body += "\n\n" + reason;
                }
            }
            else
                body += "\n\n" + reason;

            // Extras are hidden again on every refresh in case something switched them back on.
            DisableExtraPopupButtons();

            SetText(_headerText, "$tag_brs_popup_header_bal");
            SetText(_bodyText, body);
            SetButtonLabel(_buttonYes, _buttonYesText, "$tag_brs_button_resurrect_self_bal");
            SetButtonLabel(_buttonNo, _buttonNoText, "$tag_brs_button_release_soul_bal");
            SetButtonLabel(_buttonOk, _buttonOkText, "$tag_brs_button_release_soul_bal");

            if (_buttonYes != null)
            {
                // Self-revive disabled in config hides the button; enabled but refused by the rule
                // leaves it visible and non-interactive.
                _buttonYes.gameObject.SetActive(selfEnabled);
                _buttonYes.interactable = canRevive;
            }

            if (_buttonNo != null)
            {
                _buttonNo.gameObject.SetActive(true);
                _buttonNo.interactable = true;
            }

            if (_buttonOk != null && _buttonOk != _buttonNo && _buttonOk != _buttonYes)
            {
                _buttonOk.gameObject.SetActive(false);
                _buttonOk.interactable = false;
            }

            // While chat has focus the popup is neither raised nor allowed to change selection, so
            // typing is not disturbed.
            bool chatHasFocus = Chat.instance != null && Chat.instance.HasFocus();
            if (!chatHasFocus)
                _downedPopupRoot.transform.SetAsLastSibling();

            if (!chatHasFocus && EventSystem.current != null)
            {
                GameObject selected = EventSystem.current.currentSelectedGameObject;
                // The selection counts as outside when it is empty, inactive, or not under the
                // clone root.
                bool selectedOutsidePopup = selected == null || !selected.activeInHierarchy || !selected.transform.IsChildOf(_downedPopupRoot.transform);
                if (selectedOutsidePopup)
                {
                    // With self-revive enabled the selection is cleared; otherwise the release
                    // button is selected when it is active.
                    if (selfEnabled)
                        EventSystem.current.SetSelectedGameObject(null);
                    else if (_buttonNo != null && _buttonNo.gameObject.activeInHierarchy)
                        EventSystem.current.SetSelectedGameObject(_buttonNo.gameObject);
                }
            }
        }

        /// <summary>
        /// Returns the cached name if present. Empty config gives an empty string. Without
        /// ObjectDB, or with no matching or unnamed item, the configured prefab name is returned
        /// uncached, so a later call tries again. The first item matching by name ignoring case
        /// supplies its localized name, which is cached.
        /// </summary>
        internal static string GetResurrectionItemDisplayName()
        {
            if (!string.IsNullOrEmpty(_cachedItemDisplayName))
                return _cachedItemDisplayName;

            string configured = BRSConfig.ResurrectionItemPrefab;
            if (string.IsNullOrEmpty(configured))
                return string.Empty;

            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
                return configured;

            for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
            {
                GameObject go = ObjectDB.instance.m_items[i];
                if (go == null)
                    continue;
                if (!string.Equals(go.name, configured, StringComparison.OrdinalIgnoreCase))
                    continue;

                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    return configured;

                string rawName = drop.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(rawName))
                    return configured;

                _cachedItemDisplayName = Localization.instance != null
                    ? Localization.instance.Localize(rawName)
                    : rawName;
                return _cachedItemDisplayName;
            }

            return configured;
        }

        /// <summary>
        /// Captures input on every call, then reactivates the root, background, panel and optional
        /// bkg, each only if inactive.
        /// </summary>
        private void ShowPopup()
        {
            CaptureInput();

            if (_downedPopupRoot != null && !_downedPopupRoot.activeSelf)
                _downedPopupRoot.SetActive(true);
            if (_popupBackground != null && !_popupBackground.activeSelf)
                _popupBackground.SetActive(true);
            if (_popupPanel != null && !_popupPanel.activeSelf)
                _popupPanel.SetActive(true);
            if (_popupBkg != null && !_popupBkg.activeSelf)
                _popupBkg.SetActive(true);
        }

        /// <summary>
        /// Releases input and deactivates the background and root; the panel and bkg keep their
        /// state and reappear with their parents.
        /// </summary>
        private void HidePopup()
        {
            ReleaseInputCapture();

            if (_popupBackground != null && _popupBackground.activeSelf)
                _popupBackground.SetActive(false);
            if (_downedPopupRoot != null && _downedPopupRoot.activeSelf)
                _downedPopupRoot.SetActive(false);
        }

        /// <summary>
        /// Runs on each refresh while the popup shows and every frame in the fallback path. Each
        /// call zeroes mouse look, turns the game camera off if it is enabled, unlocks the cursor
        /// and makes it visible.
        /// </summary>
        private void CaptureInput()
        {
            _wantPopupCursor = true;

            Player lp = Player.m_localPlayer;
            if (lp != null)
            {
                lp.SetMouseLook(Vector2.zero);
            }

            GameCamera gc = GameCamera.instance;
            if (gc != null && gc.enabled)
            {
                // Recorded only when this call is the one that turns the camera off, so a camera
                // already off elsewhere is never re-enabled here.
                _gameCameraDisabledByPopup = gc;
                gc.enabled = false;
            }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Only the camera is restored; cursor lock and visibility are left as set, and
        /// ShouldForceMouseActive now reports false.
        /// </summary>
        private void ReleaseInputCapture()
        {
            if (!_wantPopupCursor)
                return;

            _wantPopupCursor = false;

            GameCamera restore = _gameCameraDisabledByPopup;
            _gameCameraDisabledByPopup = null;
            if (restore != null && !restore.enabled)
                restore.enabled = true;
        }

        /// <summary>
        /// Runs from both the cloned button and the OnGUI fallback. It acts only while the local
        /// player is downed and hands off to that player's BRSDownedBehaviour. Exceptions are
        /// logged and do not propagate into the UI event call.
        /// </summary>
        private void OnSelfReviveClicked()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || !p.IsDowned())
                    return;
                Debug.Log("[RalmeRa] Self-revive UI button clicked.");

                BRSDownedBehaviour behaviour = p.GetComponent<BRSDownedBehaviour>();
                if (behaviour == null)
                    return;

                behaviour.TrySelfReviveLocal();
            }
            catch (Exception ex)
            {
                Debug.LogError("[BRSHudController] Exception in OnSelfReviveClicked: " + ex);
            }
        }

        /// <summary>
        /// Ignored while the Escape suppression flag is set or the player isn't downed; otherwise
        /// it only sets the player's release request. Exceptions are logged.
        /// </summary>
        private void OnReleaseSoulClicked()
        {
            try
            {
                if (_suppressReleaseUntilEscapeUp)
                    return;

                Player p = Player.m_localPlayer;
                if (p == null || !p.IsDowned())
                    return;

                p.SetReleaseRequested(true);
            }
            catch (Exception ex)
            {
                Debug.LogError("[BRSHudController] Exception in OnReleaseSoulClicked: " + ex);
            }
        }

        /// <summary>
        /// On the frame Escape goes down while downed, release clicks are blocked until Update sees
        /// the key up, and the selection is cleared so no popup button is left selected.
        /// </summary>
        private void LateUpdate()
        {
            if (!Input.GetKeyDown(KeyCode.Escape))
                return;

            Player p = Player.m_localPlayer;
            if (p == null || !p.IsDowned())
                return;

            _suppressReleaseUntilEscapeUp = true;
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
