/*
 * Registers the mod with Everest and exposes its one constructed instance through a static
 * property.
 */
using Monocle;

namespace Celeste.Mod.BreakableSpinners
{
    public class BreakableSpinnersModule : EverestModule
    {
        public static BreakableSpinnersModule Instance { get; private set; }

        public BreakableSpinnersModule()
        {
            Instance = this;
        }

        public override void Load() { }
        public override void Unload() { }
    }
}
