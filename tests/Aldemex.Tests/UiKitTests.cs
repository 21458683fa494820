using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Aldemex.Tests
{
    /// <summary> A Ui as GameRoot.Awake builds it, on a fresh engine. </summary>
    public abstract class UiFixture
    {
        protected readonly Transform root;
        protected readonly Ui ui;

        protected UiFixture()
        {
            Host.Reset();
            Art.Load();
            root = new GameObject("Aldemex").transform;
            ui = new Ui(root);
        }

        protected static IEnumerable<T> All<T>(Transform t)
        {
            foreach (T c in t.GetComponents<T>()) yield return c;
            foreach (Transform child in t)
                foreach (T c in All<T>(child)) yield return c;
        }
    }

    public class UiKitTests : UiFixture
    {
        List<Button> Buttons() => All<Button>(root).Where(b => b.gameObject.activeInHierarchy).ToList();

        [Fact]
        public void MessageShowsHeadingBodyAndOneWorkingButtonPerItem()
        {
            var ran = new List<string>();
            ui.Message("Paused", "The story waits for you.", null, .75f,
                ("Resume", () => ran.Add("Resume")), ("Quit game", () => ran.Add("Quit game")));

            var texts = All<Text>(root).Select(t => t.text).ToList();
            Assert.Contains("Paused", texts);
            Assert.Contains("The story waits for you.", texts);
            var buttons = Buttons();
            Assert.Equal(new[] { "Resume", "Quit game" }, buttons.Select(b => b.GetComponentInChildren<Text>().text));
            foreach (var b in buttons) b.onClick.Invoke();
            Assert.Equal(new[] { "Resume", "Quit game" }, ran);
        }

        [Fact]
        public void BoxesCarryAnOutlineAndButtonsTheirLabelAsChildText()
        {
            var keeper = Characters.Keeper;
            ui.CharacterSelect(new List<Ui.CharacterCard> { new Ui.CharacterCard { Def = keeper, Unlocked = true, Selected = true } }, () => { });

            var play = Buttons().Single(b => b.GetComponentInChildren<Text>().text == "Playing");
            var label = play.GetComponentInChildren<Text>();
            Assert.Equal(play.transform, label.transform.parent);
            Assert.Equal(keeper.Accent, label.color);
            var card = play.transform.parent.GetComponent<Outline>();
            Assert.Equal(keeper.Accent, card.effectColor);
            Assert.Equal(new Vector2(3, -3), card.effectDistance);
        }

        [Fact]
        public void MessageSelectsItsFirstButton()
        {
            ui.Message("Story Mode", "Begin the story?", null, .85f, ("Continue", () => { }), ("Back", () => { }));

            Assert.Equal(Buttons()[0].gameObject, EventSystem.current.currentSelectedGameObject);
        }

        [Fact]
        public void AScreenWithNothingToFocusSelectsNothing()
        {
            ui.Message("Paused", "The story waits for you.", null, .75f, ("Resume", () => { }));
            // Both modes locked: TrialSelect hands Select a null focus.
            ui.TrialSelect(new SaveData(), null, null, () => { });

            Assert.Null(EventSystem.current.currentSelectedGameObject);
        }
    }
}
