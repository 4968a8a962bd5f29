// The start: plays the loader's part and the game's part, then lists HuntressBody's skins as the
// game's skin menu would.
using System;
using HighFashionHuntress;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

// The loader adds the plugin to a GameObject, which runs its Awake.
new GameObject("HighFashionHuntress").AddComponent<HighFashionHuntressPlugin>();

// The game hands BodyCatalog its bodies, which makes it available, then loads a language.
ContentManager.SetBodyPrefabs(ContentManager.HuntressBody());
var language = new Language(args.Length > 0 ? args[0] : "en");
language.LoadStrings();

var huntressBody = BodyCatalog.FindBodyPrefab("HuntressBody");
Console.WriteLine($"HuntressBody skins ({language.name}):");
foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(huntressBody)])
{
    Console.WriteLine($"{skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\" ({skin.nameToken}), icon {skin.icon?.name}");
    foreach (var info in skin.rendererInfos)
        Console.WriteLine($"  renderer {info.renderer.name}: material {info.defaultMaterial?.name}, shader {info.defaultMaterial?.shader?.name}");
    foreach (var replacement in skin.meshReplacements)
        Console.WriteLine($"  mesh replacement {replacement.renderer.name}: {replacement.mesh?.name}");
}
