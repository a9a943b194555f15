/*
 * Builds and drives an emote wheel for one character, placed under that character's UI. It shows
 * the entries of one category in pie wedges, one page of `slots` entries at a time, and the aim
 * picks a wedge or, inside the centre dead zone, the stop option. For finds or creates the
 * component. Open sizes and builds the widgets, picks the starting category and locks the
 * character's input; Update then polls input every frame, and Close restores the saved lock. Each
 * state change ends in Refresh, which redraws everything from Category, Page, Hovered and Entries.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TooManyEmotes
{
    // The emote wheel, built in code rather than from a prefab.
    public class RadialMenu : MonoBehaviour
    {
        public string Category { get; private set; } = MenuCatalog.AllTab;
        public List<string> Tabs { get; private set; } = new List<string>();
        public int Page { get; private set; }
        public int Hovered { get; private set; } = -1;
        public List<MenuEntry> Entries { get; private set; } = new List<MenuEntry>();
        /// <summary>
        /// Ceiling division with a floor of 1, so an empty list still has one page; 20 entries over
        /// 8 slots give (20 + 7) / 8 = 3 pages. slots is only assigned in Open.
        /// </summary>
        public int PageCount => System.Math.Max(1, (Entries.Count + slots - 1) / slots);
        /// <summary>
        /// Maps the wedge on the current page to the flat list, e.g. Page 2, 8 slots, Hovered 3
        /// gives index 19. It is null with no hover or for an empty wedge on the last page.
        /// </summary>
        public MenuEntry HoveredEntry => Hovered < 0 || Page * slots + Hovered >= Entries.Count
            ? null : Entries[Page * slots + Hovered];

        // The last category used survives closing the wheel.
        static string lastCategory = MenuCatalog.AllTab;

        /// <summary>
        /// Inner edge of the label band as a fraction of the outer radius; it also scales the
        /// preview disc, the name offset and how far the cursor dot can travel.
        /// </summary>
        const float InnerRatio = 0.5f;
        /// <summary>
        /// Seconds of unscaled time; a release sooner than this, with nothing hovered, counts as a
        /// tap.
        /// </summary>
        const float TapTime = 0.25f;
        /// <summary>
        /// Checked in SetAim against every aim, mouse or stick.
        /// </summary>
        const float MouseDeadZone = 0.35f;
        /// <summary>
        /// Checked before a stick aim is normalized, so a resting stick leaves the previous hover
        /// in place.
        /// </summary>
        const float StickDeadZone = 0.5f;

        /// <summary>
        /// Generated once by EnsureSprites and shared by every wheel.
        /// </summary>
        static Sprite ringSprite, diskSprite, dotSprite;

        Character character;
        int playerID;
        RectTransform root;
        Image highlight, cursorDot;
        Text tabsText, titleText, nameText, hintText;
        Image previewDisk, nameBack;
        RawImage previewImage;
        /// <summary>
        /// One label per slot, filled by Build; an empty list means nothing is built yet, which
        /// Refresh checks.
        /// </summary>
        readonly List<Text> labels = new List<Text>();
        readonly List<Image> separators = new List<Image>();
        float radius;
        EmotePreview preview;

        internal EmotePreview Preview => preview;
        public bool PreviewShown { get; private set; }
        /// <summary>
        /// Clamped to 6..16 on each Open.
        /// </summary>
        int slots;
        /// <summary>
        /// When true, the wheel stays open after the open button is released and waits for confirm
        /// or cancel.
        /// </summary>
        bool sticky;
        float openedAt;
        /// <summary>
        /// Mouse position accumulated inside the unit disc, reset to the centre on Open.
        /// </summary>
        Vector2 mouseCursor;
        /// <summary>
        /// InputLocked as it was before opening, restored on close so a character that was already
        /// locked stays locked.
        /// </summary>
        bool savedInputLocked;
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Returns the wheel under the character's UI, including an inactive one, or creates it
        /// there; returns null when the character has no UI.
        /// </summary>
        public static RadialMenu For(Character character)
        {
            var ui = character.CharacterUI;
            if (ui == null) return null;

            var menu = ui.GetComponentInChildren<RadialMenu>(true);
            if (menu == null)
            {
                // Created with a RectTransform because Awake casts transform to one.
                var go = new GameObject("TooManyEmotes_RadialMenu", typeof(RectTransform));
                go.transform.SetParent(ui.transform, false);
                menu = go.AddComponent<RadialMenu>();
                menu.character = character;
            }
            return menu;
        }

        /// <summary>
        /// Centre anchors and pivot make every child position an offset from the wheel's centre.
        /// Starting inactive keeps Update from running until Open activates the object.
        /// </summary>
        void Awake()
        {
            root = (RectTransform)transform;
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            gameObject.SetActive(false);
        }

        void Update()
        {
            if (!IsOpen) return;
            // Closes without playing anything if the character is gone or dead, or if its UI has a
            // menu focused.
            if (character == null || character.IsDead || character.CharacterUI.IsMenuFocused)
            {
                Close();
                return;
            }

            if (PreviewShown) preview.Update();

            UpdateAim();

            int step = MenuInput.PageStep(playerID);
            if (step != 0) SetPage(Page + step);

            // Steps to the next tab and wraps: with 3 tabs, index 2 goes to 0. If Category is not
            // in Tabs, IndexOf gives -1 and this lands on the first tab.
            if (MenuInput.NextCategory(playerID)) SetCategory(Tabs[(Tabs.IndexOf(Category) + 1) % Tabs.Count]);

            if (MenuInput.ToggleFavorite(playerID) && HoveredEntry != null)
            {
                Favorites.Toggle(HoveredEntry.Key);
                // Unfavoriting in the favorites tab removes the entry, so the list is reloaded on
                // the same page; SetPage wraps it if the page count shrank.
                if (Category == MenuCatalog.FavoritesTab) SetCategory(Category, keepPage: true);
                Refresh();
            }

            // In sticky mode, confirm or a second press of the open button plays the hovered entry
            // (or stops on none), while cancel only closes.
            if (sticky)
            {
                if (MenuInput.Confirm(playerID) || MenuInput.OpenDown(playerID))
                {
                    ConfirmAndClose();
                }
                else if (MenuInput.Cancel(playerID))
                {
                    Close();
                }
            }
            else if (!MenuInput.OpenHeld(playerID))
            {
                // A quick tap leaves the wheel open for mouse selection.
                if (Time.unscaledTime - openedAt < TapTime && HoveredEntry == null)
                {
                    // Returning here keeps this release from also being taken as a confirm; from
                    // the next frame the sticky branch handles input.
                    sticky = true;
                    return;
                }
                // Releasing after a hold plays the hovered entry; with no hover, ConfirmAndClose
                // stops the current emote.
                ConfirmAndClose();
            }
        }

        /// <summary>
        /// Does nothing if already open or without a character. The order matters: slots must be
        /// set before Build and SetCategory, which divide by it, and Build must come before the
        /// preview setup that uses previewDisk, previewImage and nameText.
        /// </summary>
        public void Open(bool sticky = false)
        {
            if (IsOpen || character == null) return;

            playerID = character.OwnerPlayerSys.PlayerID;
            slots = Mathf.Clamp(Plugin.SlotsPerPage.Value, 6, 16);
            Build();

            IsOpen = true;
            this.sticky = sticky;
            openedAt = Time.unscaledTime;
            mouseCursor = Vector2.zero;
            Hovered = -1;

            if (preview == null) preview = new EmotePreview(playerID);
            // The preview is shown only when enabled in config and Begin reports success.
            PreviewShown = Plugin.ShowPreview.Value && preview.Begin(character);
            previewDisk.gameObject.SetActive(PreviewShown);
            previewImage.texture = preview.Texture;
            // With the preview shown, the name sits low on the disc under the model; otherwise it
            // is centred.
            nameText.rectTransform.anchoredPosition = PreviewShown
                ? new Vector2(0f, -radius * InnerRatio * 0.6f) : Vector2.zero;

            Tabs = MenuCatalog.Tabs(character);
            // Falls back to the all tab when the last category is no longer offered, or when it is
            // the favorites tab and there are no favorites.
            string start = !Tabs.Contains(lastCategory) || lastCategory == MenuCatalog.FavoritesTab && Favorites.Keys.Count == 0 ? MenuCatalog.AllTab : lastCategory;
            // keepPage only keeps Page if start equals the current Category, i.e. reopening on the
            // same tab.
            SetCategory(start, keepPage: true);

            // Saved before locking so Close can restore the earlier value.
            savedInputLocked = character.CharacterControl.InputLocked;
            character.CharacterControl.InputLocked = true;
            MenuInput.SetOpen(playerID, true);

            gameObject.SetActive(true);
            // Drawn above the other children of the character UI.
            transform.SetAsLastSibling();
            Refresh();
        }

        /// <summary>
        /// Only undoes the open state and neither plays nor stops an emote. IsOpen is cleared
        /// first, so the OnDisable raised by SetActive(false) sees the wheel as closed and does not
        /// close it again.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;

            MenuInput.SetOpen(playerID, false);
            if (character != null) character.CharacterControl.InputLocked = savedInputLocked;

            gameObject.SetActive(false);
            preview?.End();
            PreviewShown = false;
        }

        void LateUpdate()
        {
            if (IsOpen && PreviewShown) preview.LateUpdate();
        }

        /// <summary>
        /// The hovered entry is read first, then the wheel closes and input is restored, and only
        /// then is the emote played or stopped.
        /// </summary>
        public void ConfirmAndClose()
        {
            if (!IsOpen) return;
            var entry = HoveredEntry;
            Close();

            // No entry means the centre or an empty wedge, which stops every emote.
            if (entry == null)
            {
                if (Plugin.Verbose) Plugin.Log.LogMessage($"[RadialMenu] player {playerID} stops the current emote");
                EmoteController.For(character).StopAll();
                return;
            }
            if (Plugin.Verbose) Plugin.Log.LogMessage($"[RadialMenu] player {playerID} plays {entry.Key}");
            EmoteController.For(character).PlayEntry(entry);
        }

        /// <summary>
        /// Records the category for the next Open and reloads Entries. The page is kept only when
        /// keepPage is set and the category is unchanged; otherwise it resets to 0.
        /// </summary>
        public void SetCategory(string category, bool keepPage = false)
        {
            int page = keepPage && category == Category ? Page : 0;

            Category = category;
            lastCategory = category;
            Entries = MenuCatalog.Entries(category, character);
            SetPage(page);
        }

        /// <summary>
        /// Wraps in both directions: with 3 pages, -1 gives ((-1 % 3) + 3) % 3 = 2 and 3 gives 0.
        /// </summary>
        public void SetPage(int page)
        {
            int n = PageCount;
            Page = (page % n + n) % n;
            Refresh();
        }

        // Aim is -1..1 with y up. A dead zone at the centre is what picks "stop".
        public void SetAim(Vector2 aim)
        {
            // Inside the dead zone, or on a wedge without an entry, Hovered is -1, which reads as
            // stop.
            Hovered = aim.magnitude < MouseDeadZone ? -1 : SlotAt(aim);
            if (Hovered >= 0 && HoveredEntry == null) Hovered = -1;

            // The dot moves within 80% of the inner radius, inside the band.
            cursorDot.rectTransform.anchoredPosition = Vector2.ClampMagnitude(aim, 1f) * radius * InnerRatio * 0.8f;
            Refresh();
        }

        void UpdateAim()
        {
            Vector2 aim = MenuInput.Aim(playerID);

            if (MenuInput.IsGamepad(playerID))
            {
                // A normalized stick aim has magnitude 1, so only its direction picks the wedge.
                if (aim.magnitude >= StickDeadZone) SetAim(aim.normalized);
                return;
            }

            // Mouse input is deltas. Accumulate them so that the centre is the
            // resting point.
            if (aim == Vector2.zero) return;
            // Sensitivity-scaled deltas move a virtual cursor that is clamped to the unit disc.
            mouseCursor = Vector2.ClampMagnitude(mouseCursor + aim * MenuInput.MouseSensitivity.Value, 1f);
            SetAim(mouseCursor);
        }

        /// <summary>
        /// Atan2(x, y) measures degrees clockwise from straight up, and adding half a wedge centres
        /// slot 0 on the top. With 8 slots (45 degrees each), right (1, 0) gives 90 + 22.5 = 112.5,
        /// /45 = 2.5, so slot 2; up-left gives -45 + 22.5 = -22.5, repeated to 337.5, so slot 7.
        /// </summary>
        int SlotAt(Vector2 aim)
        {
            float angle = Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg;
            float width = 360f / slots;
            return Mathf.FloorToInt(Mathf.Repeat(angle + width / 2f, 360f) / width) % slots;
        }

        /// <summary>
        /// Centre of a slot in degrees clockwise from the top.
        /// </summary>
        static float SlotAngle(int slot, int slots) => slot * 360f / slots;

        /// <summary>
        /// Skipped until Build has made the labels. Hovered labels are white, favorites gold and
        /// the rest grey.
        /// </summary>
        void Refresh()
        {
            if (labels.Count == 0) return;

            for (int i = 0; i < slots; i++)
            {
                int index = Page * slots + i;
                var entry = index < Entries.Count ? Entries[index] : null;
                labels[i].text = entry?.Label ?? "";

                bool favorite = entry != null && Favorites.Contains(entry.Key);
                labels[i].color = i == Hovered ? Color.white
                    : favorite ? new Color(1f, 0.82f, 0.4f)
                    : new Color(0.85f, 0.85f, 0.85f);
            }

            highlight.enabled = Hovered >= 0;
            // The fill covers one wedge clockwise from the top, and a positive z rotation turns it
            // counterclockwise, so this centres the wedge on the slot. With 8 slots and Hovered 2,
            // 22.5 - 90 = -67.5 moves the fill to 67.5..112.5 degrees, centred on the right.
            if (Hovered >= 0) highlight.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f / slots - SlotAngle(Hovered, slots));

            tabsText.text = CategoryTabs();
            titleText.text = $"page {Page + 1}/{PageCount}";

            var hovered = HoveredEntry;
            if (PreviewShown) preview.Show(hovered, character);
            // Asks the character's EmoteController, if it has one, whether an emote is active.
            bool playing = character != null && character.GetComponent<EmoteController>()?.EmoteActive == true;

            // The hovered entry wins; otherwise it shows Stop if an emote is playing, then an
            // empty-list message, then nothing.
            nameText.text = hovered != null
                ? hovered.Label + (Favorites.Contains(hovered.Key) ? " *" : "")
                : playing ? "<color=#c0c0c0>Stop</color>"
                : Entries.Count == 0 ? (Category == MenuCatalog.FavoritesTab ? "No favorites yet" : "Nothing here")
                : "";

            hintText.text = MenuInput.IsGamepad(playerID)
                ? "Stick: choose   center: stop\nPage / Category / Favorite: see Controls"
                : "Wheel: page   " + MenuInput.NextCategoryKeyName + ": category\n" + MenuInput.FavoriteKeyName + ": favorite   center: stop";
        }

        /// <summary>
        /// Joins all tabs, with the current one bold and gold and the others grey.
        /// </summary>
        string CategoryTabs() => string.Join("  ·  ", Tabs.Select(t =>
            t == Category ? "<b><color=#ffd27a>" + t + "</color></b>" : "<color=#9a9a9a>" + t + "</color>"));

        /// <summary>
        /// The radius is 37% of the parent's shorter side, at least 170. It rebuilds only when the
        /// slot count or radius changed, so reopening at the same size reuses the widgets.
        /// </summary>
        void Build()
        {
            var uiRoot = (RectTransform)root.parent;
            float size = Mathf.Min(uiRoot.rect.width, uiRoot.rect.height);
            float wanted = Mathf.Max(170f, size * 0.37f);
            if (labels.Count == slots && Mathf.Approximately(wanted, radius)) return;

            radius = wanted;
            // Every child is destroyed and recreated, so all widget fields are reassigned below.
            foreach (Transform child in root) Destroy(child.gameObject);
            labels.Clear();
            separators.Clear();
            EnsureSprites();
            root.sizeDelta = new Vector2(radius * 2f, radius * 2f);

            var font = FindFont();

            // Backing dim, outer ring, then the highlight underneath the labels.
            NewImage("Ring", diskSprite, new Color(0f, 0f, 0f, 0.35f), radius * 2f);
            NewImage("Band", ringSprite, new Color(0.06f, 0.06f, 0.07f, 0.8f), radius * 2f);
            // A radial fill covering one wedge; Refresh rotates it onto the hovered slot.
            highlight = NewImage("Highlight", ringSprite, new Color(0.85f, 0.62f, 0.25f, 0.6f), radius * 2f);
            highlight.type = Image.Type.Filled;
            highlight.fillMethod = Image.FillMethod.Radial360;
            highlight.fillOrigin = (int)Image.Origin360.Top;
            highlight.fillClockwise = true;
            highlight.fillAmount = 1f / slots;

            float inner = radius * InnerRatio;
            // Midway across the band: a radius of 200 gives inner 100 and labels at 150.
            float labelRadius = (radius + inner) / 2f;

            // The wedge boundaries run between the labels.
            for (int i = 0; i < slots; i++)
            {
                // Offset by half a wedge so separators fall between labels.
                float a = (SlotAngle(i, slots) + 180f / slots) * Mathf.Deg2Rad;
                var line = NewImage("Separator" + i, null, new Color(1f, 1f, 1f, 0.15f), 0f);
                line.rectTransform.sizeDelta = new Vector2(2f, inner);
                line.rectTransform.anchoredPosition = new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * labelRadius;
                // Rotated so the line's length points along the radius.
                line.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -a * Mathf.Rad2Deg);
                separators.Add(line);

                // Fit inside its own wedge horizontally and the band vertically, so
                // a long label shrinks instead of running into the next one.
                float ang = SlotAngle(i, slots) * Mathf.Deg2Rad;
                var label = NewText("Label" + i, font, 18, 11);
                // Chord of one wedge at the label radius: at 150 with 8 slots, 2 * 150 *
                // sin(22.5°) ≈ 114.8, so the width is min(105, 105.6) = 105 when inner is 100.
                float wedge = 2f * labelRadius * Mathf.Sin(Mathf.PI / slots);
                label.rectTransform.sizeDelta = new Vector2(Mathf.Min(inner * 1.05f, wedge * 0.92f), inner * 0.62f);
                label.rectTransform.anchoredPosition = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * labelRadius;
                labels.Add(label);
            }

            // The model and its name. The model is rendered into this texture.
            float discSize = inner;
            // Tab strip placed just above the outer ring.
            tabsText = NewText("Tabs", font, 18, 10);
            tabsText.rectTransform.sizeDelta = new Vector2(radius * 2.8f, 34f);
            tabsText.rectTransform.anchoredPosition = new Vector2(0f, radius + 24f);

            // The preview disc is 1.9 times the inner radius, and its mask clips the square render
            // texture and name backing to the circle.
            previewDisk = NewImage("Preview", diskSprite, new Color(0.075f, 0.065f, 0.055f, 1f), discSize * 1.9f);
            previewDisk.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            var surface = new GameObject("Texture", typeof(RectTransform));
            surface.transform.SetParent(previewDisk.transform, false);
            previewImage = surface.AddComponent<RawImage>();
            previewImage.raycastTarget = false;
            previewImage.rectTransform.sizeDelta = new Vector2(discSize * 1.9f, discSize * 1.9f);

            nameBack = NewImage("NameBack", null, new Color(0f, 0f, 0f, 0.5f), 0f);
            // Reparented under the disc so the mask clips the backing to the disc's lower part.
            nameBack.rectTransform.SetParent(previewDisk.transform, false);
            nameBack.rectTransform.sizeDelta = new Vector2(discSize * 1.9f, discSize * 0.44f);
            nameBack.rectTransform.anchoredPosition = new Vector2(0f, -discSize * 0.66f);

            // A child of the root, not of the disc; Open sets its position.
            nameText = NewText("Name", font, 22, 12);
            nameText.rectTransform.sizeDelta = new Vector2(discSize * 1.45f, discSize * 0.34f);
            nameText.fontStyle = FontStyle.Bold;

            titleText = NewText("Title", font, 15, 10);
            titleText.rectTransform.sizeDelta = new Vector2(radius * 1.2f, 24f);
            titleText.rectTransform.anchoredPosition = new Vector2(0f, -radius - 18f);
            titleText.color = new Color(0.75f, 0.75f, 0.75f);

            hintText = NewText("Hint", font, 13, 9);
            hintText.rectTransform.sizeDelta = new Vector2(radius * 2.4f, 36f);
            hintText.rectTransform.anchoredPosition = new Vector2(0f, -radius - 48f);
            hintText.color = new Color(0.65f, 0.65f, 0.65f);

            // The pointer.
            cursorDot = NewImage("Cursor", dotSprite, new Color(1f, 0.85f, 0.5f, 0.9f), 12f);
        }

        /// <summary>
        /// A size of 0 leaves sizing to the caller. With raycasting off, the wheel never captures
        /// pointer events.
        /// </summary>
        Image NewImage(string name, Sprite sprite, Color color, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root, false);
            var image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            image.rectTransform.sizeDelta = new Vector2(size, size);
            return image;
        }

        /// <summary>
        /// Best fit shrinks text between minSize and maxSize to fit its rect, and the shadow keeps
        /// it readable over the model.
        /// </summary>
        Text NewText(string name, Font font, int maxSize, int minSize)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root, false);
            var text = go.AddComponent<Text>();
            text.font = font;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMaxSize = maxSize;
            text.resizeTextMinSize = minSize;
            text.raycastTarget = false;

            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        /// <summary>
        /// Reuses the first font found on the character's UI texts and otherwise falls back to the
        /// built-in Arial.
        /// </summary>
        Font FindFont()
        {
            var existing = character.CharacterUI.GetComponentsInChildren<Text>(true).FirstOrDefault(t => t.font != null);
            return existing != null ? existing.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        // Drawn with feathered edges so the ring stays smooth.
        static void EnsureSprites()
        {
            // Sprites are made once; later calls return here.
            if (ringSprite != null) return;
            ringSprite = Circle(256, inner: 0.5f);
            diskSprite = Circle(256, inner: 0f);
            dotSprite = Circle(32, inner: 0f);
        }

        /// <summary>
        /// Alpha is 1 inside the circle and fades to 0 across about 1.5 pixels at the edge; with
        /// inner above 0 it also fades out inside that fraction of the radius, making a ring. At
        /// size 256 the centre is 128 and the feather is 1.5 / 128 ≈ 0.0117 of the radius.
        /// </summary>
        static Sprite Circle(int size, float inner)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[size * size];
            float center = size / 2f;
            float feather = 1.5f / center;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance of the pixel centre from the texture centre, where 1 is the edge.
                    float r = new Vector2(x + 0.5f - center, y + 0.5f - center).magnitude / center;
                    float alpha = Mathf.Clamp01((1f - r) / feather);
                    if (inner > 0f) alpha = Mathf.Min(alpha, Mathf.Clamp01((r - inner) / feather));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Handles deactivation from outside, such as a parent being hidden, so input is still
        /// unlocked.
        /// </summary>
        void OnDisable()
        {
            if (IsOpen) Close();
        }

        /// <summary>
        /// Releases the preview, and if still open restores the open flag and input lock without
        /// touching the object being destroyed.
        /// </summary>
        void OnDestroy()
        {
            preview?.Destroy();
            if (!IsOpen) return;
            MenuInput.SetOpen(playerID, false);
            if (character != null) character.CharacterControl.InputLocked = savedInputLocked;
        }
    }
}
