// The start: plays the host's part for the mod (loader, atlas, level, player) from a level file
// and prints what the game would show after the level loads and after each action.
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.BreakableSpinners;

// Takes the level file from the first argument, else the bundled example level.
string path = args.Length > 0 ? args[0] : "example/level.txt";
// Load finds the single concrete EverestModule subclass in the spinner's assembly, creates it,
// runs its Load and registers it, so that CreateEntity can later resolve the mod's entity ids.
EverestModule module = ModLoader.Load(typeof(BreakableCrystalSpinner).Assembly);
// GFX.Game starts empty, so a blank 16×16 frame 00 is registered for each fg_ and bg_ colour the
// spinners and fillers look up.
foreach (string kind in new[] { "fg_", "bg_" })
    foreach (string color in new[] { "blue", "red", "purple", "white" })
        GFX.Game.Textures[$"danger/crystal/{kind}{color}00"] = new MTexture($"danger/crystal/{kind}{color}00", 16, 16);
var level = new Level();
// Must be set before any action: CrystalDebris.Burst adds its pieces to Engine.Scene, not to a
// given level.
Engine.Scene = level;
Player player = null;

// Blank lines and lines whose first word starts with # are dropped; entity lines are all placed
// before any action runs, wherever they sit in the file.
var lines = File.ReadLines(path).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    .Where(words => words.Length > 0 && !words[0].StartsWith('#')).ToList();
bool IsAction(string[] words) => words[0] is "core" or "player" or "frame" or "move";

foreach (string[] words in lines.Where(words => !IsAction(words)))
{
    var data = new EntityData();
    foreach (string[] pair in words.Skip(1).Select(w => w.Split('=', 2)))
        data.Values[pair[0]] = pair[1];
    // Values are kept as strings and parsed on read with the invariant culture; a missing x or y
    // gives 0.
    data.Position = new Vector2(data.Float("x"), data.Float("y"));
    // Solids are the game's own; the rest come from the loaded mod.
    Entity entity = words[0] == "Solid"
        ? new Solid(data.Position, data.Float("width"), data.Float("height"))
        : ModLoader.CreateEntity(words[0], data, Vector2.Zero);
    // CreateEntity gives null when no loaded module declares the id.
    if (entity == null) Console.WriteLine($"unknown entity id, skipped: {words[0]}");
    else level.Add(entity);
}
// Adds and then wakes every queued entity, so solids take on attached spinners and spinners link
// into fillers before the first report.
level.UpdateLists();
Show("level loaded");

foreach (string[] words in lines.Where(IsAction))
{
    if (words[0] == "core")
        level.CoreMode = words[1] == "hot" ? Session.CoreModes.Hot : Session.CoreModes.Cold;
    else if (words[0] == "move")
        foreach (Solid solid in level.Tracker.GetEntities<Solid>())
            solid.Move(new Vector2(float.Parse(words[1]), float.Parse(words[2])));
    else if (words[0] == "frame")
        for (int i = int.Parse(words[1]); i > 0; i--) level.Update();
    else
    {
        // The earlier player only leaves the level at the next UpdateLists; the word dash gives
        // the dash state, any other word the normal one.
        player?.RemoveSelf();
        player = new Player(new Vector2(float.Parse(words[1]), float.Parse(words[2])));
        player.StateMachine.State = words[3] == "dash" ? Player.StDash : Player.StNormal;
        level.Add(player);
        // This update adds the new player and runs its contact check against every spinner.
        level.Update();
    }
    Show(string.Join(' ', words));
}
ModLoader.Unload(module);

// Sounds and shake time are cleared at the end, so each report shows only what its own step
// caused.
void Show(string what)
{
    // Formats a colour as #rrggbb, dropping alpha.
    string Hex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
    Console.WriteLine($"== {what}");
    foreach (BreakableCrystalSpinner spinner in level.Tracker.GetEntities<BreakableCrystalSpinner>())
    {
        // The spinner's first Image is its sprite.
        Image sprite = spinner.Components.OfType<Image>().First();
        Console.WriteLine($"  spinner ({spinner.Position.X}, {spinner.Position.Y}) {spinner.ColorKey} {Hex(sprite.Color)} {sprite.Texture.AtlasPath}");
    }
    var fillers = level.Tracker.GetEntities<CrystalFiller>().Select(f => f.Components.OfType<Image>().First().Texture.AtlasPath);
    Console.WriteLine($"  fillers: {fillers.Count()} {string.Join(' ', fillers.Distinct())}");
    var debris = level.Tracker.GetEntities<CrystalDebris>().GroupBy(d => Hex(((CrystalDebris)d).Color));
    Console.WriteLine($"  debris: {string.Join(", ", debris.Select(g => $"{g.Count()} {g.Key}"))}");
    Console.WriteLine($"  sounds: {string.Join(", ", Audio.Played)}; shake: {level.ShakeTime}");
    if (player != null)
        Console.WriteLine(player.Dead ? $"  player died, pushed ({player.DeathDirection.X}, {player.DeathDirection.Y})" : "  player alive");
    Audio.Played.Clear();
    level.ShakeTime = 0f;
}
