// Does the host's part: builds the scene a round needs, adds the plug-in as BepInEx does, steps
// frames, and prints what the plug-in registered.
using System;
using System.Linq;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

var game = new GameObject("Game");
game.AddComponent<PlayerManager>();
game.AddComponent<PlayerAssigner>();
game.AddComponent<GameManager>();
game.AddComponent<CardChoice>();
game.AddComponent<CardChoiceVisuals>();
new GameObject("BepInEx_Manager").AddComponent<IxdaNo.Plugin>();
for (var frame = 0; frame < 3; frame++) Engine.Step(1f / 60f);

foreach (var (name, build) in Unbound.Menus)
{
    Console.WriteLine($"Menu \"{name}\":");
    var menu = new GameObject(name);
    build(menu);
    foreach (var control in menu.transform.GetComponentsInChildren<Component>().Where(c => c is not Transform))
        Console.WriteLine($"  {control.GetType().Name}: {control.name}");
}

Console.WriteLine($"Reward cards ({CustomCard.Built.Count}):");
foreach (var card in CustomCard.Built) Console.WriteLine($"  {card.cardName} - {card.cardDestription}");
