using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Aldemex.Tests
{
    public class UiHudTests : UiFixture
    {

        [Fact]
        public void LowerFuelNeverRaisesTheLanternGauge()
        {
            var s = new Stats();
            ui.SetHud(s, 0, null);
            Assert.Equal((Art.GaugeFlameMax, Art.GaugeOilMax), (ui.GaugeFlame, ui.GaugeOil));
            for (float fuel = s.MaxFuel; fuel > 0f; fuel -= 1f)
            {
                int flame = ui.GaugeFlame, oil = ui.GaugeOil;
                s.Fuel = fuel;
                ui.SetHud(s, 0, null);
                Assert.True(ui.GaugeFlame <= flame && ui.GaugeOil <= oil, "fuel " + fuel);
            }
            s.Fuel = .02f * s.MaxFuel;
            ui.SetHud(s, 0, null);
            Assert.Equal((1, 1), (ui.GaugeFlame, ui.GaugeOil));
        }

        [Fact]
        public void GiftCardsAnswerTheClickedCard()
        {
            var offers = new List<Offer>
            {
                new Offer { Id = Items.Rope, ToLevel = 1 },
                new Offer { Id = Items.Knife, ToLevel = 2 },
                new Offer { Id = Supplies.Oil, ToLevel = 1 },
            };
            int chosen = -1;
            ui.GiftCards(offers, id => id == Items.Knife ? 1 : 0, kind => 1, i => chosen = i);

            var cards = All<Button>(root).Where(b => b.gameObject.activeInHierarchy).ToList();
            Assert.Equal(3, cards.Count);
            string[] names = { "Ember Rope", "Keeper's Knife", "Lamp Oil" };
            for (int i = 0; i < 3; i++)
                Assert.Contains(All<Text>(cards[i].transform), t => t.text == names[i]);
            cards[1].onClick.Invoke();
            Assert.Equal(1, chosen);
        }

        [Fact]
        public void TitleAndFadeShowWhatTheyAreGiven()
        {
            ui.Title("STAGE 2", "The First Dash", .5f);
            ui.FadeAlpha = .75f;

            var texts = All<Text>(root).ToList();
            Assert.Equal(.5f, texts.Single(t => t.text == "STAGE 2").color.a);
            Assert.Equal(.5f, texts.Single(t => t.text == "The First Dash").color.a);
            var fade = All<Image>(root).Single(i => i.gameObject.name == "Fade");
            Assert.Equal(new Color(0, 0, 0, .75f), fade.color);
        }
    }
}
