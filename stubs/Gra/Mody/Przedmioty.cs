// Stand-ins for two plugins by one author: Company Gym (its Polish switch) and Company Items,
// whose English is written into its code as string literals, which CompanyItemsPl rewrites.
// Each Company Items method prints what it would show in the game.
using BepInEx;
using System;
using System.Runtime.CompilerServices;

namespace CompanyGym
{
    [BepInPlugin("galtavo.companygym", "Company Gym", "1.0.0")]
    public sealed class CompanyGymPlugin : BaseUnityPlugin
    {
        /// <summary>The stand-in has no language setting, so on its own it shows English.</summary>
        public bool Polish
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return false; }
        }
    }
}

namespace PrzedmiotyKompanii
{
    [BepInPlugin("galtavo.przedmiotykmp", "Company Items", "1.0.0")]
    public sealed class CompanyItemsPlugin : BaseUnityPlugin
    {
        public static string[] SpentScrapTips = { "Spent. Can still be sold." };
        private int brains = 1;
        private int health = 80;

        private static void Show(params string[] texts) => Console.WriteLine(string.Join("\n", texts));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterItems() => Show("Fireball spellcasting wand", "Charge fireball : [Hold LMB]", "Chew : [LMB]");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterGear() => Show("Remove brain : [Hold LMB]", "Inject : [LMB]");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateWandModel() => Show("Fireball spellcasting wand");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGUI() => Show("Charging Fireball");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowGearNotice() => Show("This item is spent and can still be sold.");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawGearHud() => Show("Brain: " + brains);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GearEffectHud() => Show(health + " HP  •  LMB / SPACE");
    }
}
