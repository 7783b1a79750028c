/*
 * Adds an Ignition status panel to a HUD and keeps it in step with the body's
 * DALVEVIKTransformation. Attach creates the panel once per HUD and retargets or hides it; Build
 * lays out the rect children, anchored at the bottom-left; LateUpdate reads the form every frame.
 * The panel size, title and bonus line are re-laid out only when the earned rank or the lightning
 * state changes, and the label text is rewritten only when its string changes. The charge bar
 * shows one of three states: awakening, an active rank counting down, or charging toward the next
 * rank.
 */
using System;
using System.Linq;
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeZo.Survivors.DALVEVIK.Components {
    /// <summary>Ignition status panel overlaid on the loaded HUD.</summary>
    internal sealed class DALVEVIKIgnitionHud : MonoBehaviour {
        private static readonly Color Ash = new Color(0.110f, 0.130f, 0.170f, 0.93f);
        private static readonly Color Ember = new Color(1f, 0.510f, 0.120f);
        private static readonly Color Gold = new Color(1f, 0.840f, 0.430f);
        private static readonly Color Ice = new Color(0.720f, 0.890f, 1f);
        /// <summary>
        /// Shared width of the tracks, fills and labels. Each fill is this width times its
        /// fraction.
        /// </summary>
        private const float TrackWidth = 258f;
        private DALVEVIKTransformation form;
        private RectTransform panel, fill;
        private Image fillImage;
        private TextMeshProUGUI detail, baseBonus;
        private RectTransform accent;
        private TextMeshProUGUI title;
        private RectTransform detailRow;
        private TextMeshProUGUI ultimateLabel;
        private RectTransform ultimateFill;
        private string description, ultimateDescription;
        private bool lastLightning;
        /// <summary>
        /// Starts at -1 so the first LateUpdate runs the layout block for any earned rank of 0 or
        /// more.
        /// </summary>
        private int lastEarned = -1;

        /// <summary>
        /// Adds at most one panel per HUD, and only for a body with DALVEVIKTransformation. Later calls
        /// retarget it and hide it for other bodies.
        /// </summary>
        internal static void Attach(HUD hud) {
            if (!hud || !hud.mainContainer) return;
            DALVEVIKIgnitionHud existing = hud.GetComponent<DALVEVIKIgnitionHud>();
            DALVEVIKTransformation form = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<DALVEVIKTransformation>() : null;
            // A panel is built only when the target body has the form. Otherwise an existing panel
            // keeps its components and is hidden below.
            if (!existing && form) (existing = hud.gameObject.AddComponent<DALVEVIKIgnitionHud>()).Build(hud.mainContainer.transform);
            if (existing) {
                existing.form = form;
                // The Unity bool conversion hides the panel when form is null or destroyed.
                existing.panel.gameObject.SetActive(form);
            }
        }

        private void Build(Transform parent) {
            // Borrows the first font from the HUD's existing text, including inactive text. If
            // there is none, the font is null and Label keeps the TMP default.
            TMP_FontAsset font = parent.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(item => item.font)?.font;
            panel = Rect("DALVEVIK Ignition", parent, 90f, 5f, 280f, 108f);
            // The panel is anchored at the left edge, a quarter of the way up, then offset by (90,
            // 5).
            panel.anchorMin = panel.anchorMax = new Vector2(0f, 0.25f);
            ImageOf(panel, new Color(0.035f, 0.045f, 0.064f, 0.92f));
            accent = Rect("Flame accent", panel, 0f, 0f, 3f, 108f);
            ImageOf(accent, Ember);

            title = Label("Title", panel, font, 12f, 78f, 21f, Gold);
            title.text = "IGNITION";
            detail = Label("Charge and rank", panel, font, 12f, 56f, 17f, new Color(0.94f, 0.92f, 0.88f));
            detailRow = detail.rectTransform;
            baseBonus = Label("Earned regular-form bonuses", panel, font, 12f, 55f, 15f, new Color(0.95f, 0.72f, 0.42f));
            // Hidden until a rank has been earned. Then LateUpdate raises the title and detail
            // rows by 19 so this line fits beneath them.
            baseBonus.gameObject.SetActive(false);

            ImageOf(Rect("Charge track", panel, 12f, 45f, TrackWidth, 6f), Ash);
            fill = Rect("Charge fill", panel, 12f, 45f, 0f, 6f);
            fillImage = ImageOf(fill, Ember);

            ultimateLabel = Label("Ultimate charge and trigger", panel, font, 12f, 16f, 15f, Ice);
            ImageOf(Rect("Ultimate track", panel, 12f, 10f, TrackWidth, 5f), Ash);
            ultimateFill = Rect("Ultimate charge fill", panel, 12f, 10f, 0f, 5f);
            ImageOf(ultimateFill, new Color(0.720f, 0.57f, 1f));
        }

        private void LateUpdate() {
            if (!form || !panel.gameObject.activeSelf) return;
            int rank = form.CurrentRank, earned = form.CompletedRank;
            bool lightning = form.Lightning;
            if (earned != lastEarned || lightning != lastLightning) {
                lastEarned = earned; lastLightning = lightning;
                // For example, earned 3 gives baseY 19: the panel becomes 127 tall, the title sits
                // at 97 and the detail row at 75.
                float baseY = earned > 0 ? 19f : 0f;
                panel.sizeDelta = new Vector2(280f, 108f + baseY);
                accent.sizeDelta = new Vector2(3f, 108f + baseY);
                title.rectTransform.anchoredPosition = new Vector2(12f, 78f + baseY);
                detailRow.anchoredPosition = new Vector2(12f, 56f + baseY);
                // DRACONIC takes priority over the storm and plain titles.
                string prefix = DALVEVIKTransformation.HasDragonPower(earned) ? "DRACONIC" : (lightning ? "STORM IGNITION" : "IGNITION");
                title.text = earned > 0 ? string.Format("{0}  ·  Rank {1:N0}", prefix, earned) : prefix;
                title.color = lightning ? Ice : Gold;
                accent.GetComponent<Image>().color = lightning ? DALVEVIKLightning.Electric : Ember;
                baseBonus.color = lightning ? Ice : new Color(0.95f, 0.72f, 0.42f);
                baseBonus.gameObject.SetActive(earned > 0);
                if (earned > 0) baseBonus.text = string.Format("Base  +{0:P0} DMG / HP  ·  +{1:P0} speed", DALVEVIKTransformation.BasePowerBonus(earned), DALVEVIKTransformation.BaseSpeedBonus(earned));
            }
            int charge = form.ChargePercent;
            float remaining = form.SecondsRemaining, awakening = form.AwakeningSeconds;
            Color color = lightning ? DALVEVIKLightning.Electric : Ember;
            string description;
            float trackFraction;
            // While awakening, the bar fills as the awakening seconds run down. During a rank it
            // drains as remaining / Duration and turns gold or ice until the last 2 seconds.
            if (awakening > 0f) {
                description = "Awakening"; trackFraction = 1f - awakening / IgnitionAwakening.SceneDuration; color = lightning ? Ice : Gold;
            } else if (rank > 0) {
                description = DALVEVIKTransformation.HasDragonPower(rank)
                    ? string.Format("{0:N0}s  ·  Dragon Convergence", Math.Ceiling(remaining))
                    : string.Format("{0:N0}s remaining", Math.Ceiling(remaining));
                trackFraction = remaining / DALVEVIKTransformation.Duration(rank);
                if (remaining > 2f) color = lightning ? Ice : Gold;
            } else {
                description = string.Format("{0}% charged  ·  Next rank {1:N0}", charge, DALVEVIKTransformation.NextRank(earned));
                trackFraction = charge * 0.01f;
            }
            // Assigns the TMP text only when the string changes.
            if (this.description != description) {
                this.description = description; detail.text = description;
            }
            fill.sizeDelta = new Vector2(TrackWidth * Mathf.Clamp01(trackFraction), 6f);
            fillImage.color = color;

            int ultimate = form.UltimatePercent;
            // Below 100 the label shows the percentage. At 100 or more it shows the key only
            // during an active rank with no awakening.
            string ultimateState = ultimate < 100 ? ultimate + "%" : (rank > 0 && awakening <= 0f ? "[" + DALVEVIKTwinDragonCharge.KeyLabel + "] Ready" : "Ready during Ignition");
            string ultimateDescription = "Triune Dragonfall  ·  " + ultimateState;
            // The ultimate fill width is updated only together with this label. Below 100 the
            // label carries the percentage, so the two move together.
            if (this.ultimateDescription != ultimateDescription) {
                this.ultimateDescription = ultimateDescription; ultimateLabel.text = ultimateDescription;
                ultimateFill.sizeDelta = new Vector2(TrackWidth * ultimate * 0.01f, 5f);
            }
        }

        /// <summary>
        /// Anchors and pivot sit at the bottom-left, so x and y are offsets from the parent's
        /// bottom-left corner.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height) {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }
        /// <summary>
        /// raycastTarget is off so the panel does not intercept pointer input.
        /// </summary>
        private static Image ImageOf(RectTransform rect, Color color) { Image image = rect.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false; return image; }
        /// <summary>
        /// Labels are TrackWidth wide and 24 tall, with no wrapping and an ellipsis on overflow.
        /// </summary>
        private static TextMeshProUGUI Label(string name, Transform parent, TMP_FontAsset font, float x, float y, float size, Color color) {
            TextMeshProUGUI text = Rect(name, parent, x, y, TrackWidth, 24).gameObject.AddComponent<TextMeshProUGUI>();
            if (font) text.font = font;
            text.fontSize = size; text.alignment = TextAlignmentOptions.Left; text.color = color;
            text.enableWordWrapping = false; text.overflowMode = TextOverflowModes.Ellipsis; text.raycastTarget = false;
            return text;
        }
    }
}
