/*
 * Builds a Ui the way the game does and checks its lantern gauge, flame and oil. The gauge must
 * fill to its maximum at full fuel and never rise as fuel falls one unit at a time.
 */
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    public class UiHudTests : EngineTests
    {
        readonly Ui ui;

        /// <summary>A Ui as GameRoot.Awake builds it.</summary>
        public UiHudTests()
        {
            Art.Load();
            ui = new Ui(new GameObject("Aldemex").transform);
        }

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
            // At two percent of MaxFuel, both gauges must still show one step, not zero.
            s.Fuel = .02f * s.MaxFuel;
            ui.SetHud(s, 0, null);
            Assert.Equal((1, 1), (ui.GaugeFlame, ui.GaugeOil));
        }
    }
}
