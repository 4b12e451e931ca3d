using MelonLoader;

// How the loader finds the mod: its entry class, name, version and author, and that it runs in any
// game the loader starts (no game name given).
[assembly: MelonInfo(typeof(Chassis.Core), "Chassis", WelteNia.ModVersion.Current, "WelteNia")]
[assembly: MelonGame]
