// The host's part, as the game and its mod loader would play it: start the mod from its own
// assembly, load a level with ground, the player's head and one outdated NPC, run about three
// seconds of frames, then press the menu's "Scan Report (console)".
using System;
using System.IO;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

// Preferences are read from and saved to UserData/ under this working folder.
var folder = Path.Combine(AppContext.BaseDirectory, "game");
Directory.CreateDirectory(folder);
Directory.SetCurrentDirectory(folder);

MelonHost.Start(typeof(NPCReviver.Core).Assembly);
Hooking.LoadLevel("Example Level");

var ground = new GameObject("Ground");
ground.transform.position = new Vector3(0, -0.5f, 0);
ground.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
Player.Head = new GameObject("PlayerHead").transform;
Player.Head.position = new Vector3(0, 1.7f, 4);

// An outdated NPC under bone names unlike the stock NPC's, standing a little above the ground.
var old = NpcBody.Build("OldSoldier", NpcBody.OldBones, true);
old.transform.position = new Vector3(1, 0.3f, 0);
Console.WriteLine($"[Host] placed {old.name} at {old.transform.position}, player's head at {Player.Head.position}");

for (int frame = 0; frame < 180; frame++)
    MelonHost.Step(1f / 60f);

Page.Root.Find<Page>("Outdated NPC Fixer").Find<FunctionElement>("Scan Report (console)").Press();
