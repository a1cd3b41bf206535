// The start: does the host's part with the real classes and prints what the plug-in built. The
// loader adds the plug-in to a GameObject, MoreCompany opens its cosmetics menu, and a player
// wears each id given, in order.
//   dotnet run --project example -- [--disabled "id, id"] id...
using System;
using System.Collections.Generic;
using DallaRen;
using MoreCompany;
using MoreCompany.Cosmetics;
using UnityEngine;

List<string> ids = new List<string>(args);
int option = ids.IndexOf("--disabled");
if (option >= 0)
{
    // As MoreCompany's config would set it.
    MainClass.disabledCosmetics.Value = ids[option + 1];
    ids.RemoveRange(option, 2);
}

new GameObject("BepInEx_Manager").AddComponent<CosmetiquesDALRIVIK>();

List<CosmeticInstance> menu = CosmeticRegistry.PopulateCosmetics();
Console.WriteLine("Menu: " + menu.Count + " entries");
foreach (CosmeticInstance entry in menu)
    Console.WriteLine("  " + entry.cosmeticId + " " + entry.cosmeticType + " icon " + entry.icon.width + "x" + entry.icon.height);

// A standing player facing +z, its right toward +x, the right forearm hanging down.
GameObject player = new GameObject("Player");
Transform Bone(string name, Transform parent, float x, float y, float z)
{
    Transform bone = new GameObject(name).transform;
    bone.SetParent(parent, false);
    bone.localPosition = new Vector3(x, y, z);
    return bone;
}
CosmeticApplication application = player.AddComponent<CosmeticApplication>();
application.hip = Bone("hip", player.transform, 0f, 1f, 0f);
Bone("thigh.L", application.hip, -0.1f, -0.05f, 0f);
Bone("thigh.R", application.hip, 0.1f, -0.05f, 0f);
application.chest = Bone("chest", application.hip, 0f, 0.4f, 0f);
Bone("shoulder.L", application.chest, -0.2f, 0.1f, 0f);
Transform shoulder = Bone("shoulder.R", application.chest, 0.2f, 0.1f, 0f);
application.head = Bone("head", application.chest, 0f, 0.3f, 0f);
application.lowerArmRight = Bone("lowerArmRight", shoulder, 0.05f, -0.3f, 0f);
Bone("hand.R", application.lowerArmRight, 0f, -0.25f, 0f);

foreach (string id in ids)
{
    bool applied = application.ApplyCosmetic(id, true);
    Console.WriteLine("Wear " + id + ": " + (applied ? "applied" : "not applied"));
    if (!applied) continue;
    Transform worn = application.spawnedCosmetics[application.spawnedCosmetics.Count - 1].transform;
    Transform model = worn.Find("DALRIVIK Model");
    Console.WriteLine("  on " + (worn.parent == null ? "no bone" : worn.parent.name));
    if (model == null) continue;
    Console.WriteLine("  model at " + model.position + " turned " + model.rotation);
    for (int i = 0; i < model.childCount; i++)
    {
        Transform piece = model.GetChild(i);
        Mesh mesh = piece.gameObject.GetComponent<MeshFilter>().sharedMesh;
        Console.WriteLine("    " + piece.name + ": " + mesh.vertexCount + " vertices, " + mesh.triangles.Length / 3 + " triangles");
    }
}
