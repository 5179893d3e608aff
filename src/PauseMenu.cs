/*
 * Builds a world-space pause menu entirely in code during Awake and toggles it from one input
 * action in Update. Opening freezes play by setting Time.timeScale to zero, keeps the previous
 * speed in a static that PlayTimeScale shares, switches off locomotion and places the menu ahead
 * of the head. Close undoes each of these. Pages are sibling transforms under one root, and
 * ShowPage activates the page it is given and hides the others. The save page writes through
 * CoasterFiles using a hologram keyboard, the load page lists saves six rows at a time, and the
 * settings page keeps refresher callbacks that rerun when GameSettings.Changed fires or a tab is
 * shown.
 */
using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Press the secondary button on the left controller (or Escape) to pause the game with a hologram menu:
    /// Resume, Save, Load, Settings, Credits and Debug.
    ///
    /// It's world space, placed in front of the head and a little below the eyes when it opens. You poke the
    /// buttons with your hands.
    ///
    /// Everything is built in code, so there's nothing to wire up in the scene: drop this on a GameObject,
    /// name the builder and the head, and run the game.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// Save and LoadSelected return without doing anything while this is null.
        /// </summary>
        public TrackBuilder builder;
        /// <summary>
        /// While the ride reports IsRiding, the menu button will not open the menu, but it can
        /// still close a menu that is already open.
        /// </summary>
        public FirstPersonRide ride;
        /// <summary>
        /// Open returns early without a head. Its transform sets where the menu appears, and its
        /// world scale sets how big the menu is.
        /// </summary>
        public Camera head;

        /// <summary>
        /// Open records whether this object was active, and Close reactivates it only in that case.
        /// </summary>
        [Tooltip("Switched off while the menu is open, so the sticks don't move or turn you away from it.")]
        public GameObject locomotion;

        /// <summary>
        /// Awake reparents this panel under the menu root and resets its local transform, so it
        /// sits where the other pages sit.
        /// </summary>
        [Tooltip("Shown as the menu's debug page. Moved under the menu at startup.")]
        public DebugPanel debugPanel;

        /// <summary>
        /// Defaults to the left controller's secondary button plus the keyboard's Escape key. Any
        /// action assigned in the inspector replaces this one.
        /// </summary>
        public InputActionProperty menuAction = new InputActionProperty(CreateMenuAction());

        /// <summary>True while the menu is up.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Pausing means <c>Time.timeScale = 0</c>. This is the speed play runs at: while the menu is open it's
        /// the speed play resumes at when the menu closes.
        /// </summary>
        public static float PlayTimeScale
        {
            // While the menu is open, Time.timeScale is zero, so the getter returns the stored
            // play speed instead.
            get => IsOpen ? s_PlayTimeScale : Time.timeScale;
            // Setting this while the menu is open only stores the value, and Close then applies
            // it. For example, setting 0.5 during a pause leaves time frozen, and play resumes at
            // half speed.
            set { s_PlayTimeScale = value; if (!IsOpen) Time.timeScale = value; }
        }
        /// <summary>
        /// Also written by Open, which copies the live timeScale into it, and read by Close.
        /// </summary>
        static float s_PlayTimeScale = 1;

        /// <summary>
        /// Multiplied by the head's world scale in Open, so at scale 2 the menu sits 1.5 m ahead
        /// instead of 0.75 m.
        /// </summary>
        [Header("Placement (meters, at normal size)")]
        public float distance = 0.75f;

        [Tooltip("How far below the eyes the middle of the menu sits.")]
        public float drop = 0.12f;

        /// <summary>
        /// Every page layout below is built from these four values.
        /// </summary>
        [Header("Layout (meters)")]
        public float buttonHeight = 0.065f;
        public float gap = 0.015f;
        public float textHeight = 0.018f;
        public float margin = 0.03f;

        /// <summary>
        /// The code only passes this through to the button factories. It is not checked against the
        /// project's layer settings.
        /// </summary>
        [Tooltip("Layer for the buttons, so the hands can poke them without grabbing.")]
        public int buttonLayer = 7;

        [Header("Materials")]
        public Material backgroundMaterial;
        public Material tileMaterial;
        public Material activeTileMaterial;

        /// <summary>
        /// Parent of every page. Open moves and scales this component's transform, so all pages
        /// move together with it.
        /// </summary>
        Transform m_Root;
        Transform m_MainPage, m_SavePage, m_LoadPage, m_CreditsPage;
        TextMeshPro m_Status;

        HologramKeyboard m_Keyboard;
        TextMeshPro m_NameText, m_NameHint;
        HologramUI.Button m_SaveButton;
        /// <summary>
        /// The enum order must match whatLabels in BuildSavePage, because the button index is cast
        /// straight to this enum.
        /// </summary>
        enum SaveWhat { CoasterAndTerrain, Coaster, Terrain }
        SaveWhat m_SaveWhat;
        /// <summary>
        /// One button for each SaveWhat value. RefreshNameHint lights the one that matches
        /// m_SaveWhat.
        /// </summary>
        readonly HologramUI.Button[] m_WhatButtons = new HologramUI.Button[3];

        const int k_LoadRows = 6;
        readonly List<HologramUI.Button> m_LoadRowButtons = new List<HologramUI.Button>();
        /// <summary>
        /// A snapshot taken when the load page opens. Row indexes and m_Selected both point into
        /// this list.
        /// </summary>
        List<CoasterFiles.Entry> m_Saves = new List<CoasterFiles.Entry>();
        /// <summary>
        /// m_Selected is an index into m_Saves, not a row number, and -1 means nothing is picked.
        /// </summary>
        int m_Selected = -1, m_LoadPageIndex;
        TextMeshPro m_LoadInfo;
        HologramUI.Button m_PrevButton, m_NextButton, m_LoadButton;

        /// <summary>
        /// Lets Close leave locomotion off if it was already off before the menu opened.
        /// </summary>
        bool m_LocomotionWasOn;

        static InputAction CreateMenuAction()
        {
            var action = new InputAction("Pause Menu", InputActionType.Button);
            action.AddBinding("<XRController>{LeftHand}/{SecondaryButton}");
            action.AddBinding("<Keyboard>/escape");
            return action;
        }

        /// <summary>
        /// The root has to exist before the Build calls, because CreatePage parents each page under
        /// m_Root.
        /// </summary>
        void Awake()
        {
            m_Root = new GameObject("Menu").transform;
            m_Root.gameObject.layer = gameObject.layer;
            m_Root.SetParent(transform, false);

            BuildMainPage();
            BuildSavePage();
            BuildLoadPage();
            // BuildSettingsPage also subscribes to GameSettings.Changed, and OnDestroy removes
            // that subscription.
            BuildSettingsPage();
            BuildCreditsPage();

            if (debugPanel != null)
            {
                debugPanel.transform.SetParent(m_Root, false);
                debugPanel.transform.localPosition = Vector3.zero;
                debugPanel.transform.localRotation = Quaternion.identity;
                debugPanel.transform.localScale = Vector3.one;
                // The debug panel's own back button returns to the main page, as the Back buttons
                // on the built pages do.
                debugPanel.BackPressed += () => ShowPage(m_MainPage);
            }

            // Every page starts hidden, and the root stays hidden until Open.
            m_Root.gameObject.SetActive(false);
        }

        void OnEnable()
        {
            menuAction.action?.Enable();
        }

        void OnDisable()
        {
            menuAction.action?.Disable();
            // Closing here restores the time scale and locomotion, so disabling this component
            // never leaves the game frozen.
            Close();
        }

        void OnDestroy()
        {
            GameSettings.Changed -= RefreshSettings;
        }

        void Update()
        {
            // Nothing toggles while FocusPause reports a pause, so the two pauses cannot fight
            // over Time.timeScale.
            if (menuAction.action != null && menuAction.action.WasPressedThisFrame() && !FocusPause.IsPaused)
            {
                if (IsOpen)
                    Close();
                else if (ride == null || !ride.IsRiding)
                    Open();
            }

            // The name box on the save page is redrawn every frame to animate the blinking cursor.
            if (IsOpen && m_SavePage.gameObject.activeSelf)
                RefreshName();
        }

        public void Open()
        {
            // Calling Open again while the menu is open does nothing, so the stored play speed is
            // never overwritten with zero.
            if (IsOpen || head == null) return;
            IsOpen = true;

            // Pause the game. Remember the speed it was actually paused at, so day/night and coaster slow
            // motion aren't lost by pausing and resuming.
            s_PlayTimeScale = Time.timeScale;
            // With timeScale at zero, scaled time stops. That is why the cursor blink in
            // RefreshName uses unscaledTime.
            Time.timeScale = 0;

            if (locomotion != null)
            {
                m_LocomotionWasOn = locomotion.activeSelf;
                locomotion.SetActive(false);
            }

            // The head's transform is read for position, direction and scale.
            var rig = head.transform;
            // Distances and sizes are set at normal size, so scale the whole menu by the head's world scale.
            float scale = rig.lossyScale.y;

            // Straight ahead, not wherever the head is tilted: a menu chasing a nodding head would be
            // impossible to aim at.
            Vector3 ahead = rig.forward;
            // Dropping the vertical part keeps the menu level, at eye height minus the drop,
            // whatever the head's pitch.
            ahead.y = 0;
            // Looking straight up or down leaves almost no horizontal forward. The head's up
            // vector then points the way the face is turned when looking down, and away from it
            // when looking up, so it (or its opposite) stands in for forward.
            if (ahead.sqrMagnitude < 0.0001f)
                ahead = rig.forward.y > 0f ? -rig.up : rig.up;
            // The up vector that stands in for forward has a vertical part of its own, so it is
            // flattened a second time before being normalized.
            ahead.y = 0;
            ahead.Normalize();

            // With scale 1, the center ends up 0.75 m along the flattened forward and 0.12 m below
            // the head, facing the same way as ahead.
            transform.SetPositionAndRotation(
                rig.position + (ahead * distance + Vector3.down * drop) * scale,
                Quaternion.LookRotation(ahead, Vector3.up));
            transform.localScale = Vector3.one * scale;
            // Touch sizes are scaled to match, so poking still works when the menu is drawn larger
            // or smaller.
            HologramUI.ScaleTouch(m_Root, scale);

            // Clears any message left from the last time the menu was open.
            SetStatus("");
            ShowPage(m_MainPage);
            m_Root.gameObject.SetActive(true);
        }

        public void Close()
        {
            // Makes the call a no-op when the menu is closed. OnDisable depends on this.
            if (!IsOpen) return;
            IsOpen = false;

            // Restores the speed saved in Open, or a newer one set through PlayTimeScale while the
            // menu was open.
            Time.timeScale = s_PlayTimeScale;

            if (locomotion != null && m_LocomotionWasOn) locomotion.SetActive(true);
            // The null check is there because Close can run from OnDisable.
            if (m_Root != null) m_Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each page is compared by reference. A transform that isn't one of these pages hides all
        /// of them.
        /// </summary>
        void ShowPage(Transform page)
        {
            m_MainPage.gameObject.SetActive(page == m_MainPage);
            m_SavePage.gameObject.SetActive(page == m_SavePage);
            m_LoadPage.gameObject.SetActive(page == m_LoadPage);
            m_SettingsPage.gameObject.SetActive(page == m_SettingsPage);
            m_CreditsPage.gameObject.SetActive(page == m_CreditsPage);
            // The debug panel is a page only when one is assigned.
            if (debugPanel != null) debugPanel.gameObject.SetActive(page == debugPanel.transform);
        }

        void SetStatus(string text)
        {
            // Guarded because m_Status is created in BuildMainPage and stays null before it.
            if (m_Status != null) m_Status.text = text;
        }

        // A page is a panel with a title, with the pages stacked on top of each other.
        Transform CreatePage(string name, string title, float width, float contentHeight, out float contentTop)
        {
            // Each page is centered on the root, so all pages overlap and only the active one
            // shows.
            var page = new GameObject(name).transform;
            page.gameObject.layer = gameObject.layer;
            page.SetParent(m_Root, false);

            float titleRow = textHeight * 2;
            // Total height is the margin, a title row two text heights tall, a gap, the content
            // and a bottom margin. For the main page that is 0.03 + 0.036 + 0.015 + 0.5088 + 0.03,
            // or about 0.62 m.
            float height = margin + titleRow + gap + contentHeight + margin;
            float top = height / 2;
            // The background board is centered and grows past the content width by one margin on
            // each side.
            HologramUI.CreateBoard(page, Vector2.zero, new Vector2(width + margin * 2, height), backgroundMaterial);
            HologramUI.CreateText(page, "Title", new Vector2(-width / 2, top - margin), new Vector2(width, titleRow),
                textHeight * 1.5f, TextAlignmentOptions.Left).text = title;

            // This tells the caller where content starts. Using the numbers above, 0.31 - 0.03 -
            // 0.036 - 0.015 gives about 0.229.
            contentTop = top - margin - titleRow - gap;
            // New pages start inactive, so only ShowPage makes one visible.
            page.gameObject.SetActive(false);
            return page;
        }

        HologramUI.Button CreateButton(Transform page, string label, Vector2 center, float width, System.Action pressed)
        {
            // Every standard button shares the layer, the two materials and the height set on this
            // component.
            var button = HologramUI.CreateButton(page, label, center, new Vector2(width, buttonHeight), textHeight,
                buttonLayer, tileMaterial, activeTileMaterial, pressed);
            button.Label = label;
            return button;
        }

        void BuildMainPage()
        {
            // The order of labels must match the order of actions below, because index i pairs a
            // label with its callback.
            string[] labels = { "Resume", "Save", "Load", "Settings", "Credits", "Debug" };
            const float width = 0.36f;

            // Each row is a button plus a gap: 0.065 + 0.015 = 0.08 m. Six rows make 0.48 m, and
            // the status line adds 0.0288 m.
            float rowHeight = buttonHeight + gap;
            float statusHeight = textHeight * 1.6f;
            m_MainPage = CreatePage("Main", "Paused", width, labels.Length * rowHeight + statusHeight, out float top);

            System.Action[] actions =
            {
                Close,
                OpenSave,
                OpenLoad,
                OpenSettings,
                () => ShowPage(m_CreditsPage),
                () => ShowPage(debugPanel != null ? debugPanel.transform : m_MainPage),
            };

            for (int i = 0; i < labels.Length; i++)
            {
                // The first button's center sits half a button below the content top. Each later
                // one sits another 0.08 m lower.
                var button = CreateButton(m_MainPage, labels[i],
                    new Vector2(0, top - buttonHeight / 2 - i * rowHeight),
                    width, actions[i]);
                if (labels[i] == "Debug" && debugPanel == null) button.Interactable = false;
            }

            // The status line goes straight below the last row. Save, load and reset results are
            // written here.
            m_Status = HologramUI.CreateText(m_MainPage, "Status", new Vector2(-width / 2, top - labels.Length * rowHeight),
                new Vector2(width, statusHeight), textHeight * 0.9f, TextAlignmentOptions.Center);
            m_Status.color = new Color(0.75f, 0.9f, 1);
        }

        void BuildCreditsPage()
        {
            var rows = new (string heading, string body)[]
            {
                ("Made by", "BrameNixGames"),
                ("Music by", "tinroof_tunes"),
                ("Made with help from", "Claude, an AI model by Anthropic"),
            };

            const float width = 0.5f;
            // Each credit uses two lines, a heading and a body, each 1.4 text heights tall,
            // followed by a gap: 0.0252 × 2 + 0.015 ≈ 0.065 m.
            float rowHeight = textHeight * 1.4f * 2 + gap;
            m_CreditsPage = CreatePage("Credits", "Credits", width, rows.Length * rowHeight + buttonHeight, out float top);

            for (int i = 0; i < rows.Length; i++)
            {
                float y = top - i * rowHeight;
                var heading = HologramUI.CreateText(m_CreditsPage, rows[i].heading, new Vector2(-width / 2, y),
                    new Vector2(width, textHeight * 1.4f), textHeight * 0.85f, TextAlignmentOptions.Left);
                heading.text = rows[i].heading;
                heading.color = new Color(0.75f, 0.9f, 1);

                // The body sits one line below its heading, in slightly larger type.
                var body = HologramUI.CreateText(m_CreditsPage, rows[i].body, new Vector2(-width / 2, y - textHeight * 1.4f),
                    new Vector2(width, textHeight * 1.4f), textHeight * 1.1f, TextAlignmentOptions.Left);
                body.text = rows[i].body;
            }

            float backWidth = 0.2f;
            // The Back button is aligned to the page's left edge, under the last credit.
            CreateButton(m_CreditsPage, "Back", new Vector2(-width / 2 + backWidth / 2, top - rows.Length * rowHeight - buttonHeight / 2),
                backWidth, () => ShowPage(m_MainPage));
        }

        void BuildSavePage()
        {
            const float width = 0.53f;

            const float nameHeight = 0.065f;
            // Five rows of keys, each with its gap.
            const float keyRow = (width + HologramKeyboard.KeyGap) / 10f;
            float keyboardHeight = 5 * keyRow - HologramKeyboard.KeyGap;

            // What to save, the name box with what it'll do to it, the keyboard, then Cancel and Save.
            float contentHeight = buttonHeight + gap + nameHeight + gap * 0.5f + textHeight * 1.4f + gap + keyboardHeight + gap + buttonHeight;
            m_SavePage = CreatePage("Save", "Save", width, contentHeight, out float top);

            string[] whatLabels = { "Coaster\n+ terrain", "Coaster\nonly", "Terrain\nonly" };
            // Three buttons share the width with two gaps between them: (0.53 - 0.03) / 3 ≈ 0.167
            // m each.
            float whatWidth = (width - gap * 2) / 3;
            for (int i = 0; i < whatLabels.Length; i++)
            {
                // A fresh copy is made on each pass, so every lambda keeps its own SaveWhat
                // instead of sharing the loop variable.
                var what = (SaveWhat)i;
                m_WhatButtons[i] = CreateButton(m_SavePage, whatLabels[i],
                    new Vector2(-width / 2 + whatWidth / 2 + i * (whatWidth + gap), top - buttonHeight / 2),
                    whatWidth, () => { m_SaveWhat = what; RefreshNameHint(); });
            }
            top -= buttonHeight + gap;

            // The name box is a button with no action. Both of its states use the active material,
            // so it always looks lit. It acts only as a text display.
            var name = HologramUI.CreateButton(m_SavePage, "Name", new Vector2(0, top - nameHeight / 2), new Vector2(width, nameHeight),
                textHeight * 1.3f, buttonLayer, activeTileMaterial, activeTileMaterial, null);
            name.text.alignment = TextAlignmentOptions.Left;
            m_NameText = name.text;
            top -= nameHeight + gap * 0.5f;

            m_NameHint = HologramUI.CreateText(m_SavePage, "Hint", new Vector2(-width / 2, top), new Vector2(width, textHeight * 1.4f),
                textHeight * 0.9f, TextAlignmentOptions.Left);
            m_NameHint.color = new Color(0.75f, 0.9f, 1);
            top -= textHeight * 1.4f + gap;

            // The keyboard caps the typed name at CoasterFiles.MaxNameLength.
            m_Keyboard = new HologramKeyboard(m_SavePage, top, width, textHeight, buttonLayer, tileMaterial, activeTileMaterial, CoasterFiles.MaxNameLength);
            // Each key press rechecks the hint and whether the Save button can be pressed.
            m_Keyboard.Changed += RefreshNameHint;
            // The keyboard's real height moves top down, so the last row of buttons sits under the
            // keys.
            top -= m_Keyboard.Height + gap;

            float halfWidth = (width - gap) / 2;
            // Cancel and Save share the row equally, with their centers placed a half width plus a
            // half gap either side of the middle.
            CreateButton(m_SavePage, "Cancel", new Vector2(-(halfWidth + gap) / 2, top - buttonHeight / 2), halfWidth, () => ShowPage(m_MainPage));
            m_SaveButton = CreateButton(m_SavePage, "Save", new Vector2((halfWidth + gap) / 2, top - buttonHeight / 2), halfWidth, Save);
        }

        void BuildLoadPage()
        {
            const float width = 0.53f;
            // Rows reuse the settings row height, with a tighter gap so six of them fit.
            float rowHeight = k_SettingsRow, rowGap = 0.006f;
            float infoHeight = textHeight * 1.6f;
            float contentHeight = k_LoadRows * (rowHeight + rowGap) + infoHeight + gap + buttonHeight;
            m_LoadPage = CreatePage("Load", "Load", width, contentHeight, out float top);

            for (int i = 0; i < k_LoadRows; i++)
            {
                // Copying the index keeps each row's Select call bound to its own row.
                int row = i;
                var button = HologramUI.CreateButton(m_LoadPage, "Save " + (i + 1), new Vector2(0, top - rowHeight / 2 - i * (rowHeight + rowGap)),
                    new Vector2(width, rowHeight), textHeight, buttonLayer, tileMaterial, activeTileMaterial, () => Select(row));
                button.text.alignment = TextAlignmentOptions.Left;
                // Rich text is on so that RefreshLoadPage can style the name and the details
                // differently.
                button.text.richText = true;
                m_LoadRowButtons.Add(button);
            }
            // Moves top below every row slot, used or not, so the layout stays the same when a
            // page has fewer saves.
            top -= k_LoadRows * (rowHeight + rowGap);

            m_LoadInfo = HologramUI.CreateText(m_LoadPage, "Info", new Vector2(-width / 2, top), new Vector2(width, infoHeight),
                textHeight * 0.9f, TextAlignmentOptions.Center);
            m_LoadInfo.color = new Color(0.75f, 0.9f, 1);
            top -= infoHeight + gap;

            const float backWidth = 0.17f, pageWidth = 0.08f, loadWidth = 0.17f;
            // Back, previous, next and Load run left to right, each one 1 cm after the last. 0.17
            // + 0.08 + 0.08 + 0.17 plus three gaps fills the 0.53 m width exactly.
            float x = -width / 2, y = top - buttonHeight / 2;
            CreateButton(m_LoadPage, "Back", new Vector2(x + backWidth / 2, y), backWidth, () => ShowPage(m_MainPage));
            x += backWidth + 0.01f;
            m_PrevButton = CreateButton(m_LoadPage, "<", new Vector2(x + pageWidth / 2, y), pageWidth, () => TurnPage(-1));
            x += pageWidth + 0.01f;
            m_NextButton = CreateButton(m_LoadPage, ">", new Vector2(x + pageWidth / 2, y), pageWidth, () => TurnPage(1));
            x += pageWidth + 0.01f;
            m_LoadButton = CreateButton(m_LoadPage, "Load", new Vector2(x + loadWidth / 2, y), loadWidth, LoadSelected);
        }

        // ---------- Save ----------

        void OpenSave()
        {
            // Start from the name you loaded, so saving again updates it instead of making a copy.
            m_Keyboard.Text = CoasterFiles.LastName;
            // Refreshed before the page is shown, so the hint and Save button already match the
            // loaded name.
            RefreshNameHint();
            ShowPage(m_SavePage);
        }

        void RefreshName()
        {
            // The cursor shows for the first half of each real second and hides for the second
            // half.
            bool blink = Mathf.Repeat(Time.unscaledTime, 1) < 0.5f;
            // A hidden cursor is drawn in a fully transparent color instead of being removed, so
            // the text keeps its width and does not shift while blinking.
            string text = m_Keyboard.Text + (blink ? "|" : "<color=#0000>|</color>");
            // The text is only assigned when it has changed, which is twice a second while the
            // text is unchanged.
            if (m_NameText.text != text) m_NameText.text = text;
        }

        /// <summary>
        /// Spaces at either end are ignored, so a name of only spaces counts as empty.
        /// </summary>
        string TypedName => m_Keyboard.Text.Trim();

        void RefreshNameHint()
        {
            // Marks the SaveWhat button that is currently chosen as active.
            for (int i = 0; i < m_WhatButtons.Length; i++) m_WhatButtons[i].Active = (int)m_SaveWhat == i;

            bool terrain = m_SaveWhat == SaveWhat.Terrain;
            string what = terrain ? "terrain" : "coaster";
            string name = TypedName;

            // Terrain that is missing or still default has nothing to save. This check is made
            // before the name is looked at.
            bool untouched = terrain && (CoasterTerrain.Active == null || CoasterTerrain.Active.IsDefault);
            // The checks run in order and stop at the first match. For example, a terrain save
            // with an empty name shows the untouched message if nothing was changed, and asks for
            // a name otherwise.
            if (untouched) m_NameHint.text = "The terrain is untouched, so there's nothing to save";
            else if (name.Length == 0) m_NameHint.text = "Type a name for your " + what;
            else if (terrain && CoasterFiles.IsBundled(name))
                m_NameHint.text = "\"" + name + "\" comes with the game, so it can't be replaced. Pick another name.";
            else if (CoasterFiles.TryFind(name, out var existing, terrain))
                m_NameHint.text = "Replaces your saved " + what + " \"" + existing.Name + "\"";
            else
                m_NameHint.text = "Saves as a new " + what;

            // Save is only pressable with a name, with terrain to save, and, for terrain, with a
            // name that is not one of the bundled terrains.
            m_SaveButton.Interactable = name.Length > 0 && !untouched && !(terrain && CoasterFiles.IsBundled(name));
        }

        void Save()
        {
            string name = TypedName;
            // Checked again here because the Save button's state is only updated when
            // RefreshNameHint runs.
            if (name.Length == 0 || builder == null) return;

            try
            {
                // Terrain-only writes a scenery file. The other two modes write the coaster and
                // pass scenery for the combined mode or null for coaster-only.
                if (m_SaveWhat == SaveWhat.Terrain)
                    CoasterFiles.WriteScenery(ScenerySave.Capture(CoasterTerrain.Active, name));
                else
                    CoasterFiles.Write(CoasterSave.Capture(builder, name), m_SaveWhat == SaveWhat.CoasterAndTerrain ? ScenerySave.Capture(CoasterTerrain.Active) : null);
                // LastName only changes after a write succeeds, so a failed save leaves the next
                // suggested name as it was.
                CoasterFiles.LastName = name;
                SetStatus("Saved \"" + name + "\"");
            }
            catch (System.Exception error)
            {
                // Keep the menu open, so the player can see why nothing happened and try again.
                Debug.LogException(error);
                SetStatus("Couldn't save: " + error.Message);
            }

            // Either way the view returns to the main page, where the status line shows what
            // happened.
            ShowPage(m_MainPage);
        }

        // ---------- Load ----------

        void OpenLoad()
        {
            // Takes a fresh list each time the page opens, then resets paging and clears the
            // selection.
            m_Saves = CoasterFiles.List();
            m_LoadPageIndex = 0;
            m_Selected = -1;
            RefreshLoadPage();
            ShowPage(m_LoadPage);
        }

        /// <summary>
        /// Rounds up, and is never less than one. 0 saves gives 1 page, 6 gives 1, 7 gives 2 and 13
        /// gives 3.
        /// </summary>
        int PageCount => Mathf.Max(1, (m_Saves.Count + k_LoadRows - 1) / k_LoadRows);

        void TurnPage(int step)
        {
            // Clamped to the valid pages. Turning the page also clears the selection, because the
            // picked row may no longer be shown.
            m_LoadPageIndex = Mathf.Clamp(m_LoadPageIndex + step, 0, PageCount - 1);
            m_Selected = -1;
            RefreshLoadPage();
        }

        void Select(int row)
        {
            // Converts the visible row into an index into m_Saves. For example, row 2 on page
            // index 1 is save 8.
            int index = m_LoadPageIndex * k_LoadRows + row;
            // A press past the end of the list keeps the current selection. Those rows are hidden
            // by RefreshLoadPage.
            if (index < m_Saves.Count) m_Selected = index;
            RefreshLoadPage();
        }

        void RefreshLoadPage()
        {
            for (int i = 0; i < k_LoadRows; i++)
            {
                int index = m_LoadPageIndex * k_LoadRows + i;
                var button = m_LoadRowButtons[i];
                bool used = index < m_Saves.Count;
                // Rows past the last save are hidden, so the last page can show fewer than six
                // rows.
                button.gameObject.SetActive(used);
                if (used)
                {
                    var entry = m_Saves[index];
                    // The name is shown bold and escaped, followed by smaller, tinted details.
                    button.Label = "<b>" + Escape(entry.Name) + "</b>  <size=80%><color=#BFE6FF>" + Describe(entry) + "</color></size>";
                    button.Active = index == m_Selected;
                }
            }

            if (m_Saves.Count == 0) m_LoadInfo.text = "Nothing saved yet";
            else if (m_Selected < 0) m_LoadInfo.text = "Pick a coaster or a terrain." + (PageCount > 1 ? "  (page " + (m_LoadPageIndex + 1) + " of " + PageCount + ")" : "");
            else
            {
                var entry = m_Saves[m_Selected];
                // Describes what loading will replace: terrain saves replace only the terrain, and
                // coaster saves replace the terrain as well when a scenery file exists beside
                // them.
                string what = entry.IsTerrain ? "Replaces the terrain; your coaster stays." :
                    (CoasterFiles.HasScenery(entry.path) ? "Replaces your coaster and the terrain." : "Replaces your coaster; the terrain stays.");
                m_LoadInfo.text = "Load \"" + Escape(entry.Name) + "\"? " + what;
            }

            // Previous and next are pressable only while there is a page in that direction, and
            // Load only with a selection.
            m_PrevButton.Interactable = m_LoadPageIndex > 0;
            m_NextButton.Interactable = m_LoadPageIndex < PageCount - 1;
            m_LoadButton.Interactable = m_Selected >= 0;
        }

        static string Describe(CoasterFiles.Entry entry)
        {
            var saved = entry.SavedTime;
            // Saves written before this was recorded have no time, so just leave it off.
            string when = saved == System.DateTime.MinValue ? "" : "  " + saved.ToLocalTime().ToString("d MMM HH:mm");
            // Bundled entries are checked first, so they never show a save time.
            if (entry.bundled) return "terrain, comes with the game";
            if (entry.IsTerrain) return "terrain" + when;

            var save = entry.save;
            // The piece count is the number of track anchors. Exactly one gives the singular word.
            int pieces = save.track.anchors.Count;
            // A type name that parses is shown as its display name in lower case. Anything else is
            // shown as stored.
            string type = System.Enum.TryParse(save.coasterType, out CoasterType t) ? CoasterTypes.Get(t).name.ToLower() : save.coasterType;
            string scenery = CoasterFiles.HasScenery(entry.path) ? " + terrain" : "";
            return pieces + (pieces == 1 ? " piece, " : " pieces, ") + type + scenery + when;
        }

        // Names are free text, so one could otherwise read as an instruction to TextMeshPro.
        static string Escape(string text) => text.Replace("<", "<noparse><</noparse>");

        void LoadSelected()
        {
            // Stale or missing selections and a missing builder all make this a no-op.
            if (m_Selected < 0 || m_Selected >= m_Saves.Count || builder == null) return;
            var entry = m_Saves[m_Selected];

            // Read both files before changing either, so a file that's gone bad leaves your world alone.
            string error = null;
            // Terrain entries skip reading a coaster, leaving coaster null and error unset.
            CoasterSave coaster = entry.IsTerrain ? null : CoasterFiles.Read(entry.path, out error);
            ScenerySave landscape = null;
            // Short-circuits: if the coaster read failed, the scenery read is skipped and error
            // keeps the coaster's message. Otherwise error comes from TryReadScenery.
            bool readOk = (entry.IsTerrain || coaster != null) && CoasterFiles.TryReadScenery(entry.path, out landscape, out error);
            if (!readOk)
            {
                SetStatus("Couldn't load \"" + entry.Name + "\": " + error);
                ShowPage(m_MainPage);
                return;
            }

            try
            {
                // The coaster is applied first, then the landscape if one was read. The
                // null-conditional call skips the coaster for terrain entries.
                coaster?.Apply(builder);
                if (landscape != null) ScenerySave.Apply(landscape, CoasterTerrain.Active);
                SetStatus("Loaded \"" + entry.Name + "\"");
                // Remembered so the next OpenSave starts from the loaded name.
                CoasterFiles.LastName = entry.Name;
                // On success the menu closes and play resumes. The next Open clears the status
                // line.
                Close();
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
                SetStatus("Couldn't load \"" + entry.Name + "\": " + exception.Message);
                // On failure the menu stays open on the main page, with the exception message in
                // the status line.
                ShowPage(m_MainPage);
            }
        }

        // ---------- Settings ----------

        const float k_SettingsWidth = 0.66f;
        /// <summary>
        /// Shared by settings rows and the load page's list rows.
        /// </summary>
        const float k_SettingsRow = 0.055f;
        const float k_SettingsLabelWidth = 0.22f;
        /// <summary>
        /// Room is made for three rows on every tab, so the hint and Back button sit at the same
        /// height whichever tab is shown.
        /// </summary>
        const int k_SettingsRows = 3;

        readonly List<Transform> m_SettingsTabs = new List<Transform>();
        readonly List<HologramUI.Button> m_SettingsTabButtons = new List<HologramUI.Button>();
        /// <summary>
        /// Each row adds a callback here that rereads its setting and updates its buttons.
        /// RefreshSettings runs all of them, including those on hidden tabs.
        /// </summary>
        readonly List<System.Action> m_SettingsRefreshers = new List<System.Action>();
        Transform m_SettingsPage;
        /// <summary>
        /// Remembered between openings, so Settings reopens on the last tab used.
        /// </summary>
        int m_SettingsTab;

        void BuildSettingsPage()
        {
            string[] tabs = { "Accessibility", "Controls", "Audio", "Advanced" };
            // Room for about three lines and a half of hint text.
            float hintHeight = textHeight * 0.85f * 3.6f;
            float contentHeight = buttonHeight + gap + k_SettingsRows * (k_SettingsRow + gap) + hintHeight + gap + buttonHeight;
            m_SettingsPage = CreatePage("Settings", "Settings", k_SettingsWidth, contentHeight, out float top);

            const float tabGap = 0.01f;
            // Four tabs share 0.66 m with three 1 cm gaps, so each is 0.1575 m wide.
            float tabWidth = (k_SettingsWidth - tabGap * (tabs.Length - 1)) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                int index = i;
                float x = -k_SettingsWidth / 2 + tabWidth / 2 + i * (tabWidth + tabGap);
                var tab = HologramUI.CreateButton(m_SettingsPage, tabs[i], new Vector2(x, top - buttonHeight / 2), new Vector2(tabWidth, buttonHeight),
                    textHeight * 0.9f, buttonLayer, tileMaterial, activeTileMaterial, () => ShowSettingsTab(index));
                tab.Label = tabs[i];
                m_SettingsTabButtons.Add(tab);

                // Each tab owns an empty panel under the page. Its rows and hint are added to that
                // panel, and ShowSettingsTab switches panels on and off.
                var panel = new GameObject(tabs[i]).transform;
                panel.gameObject.layer = gameObject.layer;
                panel.SetParent(m_SettingsPage, false);
                m_SettingsTabs.Add(panel);
            }
            top -= buttonHeight + gap;

            // Where each tab's hint starts, below its rows.
            float hintTop = top - k_SettingsRows * (k_SettingsRow + gap);

            var page = m_SettingsTabs[0];
            AddChoiceRow(page, 0, top, "Ride vignette", GameSettings.RideVignetteLevels, () => GameSettings.RideVignette, v => GameSettings.RideVignette = v);
            // On/off settings are shown as two-choice rows, with the button index mapped to and
            // from the bool.
            AddChoiceRow(page, 1, top, "Moving vignette", new[] { "Off", "On" }, () => GameSettings.MoveVignette ? 1 : 0, v => GameSettings.MoveVignette = v == 1);
            AddHint(page, hintTop, hintHeight, "Vignettes darken the edges of your view to ease motion sickness. The ride vignette grows stronger on drops, hills and tight turns. The moving vignette shows while you move or turn with the sticks.");

            page = m_SettingsTabs[1];
            // The button index is cast directly to TurnStyle, so the order of these labels must
            // match that enum.
            AddChoiceRow(page, 0, top, "Turning", new[] { "Snap 30°", "Snap 45°", "Snap 90°", "Smooth" }, () => (int)GameSettings.Turn, v => GameSettings.Turn = (TurnStyle)v);
            AddHint(page, hintTop, hintHeight, "How the right stick turns you. Snap turns jump a set angle at a time, which most people find more comfortable. Smooth turning turns you steadily while the stick is held.");

            page = m_SettingsTabs[2];
            // Volumes are stored in steps. Each press changes one step, shown times ten as a
            // percentage, so 7 reads as 70%. The minus button turns off at zero and the plus
            // button at MaxVolume.
            AddStepperRow(page, 0, top, "Music", () => (GameSettings.MusicVolume * 10) + "%",
                () => GameSettings.MusicVolume > 0, () => GameSettings.MusicVolume--,
                () => GameSettings.MusicVolume < GameSettings.MaxVolume, () => GameSettings.MusicVolume++);
            AddStepperRow(page, 1, top, "Sound effects", () => (GameSettings.SfxVolume * 10) + "%",
                () => GameSettings.SfxVolume > 0, () => GameSettings.SfxVolume--,
                () => GameSettings.SfxVolume < GameSettings.MaxVolume, () => GameSettings.SfxVolume++);
            AddHint(page, hintTop, hintHeight, "Sound effects are the train, the wind, the brakes and the launches.\nNow playing: \"For The Future\" by tinroof_tunes.");

            page = m_SettingsTabs[3];
            // Here On is index 0, the reverse of the vignette row, so both the getter and the
            // setter map accordingly.
            AddChoiceRow(page, 0, top, "Track limits", new[] { "On", "Off" }, () => GameSettings.TrackLimits ? 0 : 1, v => GameSettings.TrackLimits = v == 0);
            AddChoiceRow(page, 1, top, "Track smoothing", new[] { "On", "Off" },
                () => builder == null || builder.Smoothing ? 0 : 1,
                v => { if (builder != null) builder.SetSmoothing(v == 0); RefreshSettings(); });
            AddActionRow(page, 2, top, "All settings", "Reset to defaults", () => { GameSettings.ResetAll(); SetStatus("Settings reset to defaults"); });
            AddHint(page, hintTop, hintHeight, "Track limits off: any piece can bend any way, and wooden coasters can be as steep, banked or inverted as steel. Turning them back on reshapes track that breaks them. Smoothing evens out the bends and banking across the arrows, for smoother forces. It's saved with each coaster.");

            float backWidth = 0.2f;
            // The Back button goes under the hint, aligned left, using the same spacing on every
            // tab.
            CreateButton(m_SettingsPage, "Back", new Vector2(-k_SettingsWidth / 2 + backWidth / 2, hintTop - hintHeight - gap - buttonHeight / 2),
                backWidth, () => ShowPage(m_MainPage));

            // After this, any change to GameSettings redraws every row. OnDestroy unsubscribes.
            GameSettings.Changed += RefreshSettings;
        }

        void OpenSettings()
        {
            ShowSettingsTab(m_SettingsTab);
            ShowPage(m_SettingsPage);
        }

        void ShowSettingsTab(int index)
        {
            // Stored so OpenSettings can come back to this tab. The tab's button is lit, and every
            // other panel and button is switched off.
            m_SettingsTab = index;
            for (int i = 0; i < m_SettingsTabs.Count; i++)
            {
                m_SettingsTabs[i].gameObject.SetActive(i == index);
                m_SettingsTabButtons[i].Active = i == index;
            }
            // Rows are refreshed as their tab appears, so they show the current values even if no
            // Changed event fired.
            RefreshSettings();
        }

        void RefreshSettings()
        {
            foreach (var refresh in m_SettingsRefreshers) refresh();
        }

        /// <summary>
        /// Rows stack down from rowsTop, each one row height plus a gap apart. For example, row 1
        /// is centered at rowsTop - 0.0275 - 0.07.
        /// </summary>
        float SettingsRowCenter(int row, float rowsTop) => rowsTop - k_SettingsRow / 2 - row * (k_SettingsRow + gap);

        void AddRowLabel(Transform page, string label, float center)
        {
            // The label starts at the page's left edge and is 0.22 m wide. Controls start 1 cm
            // past it.
            var text = HologramUI.CreateText(page, label, new Vector2(-k_SettingsWidth / 2, center + k_SettingsRow / 2),
                new Vector2(k_SettingsLabelWidth, k_SettingsRow), textHeight, TextAlignmentOptions.Left);
            text.text = label;
        }

        void AddChoiceRow(Transform page, int row, float rowsTop, string label, string[] options, System.Func<int> get, System.Action<int> set)
        {
            float center = SettingsRowCenter(row, rowsTop);
            AddRowLabel(page, label, center);

            float left = -k_SettingsWidth / 2 + k_SettingsLabelWidth + 0.01f;
            // The options share what is left of the width after the label, with 8 mm between them.
            // With four options that gives (0.66 - 0.22 - 0.024) / 4 = 0.104 m each.
            float width = (k_SettingsWidth - k_SettingsLabelWidth - 0.008f * (options.Length - 1)) / options.Length;
            var buttons = new HologramUI.Button[options.Length];
            for (int i = 0; i < options.Length; i++)
            {
                int value = i;
                buttons[i] = HologramUI.CreateButton(page, label + " " + options[i], new Vector2(left + width / 2 + i * (width + 0.008f), center),
                    new Vector2(width, k_SettingsRow), textHeight * 0.9f, buttonLayer, tileMaterial, activeTileMaterial, () => set(value));
                buttons[i].Label = options[i];
            }

            m_SettingsRefreshers.Add(() =>
            {
                int value = get();
                // Lights the button whose index equals get(). A value outside the range leaves
                // every button unlit.
                for (int i = 0; i < buttons.Length; i++) buttons[i].Active = i == value;
            });
        }

        void AddStepperRow(Transform page, int row, float rowsTop, string label, System.Func<string> value,
            System.Func<bool> canDown, System.Action down, System.Func<bool> canUp, System.Action up)
        {
            float center = SettingsRowCenter(row, rowsTop);
            AddRowLabel(page, label, center);

            float left = -k_SettingsWidth / 2 + k_SettingsLabelWidth + 0.01f;
            // From the left, the layout is the minus button (0.08 m), the value text (0.12 m) and
            // the plus button (0.08 m), each one starting where the last ends.
            var minus = HologramUI.CreateButton(page, label + " Down", new Vector2(left + 0.04f, center), new Vector2(0.08f, k_SettingsRow),
                textHeight * 1.2f, buttonLayer, tileMaterial, activeTileMaterial, down);
            minus.Label = "-";

            var text = HologramUI.CreateText(page, label + " Value", new Vector2(left + 0.08f, center + k_SettingsRow / 2),
                new Vector2(0.12f, k_SettingsRow), textHeight, TextAlignmentOptions.Center);

            var plus = HologramUI.CreateButton(page, label + " Up", new Vector2(left + 0.24f, center), new Vector2(0.08f, k_SettingsRow),
                textHeight * 1.2f, buttonLayer, tileMaterial, activeTileMaterial, up);
            plus.Label = "+";

            m_SettingsRefreshers.Add(() =>
            {
                text.text = value();
                // Buttons are greyed out at the limits, following the canDown and canUp checks.
                minus.Interactable = canDown();
                plus.Interactable = canUp();
            });
        }

        void AddActionRow(Transform page, int row, float rowsTop, string label, string action, System.Action pressed)
        {
            float center = SettingsRowCenter(row, rowsTop);
            AddRowLabel(page, label, center);

            float left = -k_SettingsWidth / 2 + k_SettingsLabelWidth + 0.01f;
            float width = 0.24f;
            // A single fixed-width button. It does not add a refresher, because it shows no value.
            var button = HologramUI.CreateButton(page, label + " " + action, new Vector2(left + width / 2, center), new Vector2(width, k_SettingsRow),
                textHeight * 0.9f, buttonLayer, tileMaterial, activeTileMaterial, pressed);
            button.Label = action;
        }

        void AddHint(Transform page, float top, float height, string hint)
        {
            var text = HologramUI.CreateText(page, "Hint", new Vector2(-k_SettingsWidth / 2, top), new Vector2(k_SettingsWidth, height),
                textHeight * 0.85f, TextAlignmentOptions.TopLeft);
            // Wrapping is turned on so long hints flow onto further lines within the page width,
            // starting from the top left.
            text.textWrappingMode = TextWrappingModes.Normal;
            text.color = new Color(0.75f, 0.9f, 1);
            text.text = hint;
        }
    }
}
