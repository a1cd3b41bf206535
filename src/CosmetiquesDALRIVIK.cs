/*
 * Registers a set of cosmetics with MoreCompany's cosmetic registry and builds their 3D models
 * from code at runtime. Awake first reads MoreCompany's disabled-id list. It then parses an
 * embedded catalogue into Design records, installs the Harmony patches and registers each enabled
 * design with an inactive template GameObject and an icon. Meshes are made only when a cosmetic is
 * first applied: the ApplyCosmetic prefix builds the design's Surfaces once, and each Surface
 * collects vertices and triangles that become a shared Mesh and Material on Attach. The
 * PopulateCosmetics prefix recreates registry entries that have gone missing, and the
 * ParentCosmetic postfix turns non-hat models to follow the player's bones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MoreCompany;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace DallaRen
{
    /// <summary>
    /// The GUID constant is also the Harmony instance id in Awake. The dependency attribute makes
    /// BepInEx load MoreCompany first, since this class reads its registry and config.
    /// </summary>
    [BepInPlugin(PluginGuid, "Cosmétiques des Créateurs de Compagnie", "1.6.1")]
    [BepInDependency("me.swipez.melonloader.morecompany", "1.14.0")]
    public sealed class CosmetiquesDALRIVIK : BaseUnityPlugin
    {
        private const string PluginGuid = "fr.dallaren.casque";
        /// <summary>
        /// Added in front of each catalogue id. LoadIcon and AddEquipmentDetails strip exactly
        /// Prefix.Length characters back off, so every design id must start with it.
        /// </summary>
        private const string Prefix = "dallaren.";
        /// <summary>
        /// The headset is the only design not read from the catalogue. Its id sends it to
        /// BuildHeadset and to its own icon resource.
        /// </summary>
        private const string HeadsetId = Prefix + "casque_chat_micro";
        /// <summary>
        /// Name of the child that holds the generated meshes. AlignAccessory finds the model by
        /// this exact name, so the two must stay in step.
        /// </summary>
        private const string ModelName = "DALRIVIK Model";
        /// <summary>
        /// Static so the static Harmony patch classes can reach the plugin. They test it with
        /// ReferenceEquals, which only checks whether Awake has assigned it, not Unity's
        /// destroyed-object state.
        /// </summary>
        private static CosmetiquesDALRIVIK instance;

        /// <summary>
        /// Per-cosmetic record holding the catalogue data and everything built from it, cached
        /// across template rebuilds.
        /// </summary>
        private sealed class Design
        {
            /// <summary>
            /// Id is the full prefixed id. Name becomes the template GameObject's name and the
            /// start of catalogue surface material names.
            /// </summary>
            internal string Id, Name;
            internal CosmeticType Slot;
            /// <summary>
            /// BuildAccessory scales the 0–100 shape grid by Width / 100, so a Width of 0.4 makes
            /// 100 grid units span 0.4 model units.
            /// </summary>
            internal float Width;
            /// <summary>
            /// For hats this is the model's local position under the template. For chest and hip
            /// slots AlignAccessory re-expresses it in a body-aligned frame. The forearm slot
            /// ignores it.
            /// </summary>
            internal Vector3 Offset;
            /// <summary>
            /// One token array per catalogue shape line, in file order. The order sets each shape's
            /// depth layer.
            /// </summary>
            internal readonly List<string[]> Shapes = new List<string[]>();
            internal Texture2D Icon;
            /// <summary>
            /// Built on first apply and kept when the template is rebuilt, so the same meshes are
            /// reattached instead of regenerated.
            /// </summary>
            internal Surface[] Surfaces;
            internal GameObject Template;
            /// <summary>
            /// True once a model child is attached to the current Template. It is reset whenever a
            /// new template is created.
            /// </summary>
            internal bool Ready;
            /// <summary>
            /// Once set, EnsureTemplate refuses the design for the rest of the session.
            /// </summary>
            internal bool Failed;
        }
        /// <summary>
        /// Keyed by the full id, including the "dallaren." prefix.
        /// </summary>
        private readonly Dictionary<string, Design> designs = new Dictionary<string, Design>();
        /// <summary>
        /// Case-insensitive set of ids from MoreCompany's disabled list. A design listed here is
        /// never registered.
        /// </summary>
        private readonly HashSet<string> disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared parent of all templates, created lazily and kept across scene loads.
        /// </summary>
        private GameObject templateRoot;

        /// <summary>
        /// ReadCatalogue must fill designs before RegisterAll walks them. A catalogue error such as
        /// a duplicate id, a bad number or an unknown slot throws out of Awake, and the steps after
        /// it do not run.
        /// </summary>
        private void Awake()
        {
            instance = this;
            // Entries are split on commas and trimmed, so "a, b" yields "a" and "b". Ids are
            // compared with the full prefixed id, so entries must include the prefix to match.
            ConfigEntry<string> disabledEntry = MainClass.disabledCosmetics;
            if (disabledEntry != null)
                foreach (string id in disabledEntry.Value.Split(','))
                    disabled.Add(id.Trim());
            ReadCatalogue();
            new Harmony(PluginGuid).PatchAll(typeof(CosmetiquesDALRIVIK).Assembly);
            // The log line sets this count against the total, which still includes disabled and
            // failed designs.
            int imported = RegisterAll();
            Logger.LogInfo("Cosmétiques DALRIVIK enregistrés : " + imported + "/" + designs.Count);
        }

        /// <summary>
        /// Makes sure each design has a registry entry without building meshes, and counts the
        /// designs that end up registered. It runs at startup and before every menu population, so
        /// designs that are already registered return early.
        /// </summary>
        private int RegisterAll()
        {
            int count = 0;
            foreach (Design design in designs.Values)
                if (EnsureTemplate(design, false)) count++;
            return count;
        }

        /// <summary>
        /// The headset entry is added in code first. The resource is then read line by line: blank
        /// lines and lines starting with # are skipped, a line starting with "@ " opens a new
        /// design, and any other line is a space-separated shape added to the latest design. Every
        /// shape line must therefore follow a header.
        /// </summary>
        private void ReadCatalogue()
        {
            designs.Add(HeadsetId, new Design { Id = HeadsetId, Name = "Casque DALRIVIK", Slot = CosmeticType.HAT });
            using (StreamReader reader = new StreamReader(OpenResource("DALRIVIK.catalogue.txt")))
            {
                Design current = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("@ ", StringComparison.Ordinal))
                    {
                        // Header fields are split on |. Field 0 is the id suffix, 2 the display
                        // name, 3 a CosmeticType name, 4 the width and 5 to 7 the offset; field 1
                        // is not read. Enum.Parse here is case-sensitive and throws on an unknown
                        // name.
                        string[] fields = line.Substring(2).Split('|');
                        current = new Design
                        {
                            Id = Prefix + fields[0], Name = fields[2],
                            Slot = (CosmeticType)Enum.Parse(typeof(CosmeticType), fields[3]),
                            Width = Number(fields[4]), Offset = new Vector3(Number(fields[5]), Number(fields[6]), Number(fields[7])),
                        };
                        // Dictionary.Add throws on a repeated id, including one that repeats the
                        // headset's.
                        designs.Add(current.Id, current);
                    }
                    else current.Shapes.Add(line.Split(' '));
                }
            }
        }

        /// <summary>
        /// Makes sure the registry holds a live entry for the design and, when attachMeshes is set,
        /// that its template carries the model. A missing, destroyed or icon-less entry is replaced
        /// by a fresh template; Unity's overloaded == makes a destroyed CosmeticInstance equal
        /// null. Returns false for disabled or failed designs, otherwise true unless building
        /// throws.
        /// </summary>
        private bool EnsureTemplate(Design design, bool attachMeshes)
        {
            if (design.Failed || disabled.Contains(design.Id)) return false;
            Dictionary<string, CosmeticInstance> cosmetics = CosmeticRegistry.cosmeticInstances;
            try
            {
                if (!cosmetics.TryGetValue(design.Id, out CosmeticInstance existing) || existing == null || existing.icon == null)
                {
                    // Removes any stale entry first so the Add below cannot collide with it.
                    cosmetics.Remove(design.Id);
                    // The old template goes too, taking its model child with it, which is why
                    // Ready is cleared below.
                    if (design.Template != null) UnityEngine.Object.Destroy(design.Template);
                    // The icon is loaded once per design and reused by later rebuilds.
                    if (design.Icon == null) design.Icon = LoadIcon(design.Id);
                    if (templateRoot == null)
                    {
                        templateRoot = new GameObject("DALRIVIK Cosmetic Templates");
                        UnityEngine.Object.DontDestroyOnLoad(templateRoot);
                    }
                    design.Template = new GameObject(design.Name);
                    // Deactivated before the component is added, so the template itself stays
                    // inactive under the persistent root.
                    design.Template.SetActive(false);
                    design.Template.transform.SetParent(templateRoot.transform, false);
                    CosmeticInstance registration = design.Template.AddComponent<CosmeticInstance>();
                    registration.cosmeticId = design.Id;
                    registration.cosmeticType = design.Slot;
                    registration.icon = design.Icon;
                    cosmetics.Add(design.Id, registration);
                    design.Ready = false;
                }
                else if (design.Template != existing.gameObject) return true;
                if (attachMeshes && !design.Ready)
                {
                    // Surfaces are generated once per design, and the grain finish is applied at
                    // that moment.
                    if (design.Surfaces == null)
                    {
                        // The headset has its own builder; every other id goes through
                        // BuildAccessory.
                        design.Surfaces = design.Id == HeadsetId ? BuildHeadset() : BuildAccessory(design);
                        foreach (Surface surface in design.Surfaces) surface.ApplyFinish();
                    }
                    GameObject visual = new GameObject(ModelName);
                    visual.transform.SetParent(design.Template.transform, false);
                    // Only hats take the offset here. Other slots are placed by AlignAccessory
                    // after parenting.
                    if (design.Slot == CosmeticType.HAT) visual.transform.localPosition = design.Offset;
                    // Each Surface becomes one child mesh of the model, and the mesh is shared
                    // between attaches.
                    foreach (Surface surface in design.Surfaces) surface.Attach(visual.transform);
                    design.Ready = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Cleanup mirrors the registration path, so no half-built entry stays in the
                // registry.
                cosmetics.Remove(design.Id);
                if (design.Template != null) UnityEngine.Object.Destroy(design.Template);
                design.Failed = true;
                Logger.LogError("Impossible de charger " + design.Id + " : " + ex);
                return false;
            }
        }

        /// <summary>
        /// Before MoreCompany fills its cosmetics menu, re-registers every design so any entry
        /// dropped since startup is recreated.
        /// </summary>
        [HarmonyPatch(typeof(CosmeticRegistry), "PopulateCosmetics")]
        private static class PrepareCosmeticsMenu
        {
            private static void Prefix()
            {
                if (!ReferenceEquals(instance, null)) instance.RegisterAll();
            }
        }

        /// <summary>
        /// Runs before ApplyCosmetic and decides whether the original runs. For this plugin's ids
        /// it first builds the model, and a failure makes ApplyCosmetic return false without
        /// running. For other ids the original runs unless the registry holds an entry whose
        /// instance is null or destroyed; that case is logged and refused, as is a null id.
        /// </summary>
        [HarmonyPatch(typeof(CosmeticApplication), "ApplyCosmetic")]
        private static class PrepareAccessory
        {
            private static bool Prefix(string cosmeticId, ref bool __result)
            {
                if (cosmeticId != null)
                {
                    Design design;
                    if (!ReferenceEquals(instance, null) && instance.designs.TryGetValue(cosmeticId, out design))
                    {
                        // Returning true lets the original ApplyCosmetic run with the freshly
                        // attached model.
                        if (instance.EnsureTemplate(design, true)) return true;
                    }
                    else if (!CosmeticRegistry.cosmeticInstances.TryGetValue(cosmeticId, out CosmeticInstance registered) || registered != null) return true;
                    else MainClass.StaticLogger.LogWarning("Cosmétique indisponible : " + cosmeticId);
                }
                // Setting __result and returning false skips the original, so ApplyCosmetic
                // reports failure.
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// After ParentCosmetic succeeds, turns and moves the model child of this plugin's non-hat
        /// cosmetics to follow the player's bones. Forearm slots follow the hand, hip slots the
        /// thighs and every other slot the shoulders. Nothing happens when a needed bone is
        /// missing.
        /// </summary>
        [HarmonyPatch(typeof(CosmeticApplication), "ParentCosmetic")]
        private static class AlignAccessory
        {
            /// <summary>
            /// __0 is ParentCosmetic's first argument, the cosmetic that was just parented.
            /// </summary>
            private static void Postfix(CosmeticApplication __instance, CosmeticInstance __0, bool __result)
            {
                Design design;
                if (!__result || ReferenceEquals(instance, null) || __0 == null || __0.cosmeticId == null
                    || !instance.designs.TryGetValue(__0.cosmeticId, out design) || design.Slot == CosmeticType.HAT) return;
                Transform model = __0.transform.Find(ModelName);
                Transform chest = __instance.chest;
                if (model == null || chest == null || __instance.head == null) return;
                if (design.Slot == CosmeticType.R_LOWER_ARM)
                {
                    Transform arm = __instance.lowerArmRight;
                    Transform grip = arm.Find("hand.R");
                    // Falls back to the arm's first child when no child is named hand.R.
                    if (grip == null && arm.childCount > 0) grip = arm.GetChild(0);
                    if (grip != null)
                    {
                        // forearm points along the bone from the grip back to the arm bone and
                        // becomes the model's up. across is the chest-to-arm offset with its
                        // along-bone part removed, so the model faces away from the body.
                        Vector3 forearm = (arm.position - grip.position).normalized;
                        Vector3 across = Vector3.ProjectOnPlane(arm.position - chest.position, forearm);
                        // Skips the rotation when the chest-to-arm offset runs along the forearm,
                        // where across has no usable direction.
                        if (across.sqrMagnitude > 0.000001f) model.rotation = Quaternion.LookRotation(across, forearm);
                        // Placed 62% of the way from the arm bone to the grip. For example, arm at
                        // y 1.0 and grip at y 0.5 gives y 0.69.
                        model.position = Vector3.Lerp(arm.position, grip.position, 0.62f);
                    }
                    return;
                }
                // Hip slots use the thighs under the hip bone; every other slot uses the shoulders
                // under the chest.
                bool lower = design.Slot == CosmeticType.HIP;
                Transform group = lower ? __instance.hip : chest;
                string prefix = lower ? "thigh" : "shoulder";
                Transform left = group.Find(prefix + ".L"), right = group.Find(prefix + ".R");
                if (left == null || right == null) return;
                Vector3 up = (__instance.head.position - chest.position).normalized;
                Vector3 side = (right.position - left.position).normalized;
                // With side along +X and up along +Y, the cross product gives outward along +Z.
                Vector3 outward = Vector3.Cross(side, up);
                // Skips when side and up are nearly parallel, because outward is then too short to
                // define a facing.
                if (outward.sqrMagnitude < 0.01f) return;
                Quaternion rotation = Quaternion.LookRotation(outward, up);
                // The model's forward faces outward and its up follows the chest-to-head line.
                model.rotation = rotation;
                // The offset is rotated into the body frame and then into the cosmetic's local
                // frame, so an Offset of (0, 0, 0.1) lies along outward.
                model.localPosition = Quaternion.Inverse(__0.transform.rotation) * (rotation * design.Offset);
            }
        }

        /// <summary>
        /// Parses with the invariant culture so catalogue decimals always use a dot, whatever the
        /// player's locale. Malformed text throws FormatException.
        /// </summary>
        private static float Number(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Finds a resource embedded in this assembly by its full manifest name. A missing one
        /// throws FileNotFoundException instead of returning a null stream.
        /// </summary>
        private static Stream OpenResource(string name)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null) throw new FileNotFoundException(name);
            return stream;
        }

        private static Texture2D LoadIcon(string id)
        {
            // The headset has its own resource name. Others use "DALRIVIK." plus the id without
            // its prefix and ".png". A missing resource throws FileNotFoundException.
            string resource = id == HeadsetId ? "CasqueDALRIVIK.icon.png" : "DALRIVIK." + id.Substring(Prefix.Length) + ".png";
            using (Stream stream = OpenResource(resource))
            using (MemoryStream source = new MemoryStream())
            {
                stream.CopyTo(source);
                // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                // PNG's size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.name = id;
                // Stops Unity's unused-asset sweep from unloading the icon while the registry
                // still uses it.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Passing true makes the texture non-readable after upload. A false return means
                // the bytes were not a loadable image.
                if (!texture.LoadImage(source.ToArray(), true))
                {
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidDataException("Icône PNG invalide : " + id);
                }
                return texture;
            }
        }

        /// <summary>
        /// Maps a point on the 0–100 grid to model space centred on (50, 50), with y flipped so a
        /// larger catalogue y goes down. Example: (75, 20) at scale 0.004 becomes (0.1, 0.12).
        /// </summary>
        private static Vector2 ReadPoint(string[] shape, int index, float scale)
        {
            return new Vector2((Number(shape[index]) - 50f) * scale, (50f - Number(shape[index + 1])) * scale);
        }

        /// <summary>
        /// Builds the Surfaces for every design except the headset. A fixed set of ids gets
        /// hand-built geometry and ignores its catalogue shapes. The rest are drawn from their
        /// shapes, one Surface per distinct colour, then extended by AddEquipmentDetails.
        /// </summary>
        private static Surface[] BuildAccessory(Design design)
        {
            // Tries the HDRP lit shader, then HDRP unlit, then a built-in unlit colour shader. If
            // none is found, the design fails.
            Shader shader = Shader.Find("HDRP/Lit");
            if (shader == null) shader = Shader.Find("HDRP/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) throw new InvalidOperationException("Aucun shader compatible.");
            if (design.Id == "dallaren.chat_refuge") return BuildShoulderCat(shader);
            if (design.Id == "dallaren.alanwake") return BuildFlashlight(shader);
            if (design.Id == "dallaren.pokemon") return BuildCapsule(shader);
            if (design.Id == "dallaren.portal") return BuildCore(shader);
            if (design.Id == "dallaren.bg3") return BuildDie(shader);
            // Keyed by the hex colour token, so shapes of the same colour share one material and
            // mesh.
            Dictionary<string, Surface> surfaces = new Dictionary<string, Surface>();
            float scale = design.Width / 100f;
            for (int paintIndex = 0; paintIndex < design.Shapes.Count; paintIndex++)
            {
                string[] shape = design.Shapes[paintIndex];
                string color = shape[1];
                Surface surface;
                if (!surfaces.TryGetValue(color, out surface))
                {
                    // The token is hex RRGGBB with full alpha. For example, 102030 gives red 16,
                    // green 32, blue 48.
                    int rgb = int.Parse(color, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    Color32 paint = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
                    surface = new Surface(design.Name + " " + color, shader, paint, 0.29f);
                    surfaces.Add(color, surface);
                }
                bool zelda = design.Id == "dallaren.zelda";
                // Each later shape sits one layer further forward so overlapping shapes don't
                // z-fight. Index 2 puts its layer at 0.115, or at 0.091 with the smaller step one
                // id uses.
                float z = 0.085f + paintIndex * (zelda ? 0.003f : 0.015f);
                if (shape[0] == "P")
                {
                    Vector2[] outline = new Vector2[(shape.Length - 2) / 2];
                    for (int p = 0; p < outline.Length; p++) outline[p] = ReadPoint(shape, 2 + p * 2, scale);
                    // The first shape is the thick base, running back to -0.12. Later shapes are
                    // 0.045-deep plates ending at their layer's z.
                    surface.Extrude(outline, paintIndex == 0 ? -0.12f : z - 0.045f, z);
                }
                else if (shape[0] == "E")
                {
                    Vector2 center = ReadPoint(shape, 2, scale);
                    // An ellipse that is the first shape gets a z radius of 0.18, later ones
                    // 0.029. Its centre sits half that radius behind the layer.
                    float thickness = paintIndex == 0 ? 0.18f : 0.029f;
                    surface.Ellipsoid(new Vector3(center.x, center.y, z - thickness * 0.5f), new Vector3(Number(shape[4]) * scale, Number(shape[5]) * scale, thickness));
                }
                else
                {
                    // The rod width token is a diameter, hence the halving. The remaining tokens
                    // are path points, all at the layer depth.
                    float radius = Number(shape[2]) * scale * 0.5f;
                    Vector3[] path = new Vector3[(shape.Length - 3) / 2];
                    for (int p = 0; p < path.Length; p++)
                    {
                        Vector2 point = ReadPoint(shape, 3 + p * 2, scale);
                        path[p] = new Vector3(point.x, point.y, z);
                    }
                    surface.Rod(path, radius);
                }
            }
            // One id gets two extra side rods, mirrored across x, on the surface keyed 382622. If
            // the catalogue lacks that colour, the lookup throws and the design fails.
            if (design.Id == "dallaren.disco")
            {
                Surface chrome = surfaces["382622"];
                foreach (float side in new[] { -1f, 1f })
                    chrome.Rod(new[] { new Vector3(side * 0.46f, 0.24f, 0.085f), new Vector3(side * 0.5f, 0.24f, -0.14f),
                        new Vector3(side * 0.52f, 0.18f, -0.48f), new Vector3(side * 0.51f, 0.09f, -0.54f) }, 0.023f);
            }
            // Sized before AddEquipmentDetails runs. The details only read existing keys and never
            // add surfaces, so the count stays the same.
            Surface[] output = new Surface[surfaces.Count];
            AddEquipmentDetails(design.Id.Substring(Prefix.Length), surfaces);
            surfaces.Values.CopyTo(output, 0);
            // For one id every surface is then split and bent into a central ridge. This must come
            // after all geometry is added so the details are bent too.
            if (design.Id == "dallaren.zelda")
                foreach (Surface surface in output) surface.RidgeShield();
            return output;
        }

        /// <summary>
        /// Builds a figure from eight surfaces. The body ellipsoid is centred at (0, 0.14, -0.05)
        /// with radius 0.225 across and 0.39 along z. CoatStripe wraps its stripes around exactly
        /// that ellipsoid, so the two must change together.
        /// </summary>
        private static Surface[] BuildShoulderCat(Shader shader)
        {
            Surface orange = new Surface("Pelage roux", shader, new Color32(217, 122, 57, 255), 0.18f);
            Surface cream = new Surface("Poils blancs", shader, new Color32(250, 238, 216, 255), 0.18f);
            Surface stripes = new Surface("Rayures", shader, new Color32(138, 65, 35, 255), 0.16f);
            Surface eyes = new Surface("Yeux et bouche", shader, new Color32(40, 38, 39, 255), 0.28f);
            Surface pink = new Surface("Nez et oreilles", shader, new Color32(219, 141, 129, 255), 0.2f);
            Surface bandana = new Surface("Bandana DALRIVIK", shader, new Color32(25, 139, 150, 255), 0.17f);
            Surface seam = new Surface("Ourlet turquoise", shader, new Color32(96, 195, 188, 255), 0.15f);
            Surface iris = new Surface("Iris doré", shader, new Color32(224, 175, 75, 255), 0.45f);
            orange.Ellipsoid(new Vector3(0f, 0.14f, -0.05f), new Vector3(0.225f, 0.225f, 0.39f));
            // Three stripes 0.108 apart along z, starting at -0.23, each a little narrower than
            // the one before.
            for (int i = 0; i < 3; i++)
                stripes.CoatStripe(-0.23f + i * 0.108f, 0.045f - i * 0.004f);
            cream.Ellipsoid(new Vector3(0f, 0.17f, 0.18f), new Vector3(0.19f, 0.19f, 0.18f));
            foreach (float side in new[] { -1f, 1f })
            {
                orange.Ellipsoid(new Vector3(side * 0.15f, 0.01f, 0.22f), new Vector3(0.084f, 0.12f, 0.16f));
                cream.Ellipsoid(new Vector3(side * 0.15f, -0.055f, 0.33f), new Vector3(0.086f, 0.082f, 0.11f));
                orange.Ellipsoid(new Vector3(side * 0.16f, 0.09f, -0.23f), new Vector3(0.095f, 0.14f, 0.16f));
            }
            // A curving rod on the -x side, ending in a short stripe-coloured tube and a cream
            // tip.
            orange.Rod(new[] { new Vector3(-0.02f, 0.16f, -0.37f), new Vector3(-0.15f, 0.09f, -0.46f), new Vector3(-0.28f, -0.06f, -0.41f), new Vector3(-0.34f, -0.19f, -0.29f) }, 0.067f);
            stripes.Tube(new Vector3(-0.34f, -0.19f, -0.29f), new Vector3(-0.355f, -0.23f, -0.23f), 0.067f, 12);
            cream.Rod(new[] { new Vector3(-0.355f, -0.23f, -0.23f), new Vector3(-0.35f, -0.245f, -0.16f) }, 0.065f);
            bandana.Ellipsoid(new Vector3(0f, 0.29f, 0.195f), new Vector3(0.218f, 0.081f, 0.207f));
            bandana.Prism(new[] { new Vector2(-0.17f, 0.31f), new Vector2(0.17f, 0.31f), new Vector2(0.02f, 0.115f) }, 0.34f, 0.401f, 0.01f);
            seam.Rod(new[] { new Vector3(-0.142f, 0.295f, 0.4f), new Vector3(0.02f, 0.137f, 0.403f), new Vector3(0.143f, 0.295f, 0.4f) }, 0.009f);
            bandana.Prism(new[] { new Vector2(-0.17f, 0.32f), new Vector2(-0.34f, 0.29f), new Vector2(-0.31f, 0.21f), new Vector2(-0.19f, 0.275f) }, 0.17f, 0.21f, 0.009f);
            bandana.Ellipsoid(new Vector3(-0.204f, 0.3f, 0.205f), new Vector3(0.055f, 0.05f, 0.05f));
            orange.Ellipsoid(new Vector3(0f, 0.46f, 0.21f), new Vector3(0.247f, 0.202f, 0.205f));
            // Both sides use the same coordinates; Mirror flips each fresh array's x for side -1.
            foreach (float side in new[] { -1f, 1f })
            {
                orange.Prism(Mirror(side, new Vector2(0.071f, 0.58f), new Vector2(0.211f, 0.761f), new Vector2(0.237f, 0.537f)), 0.12f, 0.282f, 0.018f);
                pink.Prism(Mirror(side, new Vector2(0.125f, 0.588f), new Vector2(0.201f, 0.698f), new Vector2(0.207f, 0.576f)), 0.277f, 0.287f, 0.003f);
                eyes.Ellipsoid(new Vector3(side * 0.106f, 0.495f, 0.38f), new Vector3(0.054f, 0.045f, 0.023f));
                iris.Ellipsoid(new Vector3(side * 0.106f, 0.494f, 0.393f), new Vector3(0.044f, 0.033f, 0.016f));
                eyes.Ellipsoid(new Vector3(side * 0.106f, 0.495f, 0.402f), new Vector3(0.017f, 0.028f, 0.01f));
                cream.Ellipsoid(new Vector3(side * 0.104f - 0.006f, 0.51f, 0.405f), new Vector3(0.011f, 0.012f, 0.006f));
                cream.Ellipsoid(new Vector3(side * 0.053f, 0.419f, 0.39f), new Vector3(0.079f, 0.063f, 0.048f));
                stripes.Rod(new[] { new Vector3(side * 0.119f, 0.588f, 0.309f), new Vector3(side * 0.085f, 0.555f, 0.373f) }, 0.017f);
            }
            cream.Ellipsoid(new Vector3(0f, 0.463f, 0.398f), new Vector3(0.036f, 0.065f, 0.025f));
            pink.Prism(new[] { new Vector2(-0.036f, 0.451f), new Vector2(0.036f, 0.451f), new Vector2(0f, 0.416f) }, 0.419f, 0.449f, 0.004f);
            return new[] { orange, cream, stripes, eyes, pink, bandana, seam, iris };
        }

        /// <summary>
        /// Builds a cylindrical object from tubes on one shared tilted axis starting at rear. Every
        /// piece is placed by its distance along direction, stacking from 0 up to 0.89.
        /// </summary>
        private static Surface[] BuildFlashlight(Shader shader)
        {
            Surface metal = new Surface("Corps anodisé", shader, new Color32(78, 91, 96, 255), 0.54f);
            Surface rubber = new Surface("Manchon en gomme", shader, new Color32(38, 44, 46, 255), 0.14f);
            Surface brass = new Surface("Bagues en laiton", shader, new Color32(191, 151, 85, 255), 0.66f);
            Surface optic = new Surface("Optique ambrée", shader, new Color32(247, 218, 153, 255), 0.89f);
            Surface reflector = new Surface("Réflecteur", shader, new Color32(198, 205, 195, 255), 0.76f);
            Vector3 direction = new Vector3(-0.33f, 0.86f, 0.39f).normalized;
            Vector3 rear = new Vector3(0.13f, -0.43f, 0.02f);
            metal.Tube(rear, rear + direction * 0.72f, 0.116f, 20);
            rubber.Tube(rear + direction * 0.08f, rear + direction * 0.48f, 0.124f, 20);
            // Five ridges, each 0.021 long and spaced 0.077 apart, with radius 0.13, slightly
            // wider than the 0.124 sleeve so they stand out of it.
            for (int ridge = 0; ridge < 5; ridge++)
                metal.Tube(rear + direction * (0.1f + ridge * 0.077f), rear + direction * (0.121f + ridge * 0.077f), 0.13f, 20);
            brass.Tube(rear, rear + direction * 0.043f, 0.128f, 20);
            metal.Tube(rear + direction * 0.57f, rear + direction * 0.72f, 0.164f, 20);
            rubber.Tube(rear + direction * 0.7f, rear + direction * 0.86f, 0.203f, 20);
            brass.Tube(rear + direction * 0.843f, rear + direction * 0.874f, 0.208f, 20);
            reflector.Tube(rear + direction * 0.873f, rear + direction * 0.881f, 0.182f, 20);
            optic.Tube(rear + direction * 0.881f, rear + direction * 0.89f, 0.139f, 20);
            brass.Ellipsoid(rear + direction * 0.51f + Vector3.forward * 0.113f, new Vector3(0.045f, 0.054f, 0.033f));
            return new[] { metal, rubber, brass, optic, reflector };
        }

        /// <summary>
        /// Builds a sphere of radius 0.342 from three latitude bands split at ±4 degrees, with a
        /// button of stacked tubes and a disc on the +z side.
        /// </summary>
        private static Surface[] BuildCapsule(Shader shader)
        {
            Surface red = new Surface("Émail vermillon", shader, new Color32(208, 43, 47, 255), 0.72f);
            Surface cream = new Surface("Ivoire laqué", shader, new Color32(239, 233, 217, 255), 0.57f);
            Surface seal = new Surface("Joint graphite", shader, new Color32(36, 37, 42, 255), 0.17f);
            Surface rim = new Surface("Bord satiné", shader, new Color32(167, 170, 169, 255), 0.58f);
            red.SphericalBand(0.342f, 4f, 90f);
            cream.SphericalBand(0.342f, -90f, -4f);
            seal.SphericalBand(0.342f, -4f, 4f);
            seal.Tube(new Vector3(0f, 0f, 0.312f), new Vector3(0f, 0f, 0.352f), 0.114f, 32);
            rim.Tube(new Vector3(0f, 0f, 0.351f), new Vector3(0f, 0f, 0.364f), 0.086f, 32);
            cream.Ellipsoid(new Vector3(0f, 0f, 0.365f), new Vector3(0.067f, 0.067f, 0.014f));
            return new[] { red, cream, seal, rim };
        }

        /// <summary>
        /// Builds an ellipsoid body with two mirrored side rails and a stepped lens facing +z.
        /// </summary>
        private static Surface[] BuildCore(Shader shader)
        {
            Surface ceramic = new Surface("Céramique usée", shader, new Color32(202, 207, 192, 255), 0.39f);
            Surface body = new Surface("Châssis", shader, new Color32(48, 59, 66, 255), 0.29f);
            Surface ring = new Surface("Collerette acier", shader, new Color32(130, 145, 146, 255), 0.64f);
            Surface iris = new Surface("Iris optique bleu", shader, new Color32(72, 188, 224, 255), 0.83f);
            Surface marks = new Surface("Repères orange", shader, new Color32(236, 145, 64, 255), 0.43f);
            ceramic.Ellipsoid(Vector3.zero, new Vector3(0.39f, 0.32f, 0.24f));
            foreach (float side in new[] { -1f, 1f })
            {
                body.Rod(new[] { new Vector3(side * 0.22f, 0.23f, 0.035f), new Vector3(side * 0.42f, 0.20f, 0.025f),
                    new Vector3(side * 0.47f, 0.13f, 0.025f), new Vector3(side * 0.47f, -0.14f, 0.025f),
                    new Vector3(side * 0.40f, -0.20f, 0.025f), new Vector3(side * 0.23f, -0.22f, 0.035f) }, 0.032f);
                marks.Tube(new Vector3(side * 0.47f, -0.085f, 0.025f), new Vector3(side * 0.47f, 0.085f, 0.025f), 0.039f, 12);
            }
            ring.Tube(new Vector3(0f, 0f, 0.16f), new Vector3(0f, 0f, 0.246f), 0.202f, 32);
            body.Tube(new Vector3(0f, 0f, 0.245f), new Vector3(0f, 0f, 0.26f), 0.172f, 32);
            iris.Ellipsoid(new Vector3(0f, 0f, 0.26f), new Vector3(0.130f, 0.130f, 0.045f));
            body.Ellipsoid(new Vector3(0f, 0f, 0.303f), new Vector3(0.049f, 0.049f, 0.008f));
            return new[] { ceramic, body, ring, iris, marks };
        }

        /// <summary>
        /// Builds a numbered icosahedron of radius 0.39. Faces take one of two materials, and each
        /// face's number is drawn with a third.
        /// </summary>
        private static Surface[] BuildDie(Shader shader)
        {
            Surface main = new Surface("Améthyste", shader, new Color32(110, 56, 143, 255), 0.60f);
            Surface facets = new Surface("Facettes prune", shader, new Color32(135, 69, 150, 255), 0.54f);
            Surface numbers = new Surface("Chiffres dorés", shader, new Color32(254, 220, 147, 255), 0.32f);
            // The twelve vertices are the cyclic permutations of (0, ±1, ±golden), the standard
            // regular icosahedron. faces lists its twenty triangles by vertex index.
            float golden = (1f + Mathf.Sqrt(5f)) * 0.5f;
            Vector3[] vertices = {
                new Vector3(-1, golden, 0), new Vector3(1, golden, 0), new Vector3(-1, -golden, 0),
                new Vector3(1, -golden, 0), new Vector3(0, -1, golden), new Vector3(0, 1, golden),
                new Vector3(0, -1, -golden), new Vector3(0, 1, -golden), new Vector3(golden, 0, -1),
                new Vector3(golden, 0, 1), new Vector3(-golden, 0, -1), new Vector3(-golden, 0, 1),
            };
            int[,] faces = {
                {0,11,5},{0,5,1},{0,1,7},{0,7,10},{0,10,11},{1,5,9},{5,11,4},{11,10,2},{10,7,6},{7,1,8},
                {3,9,4},{3,4,2},{3,2,6},{3,6,8},{3,8,9},{4,9,5},{2,4,11},{6,2,10},{8,6,7},{9,8,1},
            };
            // Rotates so the centroid of face 0 points along +Z, turning that face to the front.
            Quaternion alignTop = Quaternion.FromToRotation((vertices[0] + vertices[11] + vertices[5]).normalized, Vector3.forward);
            // Normalising puts every vertex on the unit sphere before scaling to 0.39.
            for (int i = 0; i < vertices.Length; i++) vertices[i] = alignTop * vertices[i].normalized * 0.39f;
            int[] value = new int[20];
            int next = 20;
            for (int face = 0; face < 20; face++)
            {
                Vector3 a = vertices[faces[face, 0]], b = vertices[faces[face, 1]], c = vertices[faces[face, 2]];
                Vector3 center = (a + b + c) / 3f;
                // Faces are numbered in list order from 20 downward. Each newly numbered face also
                // gives 21 minus its value to the face whose centroid is the negation of its own.
                // So face 0 gets 20 and its opposite 1, then the next unnumbered face gets 19 and
                // its opposite 2. Zero means not yet numbered.
                if (value[face] == 0)
                {
                    value[face] = next--;
                    for (int other = face + 1; other < 20; other++)
                    {
                        Vector3 otherCenter = center + (vertices[faces[other, 0]] + vertices[faces[other, 1]] + vertices[faces[other, 2]]) / 3f;
                        if (otherCenter.sqrMagnitude < 0.000001f) value[other] = 21 - value[face];
                    }
                }
                (face % 3 == 0 ? main : facets).Facet(a, b, c);
                // The number is centred on the face centroid, and the centroid's direction serves
                // as the face normal.
                numbers.FaceNumber(value[face], center, center.normalized);
            }
            return new[] { main, facets, numbers };
        }

        /// <summary>
        /// Adds fixed extra parts for some catalogue ids, passed without the prefix, to surfaces
        /// picked by hex colour key. Reading a key the catalogue lacks throws KeyNotFoundException,
        /// which fails the design. Ids without a case get nothing.
        /// </summary>
        private static void AddEquipmentDetails(string id, Dictionary<string, Surface> parts)
        {
            switch (id)
            {
                case "fallout":
                    // Moves only the geometry added so far; the bands added next keep their own
                    // depth.
                    foreach (Surface part in parts.Values) part.MoveForward(0.22f);
                    // One tall band centred at y 0, then two thin bands at y ±0.17.
                    parts["262D27"].Cuff(0f, 0.255f, 0.21f);
                    parts["717454"].Cuff(-0.17f, 0.27f, 0.033f);
                    parts["717454"].Cuff(0.17f, 0.27f, 0.033f);
                    break;
                case "resident":
                    // Mirrored pair: the left tube and the right tube take different colours, and
                    // each is topped by a short tube in a shared colour.
                    foreach (float sign in new[] { -1f, 1f })
                    {
                        Vector3 centre = new Vector3(sign * 0.15f, -0.02f, 0.22f);
                        parts[sign < 0f ? "F19279" : "76C9AF"].Tube(centre - Vector3.up * 0.14f, centre + Vector3.up * 0.12f, 0.067f, 16);
                        parts["D5C4A1"].Tube(centre + Vector3.up * 0.12f, centre + Vector3.up * 0.18f, 0.075f, 16);
                    }
                    break;
                case "deathstranding":
                    parts["D28D40"].Ellipsoid(new Vector3(0f, -0.016f, 0.18f), new Vector3(0.20f, 0.27f, 0.14f));
                    parts["FFE8A1"].Ellipsoid(new Vector3(-0.066f, 0.079f, 0.295f), new Vector3(0.029f, 0.065f, 0.019f));
                    break;
                case "joel":
                    parts["6E7953"].Ellipsoid(new Vector3(0f, -0.08f, 0.05f), new Vector3(0.30f, 0.35f, 0.20f));
                    parts["403F35"].Tube(new Vector3(0f, 0.26f, 0.055f), new Vector3(0f, 0.39f, 0.055f), 0.138f, 16);
                    break;
                case "warcraft":
                    parts["665153"].Ellipsoid(new Vector3(0f, -0.05f, 0f), new Vector3(0.48f, 0.26f, 0.3f));
                    // Two fans, at x -0.28 and 0.23. Each is ten triangles whose bases step π/5
                    // around a circle of radius 0.12 in the xz plane, all meeting at an apex
                    // offset by (0.09, 0.41, 0.115), which makes a leaning cone.
                    foreach (float x in new[] { -0.28f, 0.23f })
                    {
                        Vector3 tip = new Vector3(x, 0.1f, 0.17f);
                        for (int blade = 0; blade < 10; blade++)
                        {
                            float t0 = blade * Mathf.PI / 5f, t1 = (blade + 1) * Mathf.PI / 5f;
                            parts["DFD3A4"].Facet(tip + new Vector3(0.12f * Mathf.Cos(t1), 0f, 0.12f * Mathf.Sin(t1)),
                                tip + new Vector3(0.12f * Mathf.Cos(t0), 0f, 0.12f * Mathf.Sin(t0)), tip + new Vector3(0.09f, 0.41f, 0.115f));
                        }
                    }
                    break;
                case "isaac":
                    foreach (float x in new[] { -0.15f, 0.15f })
                        parts["D9637B"].Ellipsoid(new Vector3(x, 0.115f, 0.09f), new Vector3(0.185f, 0.165f, 0.104f));
                    break;
                case "dyinglight":
                    foreach (float y in new[] { -0.125f, 0.035f })
                        parts["C5A0FE"].Tube(new Vector3(-0.18f, y, 0.23f), new Vector3(0.18f, y, 0.23f), 0.041f, 12);
                    break;
                case "fbc":
                    foreach (float x in new[] { -0.22f, 0.22f })
                        parts["FCE3AE"].Tube(new Vector3(x, 0.15f, 0.14f), new Vector3(x, 0.15f, 0.215f), 0.036f, 8);
                    break;
                case "subnautica":
                    parts["303E52"].Tube(new Vector3(0.21f, 0.31f, 0f), new Vector3(0.21f, 0.48f, 0f), 0.029f, 10);
                    parts["DF854F"].Ellipsoid(new Vector3(0.21f, 0.48f, 0f), Vector3.one * 0.048f);
                    break;
                case "minecraft":
                    // Four sides make this tube a square bar running diagonally in the xy plane.
                    parts["B77B4C"].Tube(new Vector3(-0.39f, -0.46f, 0.074f), new Vector3(0.17f, 0.12f, 0.074f), 0.066f, 4);
                    break;
                case "phoenix":
                    parts["38272D"].Rod(new[] { new Vector3(-0.17f, 0.24f, -0.03f), new Vector3(-0.14f, 0.44f, -0.035f),
                        new Vector3(0.14f, 0.44f, -0.035f), new Vector3(0.17f, 0.24f, -0.03f) }, 0.031f);
                    break;
                case "ellie":
                // Two ids share this arch and differ only in half-width and colour key. It runs
                // from x -span back to z -0.22 and over to x +span.
                case "hades":
                    float span = id == "ellie" ? 0.140f : 0.460f;
                    parts[id == "ellie" ? "6B4A33" : "553132"].Rod(new[] { new Vector3(-span, 0.29f, 0.1f), new Vector3(-span, 0.36f, -0.08f),
                        new Vector3(-span * 0.6f, 0.35f, -0.22f), new Vector3(span * 0.6f, 0.35f, -0.22f), new Vector3(span, 0.36f, -0.08f), new Vector3(span, 0.29f, 0.1f) }, 0.021f);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Builds the headset Surfaces. EnsureTemplate places them as a hat using Offset, which
        /// stays zero for the headset because ReadCatalogue never sets it.
        /// </summary>
        private static Surface[] BuildHeadset()
        {
            Shader shader = Shader.Find("HDRP/Lit");
            if (shader == null) shader = Shader.Find("HDRP/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) throw new InvalidOperationException("Aucun shader compatible pour le casque.");

            Surface shell = new Surface("Coque bleu canard", shader, new Color32(39, 141, 153, 255), 0.40f);
            Surface border = new Surface("Bordure bleu nuit", shader, new Color32(22, 56, 69, 255), 0.27f);
            Surface inside = new Surface("Intérieur vert d'eau", shader, new Color32(170, 216, 202, 255), 0.38f);
            Surface foam = new Surface("Mousse graphite", shader, new Color32(43, 59, 66, 255), 0.19f);
            Surface cream = new Surface("Attaches crème", shader, new Color32(230, 221, 194, 255), 0.30f);
            Surface coral = new Surface("Voyant corail", shader, new Color32(255, 139, 108, 255), 0.44f);

            // Each side gets the same ear shapes. Mirror flips x for side -1, which also reverses
            // the winding that Prism then corrects.
            foreach (float side in new[] { -1f, 1f })
            {
                Vector2[] neckShape = Mirror(side, new Vector2(0.221f, 0.996f), new Vector2(0.258f, 1.165f), new Vector2(0.442f, 1.555f),
                    new Vector2(0.502f, 1.599f), new Vector2(0.548f, 1.564f), new Vector2(0.705f, 1.167f), new Vector2(0.692f, 1.061f), new Vector2(0.625f, 1.006f));
                border.Prism(neckShape, -0.145f, 0.111f, 0.028f);
                // The shell plate is the border outline shrunk to 88% toward its vertex average
                // and set in front of it.
                shell.Prism(ScaleOutline(neckShape, 0.88f), 0.095f, 0.16f, 0.019f);

                Vector2[] padShape = Mirror(side, new Vector2(0.342f, 1.116f), new Vector2(0.364f, 1.226f), new Vector2(0.481f, 1.455f),
                    new Vector2(0.51f, 1.485f), new Vector2(0.593f, 1.256f), new Vector2(0.617f, 1.163f), new Vector2(0.579f, 1.118f), new Vector2(0.453f, 1.097f));
                inside.Prism(padShape, 0.147f, 0.178f, 0.007f);
                border.Ellipsoid(new Vector3(side * 0.503f, 1.049f, 0.112f), new Vector3(0.136f, 0.080f, 0.092f));
                cream.Ellipsoid(new Vector3(side * 0.557f, 1.038f, 0.195f), new Vector3(0.023f, 0.023f, 0.010f));
                shell.Ellipsoid(new Vector3(side * 0.545f, 0.710f, -0.102f), new Vector3(0.102f, 0.158f, 0.162f));
            }

            // Nine points arching over the top from one side to the other, symmetric about x 0.
            Vector3[] band = {
                new Vector3(-0.560f, 0.712f, -0.109f), new Vector3(-0.515f, 0.871f, -0.114f), new Vector3(-0.393f, 0.993f, -0.115f),
                new Vector3(-0.209f, 1.059f, -0.115f), new Vector3(0.000f, 1.083f, -0.115f), new Vector3(0.209f, 1.059f, -0.115f),
                new Vector3(0.393f, 0.993f, -0.115f), new Vector3(0.515f, 0.871f, -0.114f), new Vector3(0.560f, 0.712f, -0.109f),
            };
            border.Rod(band, 0.050f);
            // Everything from here on sits only on the +x side.
            border.Ellipsoid(new Vector3(0.597f, 0.576f, -0.048f), new Vector3(0.087f, 0.157f, 0.151f));
            shell.Ellipsoid(new Vector3(0.660f, 0.576f, -0.048f), new Vector3(0.046f, 0.118f, 0.117f));
            coral.Ellipsoid(new Vector3(0.704f, 0.612f, -0.004f), new Vector3(0.009f, 0.024f, 0.024f));
            // A rod running from the side forward to z 0.612, ending at the foam and cream pieces
            // below.
            border.Rod(new[] { new Vector3(0.632f, 0.532f, 0.024f), new Vector3(0.676f, 0.469f, 0.226f), new Vector3(0.649f, 0.379f, 0.453f), new Vector3(0.524f, 0.319f, 0.612f) }, 0.032f);
            shell.Tube(new Vector3(0.652f, 0.501f, 0.087f), new Vector3(0.668f, 0.483f, 0.159f), 0.041f, 10);
            foam.Ellipsoid(new Vector3(0.476f, 0.313f, 0.634f), new Vector3(0.098f, 0.055f, 0.061f));
            cream.Tube(new Vector3(0.489f, 0.310f, 0.631f), new Vector3(0.513f, 0.311f, 0.628f), 0.057f, 12);
            coral.Ellipsoid(new Vector3(0.446f, 0.324f, 0.688f), new Vector3(0.019f, 0.014f, 0.007f));
            return new[] { border, shell, inside, foam, cream, coral };
        }

        /// <summary>
        /// Multiplies each x by side in place and returns the same array. With params, each call
        /// gets a new array, so side -1 mirrors without touching other calls' data.
        /// </summary>
        private static Vector2[] Mirror(float side, params Vector2[] shape)
        {
            for (int i = 0; i < shape.Length; i++)
            {
                shape[i].x *= side;
            }
            return shape;
        }

        /// <summary>
        /// Pulls each point toward the plain average of the points and returns a new array. For
        /// example, amount 0.88 moves (1, 0) around a centre of (0, 0) to (0.88, 0).
        /// </summary>
        private static Vector2[] ScaleOutline(Vector2[] outline, float amount)
        {
            Vector2 centre = Vector2.zero;
            foreach (Vector2 point in outline) centre += point;
            centre /= outline.Length;
            Vector2[] scaled = new Vector2[outline.Length];
            for (int i = 0; i < scaled.Length; i++) scaled[i] = Vector2.Lerp(centre, outline[i], amount);
            return scaled;
        }

        /// <summary>
        /// Collects model-space triangles for one material and turns them into a mesh on the first
        /// Attach. The mesh is built only once, so all geometry calls must come before that first
        /// Attach. Builders append vertices and refer to them by absolute index, so earlier indices
        /// stay valid as more shapes are added.
        /// </summary>
        private sealed class Surface
        {
            /// <summary>
            /// One noise texture shared by every Surface, built once per session.
            /// </summary>
            private static Texture2D grain;
            private readonly Material material;
            private readonly List<Vector3> points = new List<Vector3>();
            private readonly List<int> triangles = new List<int>();
            private Mesh mesh;

            /// <summary>
            /// Only shaders that expose _BaseColorMap get the grain; the rest keep a flat colour.
            /// </summary>
            internal void ApplyFinish()
            {
                if (!material.HasProperty("_BaseColorMap")) return;
                if (grain == null)
                {
                    grain = new Texture2D(64, 64, TextureFormat.RGBA32, true);
                    grain.name = "DALRIVIK - grain de surface";
                    grain.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // The fixed seed gives the same grain pattern on every run.
                    System.Random random = new System.Random(1723);
                    Color32[] pixels = new Color32[64 * 64];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        // Brightness 222 to 255 keeps each texel near white, so the colour varies
                        // only slightly.
                        byte brightness = (byte)random.Next(222, 256);
                        pixels[i] = new Color32(brightness, brightness, brightness, 255);
                    }
                    grain.SetPixels32(pixels);
                    // Generates mipmaps and drops the CPU copy, so the pixels cannot be changed
                    // afterwards.
                    grain.Apply(true, true);
                }
                material.SetTexture("_BaseColorMap", grain);
            }

            /// <summary>
            /// The colour is written to every colour property the chosen shader might use, so any
            /// of the three fallback shaders shows it. Smoothness and a small metallic value are
            /// set only where those properties exist.
            /// </summary>
            internal Surface(string name, Shader shader, Color32 color, float smoothness)
            {
                material = new Material(shader);
                material.name = name; material.hideFlags = HideFlags.DontUnloadUnusedAsset; material.color = color;
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.06f);
            }

            private int Vertex(Vector3 point)
            {
                points.Add(point);
                return points.Count - 1;
            }

            private void Tri(int a, int b, int c)
            {
                triangles.Add(a); triangles.Add(b); triangles.Add(c);
            }

            /// <summary>
            /// Joins two rings of count vertices with two triangles per side, wrapping the last
            /// vertex back to the first. With count 4, step 3 joins vertex 3 to vertex 0.
            /// </summary>
            private void Connect(int first, int second, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    int next = (i + 1) % count;
                    Tri(first + i, first + next, second + next);
                    Tri(first + i, second + next, second + i);
                }
            }

            /// <summary>
            /// Closes a ring with a fan from a new centre vertex. front picks the winding, so the
            /// two ends of a shape face opposite ways.
            /// </summary>
            private void Cap(int start, int count, Vector3 middle, bool front)
            {
                int centre = Vertex(middle);
                for (int i = 0; i < count; i++)
                {
                    int current = start + i, next = start + (i + 1) % count;
                    if (front) Tri(centre, current, next);
                    else Tri(centre, next, current);
                }
            }

            /// <summary>
            /// Turns a flat outline into a slab between z back and z front. Side walls join the two
            /// rings, and both caps are filled by ear clipping so concave outlines work. When no
            /// ear can be found, as with a self-crossing outline, it throws and the whole design
            /// fails.
            /// </summary>
            internal void Extrude(Vector2[] outline, float back, float front)
            {
                // Twice the signed area by the shoelace sum. A negative value means clockwise, so
                // the outline is reversed in place, which changes the caller's array too.
                float area = 0f;
                for (int i = 0; i < outline.Length; i++) area += Cross(outline[i], outline[(i + 1) % outline.Length]);
                if (area < 0f) Array.Reverse(outline);
                // backRing is the ring at z = back, and the ring at z = front follows it.
                int backRing = points.Count;
                foreach (Vector2 point in outline) Vertex(new Vector3(point.x, point.y, back));
                foreach (Vector2 point in outline) Vertex(new Vector3(point.x, point.y, front));
                Connect(backRing, backRing + outline.Length, outline.Length);
                List<int> remaining = new List<int>(outline.Length);
                for (int i = 0; i < outline.Length; i++) remaining.Add(i);
                while (remaining.Count > 2)
                {
                    bool clipped = false;
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        int a = remaining[(i + remaining.Count - 1) % remaining.Count], b = remaining[i], c = remaining[(i + 1) % remaining.Count];
                        // Reflex or straight corners are not ears.
                        if (Cross(outline[b] - outline[a], outline[c] - outline[a]) <= 0f) continue;
                        // Nor is a corner whose triangle contains another remaining point,
                        // including points on its edges.
                        if (remaining.Exists(delegate(int p) { return p != a && p != b && p != c && InTriangle(outline[p], outline[a], outline[b], outline[c]); })) continue;
                        // The back cap winds opposite to the front so each faces outward.
                        Tri(backRing + a, backRing + c, backRing + b);
                        int frontRing = backRing + outline.Length; Tri(frontRing + a, frontRing + b, frontRing + c);
                        // The scan restarts after each clip, since the neighbours have changed.
                        remaining.RemoveAt(i); clipped = true; break;
                    }
                    if (!clipped) throw new InvalidDataException("Contour de cosmétique invalide pour " + material.name);
                }
            }

            /// <summary>
            /// Tests against a counter-clockwise triangle. The small tolerance counts points on an
            /// edge as inside.
            /// </summary>
            private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
            {
                return Cross(b - a, p - a) >= -0.0000001f && Cross(c - b, p - b) >= -0.0000001f && Cross(a - c, p - c) >= -0.0000001f;
            }

            /// <summary>
            /// The z component of the 2D cross product; it is positive when b lies
            /// counter-clockwise of a.
            /// </summary>
            private static float Cross(Vector2 a, Vector2 b)
            {
                return a.x * b.y - a.y * b.x;
            }
            /// <summary>
            /// Lays a tapered stripe on the figure's body at depth z. Thirteen columns sweep from
            /// -1.20 to 1.32 radians around the body, with longitude 0 on top, and each column
            /// places a vertex either side of z. The 0.229 radius sits just outside the body's
            /// 0.225, and (sliceZ + 0.05) / 0.39 is the body's normalised depth.
            /// </summary>
            internal void CoatStripe(float z, float width)
            {
                int first = points.Count;
                const int columns = 12;
                for (int column = 0; column <= columns; column++)
                {
                    float along = column / (float)columns;
                    float longitude = Mathf.Lerp(-1.20f, 1.32f, along);
                    float wave = 0.026f * Mathf.Cos(longitude * 2f);
                    // The width tapers from 0.08 × width at both ends to 0.5 × width in the
                    // middle, where the sine reaches 1.
                    float stripeWidth = width * (0.08f + 0.42f * Mathf.Sin(Mathf.PI * along));
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float sliceZ = z + wave + side * stripeWidth;
                        // The cross-section scale of the body at this depth. Slices must stay
                        // within the body's depth range, or the square root gets a negative
                        // argument.
                        float ringScale = Mathf.Sqrt(1f - Mathf.Pow((sliceZ + 0.05f) / 0.39f, 2f));
                        Vertex(new Vector3(0.229f * ringScale * Mathf.Sin(longitude), 0.14f + 0.229f * ringScale * Mathf.Cos(longitude), sliceZ));
                    }
                    if (column == 0) continue;
                    // Each column after the first adds a quad joining it to the previous column's
                    // pair.
                    int previous = first + (column - 1) * 2;
                    Tri(previous, previous + 1, previous + 2);
                    Tri(previous + 2, previous + 1, previous + 3);
                }
            }

            /// <summary>
            /// Builds part of a sphere between two latitudes in degrees, with at most 9 degrees per
            /// slice: 4 to 90 gives ceil(86 / 9) = 10 slices. A latitude of exactly ±90 becomes one
            /// pole vertex fanned to the next ring. Lerp returns the end values exactly, so a band
            /// ending at 90 gets its pole. An end that doesn't reach a pole stays open.
            /// </summary>
            internal void SphericalBand(float radius, float from, float to)
            {
                int slices = Mathf.CeilToInt((to - from) / 9f);
                int previous = -1;
                bool previousPole = false;
                for (int slice = 0; slice <= slices; slice++)
                {
                    float latitude = Mathf.Lerp(from, to, slice / (float)slices);
                    bool pole = Mathf.Abs(latitude) == 90f;
                    int start = points.Count;
                    const int columns = 32;
                    float phi = latitude * Mathf.Deg2Rad;
                    for (int column = 0; column < (pole ? 1 : columns); column++)
                    {
                        float theta = 2f * Mathf.PI * column / columns;
                        Vertex(radius * new Vector3(Mathf.Cos(phi) * Mathf.Cos(theta), Mathf.Sin(phi), Mathf.Cos(phi) * Mathf.Sin(theta)));
                    }
                    if (previous >= 0)
                    {
                        if (previousPole || pole)
                        {
                            for (int column = 0; column < columns; column++)
                            {
                                int next = (column + 1) % columns;
                                if (previousPole) Tri(previous, start + column, start + next);
                                else Tri(start, previous + next, previous + column);
                            }
                        }
                        else Connect(start, previous, columns);
                    }
                    previous = start;
                    previousPole = pole;
                }
            }

            /// <summary>
            /// Splits every triangle that straddles x = 0 into a piece on each side, then pushes
            /// each vertex forward by 0.09 − 0.34 |x| to fold a crease along x = 0. A vertex at x
            /// 0.2 moves 0.022 and one at x 0 moves 0.09. Splitting first puts the crease on real
            /// edges, not across triangles.
            /// </summary>
            internal void RidgeShield()
            {
                int total = triangles.Count;
                int[] old = triangles.ToArray();
                triangles.Clear();
                for (int index = 0; index < total; index += 3)
                {
                    int a = old[index], b = old[index + 1], c = old[index + 2];
                    // Triangles wholly on one side, including those only touching x = 0, are kept
                    // as they are.
                    if (Mathf.Min(points[a].x, Mathf.Min(points[b].x, points[c].x)) >= 0f
                        || Mathf.Max(points[a].x, Mathf.Max(points[b].x, points[c].x)) <= 0f)
                    {
                        Tri(a, b, c); continue;
                    }
                    int[] source = { a, b, c };
                    foreach (int half in new[] { -1, 1 })
                    {
                        List<int> side = new List<int>(4);
                        for (int corner = 0; corner < 3; corner++)
                        {
                            int current = source[corner], next = source[(corner + 1) % 3];
                            float currentX = points[current].x, nextX = points[next].x;
                            if (half * currentX >= 0f) side.Add(current);
                            // Where an edge crosses x = 0, a new vertex is placed at t = currentX
                            // / (currentX − nextX). From x 0.1 to x −0.3, t is 0.25.
                            if (currentX * nextX < 0f) side.Add(Vertex(Vector3.Lerp(points[current], points[next], currentX / (currentX - nextX))));
                        }
                        // Each side holds three or four corners and is fanned from its first
                        // corner.
                        for (int fan = 2; fan < side.Count; fan++) Tri(side[0], side[fan - 1], side[fan]);
                    }
                }
                for (int i = 0; i < points.Count; i++)
                {
                    Vector3 point = points[i];
                    point.z += 0.09f - 0.34f * Mathf.Abs(point.x);
                    points[i] = point;
                }
            }

            /// <summary>
            /// Each facet gets its own three vertices, so RecalculateNormals gives it flat shading.
            /// </summary>
            internal void Facet(Vector3 a, Vector3 b, Vector3 c)
            {
                Tri(Vertex(a), Vertex(b), Vertex(c));
            }

            /// <summary>
            /// Draws a number as seven-segment digits built from thin triangle pairs lying on the
            /// face. shapes holds one bitmask per digit, where bit i lights segment i. Each segment
            /// joins two of six dots on a 2 × 4 grid, scaled by 0.029 to a digit 0.058 wide and
            /// 0.116 tall.
            /// </summary>
            internal void FaceNumber(int number, Vector3 center, Vector3 normal)
            {
                int[] shapes = { 63, 6, 91, 79, 102, 109, 125, 7, 127, 111 };
                Vector2[] dots = { new Vector2(-1, 2), new Vector2(1, 2), new Vector2(1, 0), new Vector2(1, -2), new Vector2(-1, -2), new Vector2(-1, 0) };
                int[] starts = { 0, 1, 2, 3, 4, 5, 5 }, ends = { 1, 2, 3, 4, 5, 0, 2 };
                // The text's up is world up flattened onto the face, or world forward when the
                // face points nearly straight up or down.
                Vector3 vertical = Vector3.ProjectOnPlane(Vector3.up, normal);
                if (vertical.sqrMagnitude < 0.001f) vertical = Vector3.ProjectOnPlane(Vector3.forward, normal);
                vertical.Normalize();
                Vector3 horizontal = Vector3.Cross(vertical, normal);
                string text = number.ToString(CultureInfo.InvariantCulture);
                for (int digit = 0; digit < text.Length; digit++)
                {
                    // Digits are 0.085 apart along horizontal and centred, so a two-digit number sits
                    // at ±0.0425. The 0.0015 lift keeps them just above the face.
                    Vector3 baseCenter = center + normal * 0.0015f + horizontal * ((digit - (text.Length - 1) * 0.5f) * 0.085f);
                    for (int segment = 0; segment < 7; segment++)
                    {
                        if ((shapes[text[digit] - '0'] & (1 << segment)) == 0) continue;
                        Vector2 fromDot = dots[starts[segment]], toDot = dots[ends[segment]];
                        Vector3 start = baseCenter + 0.029f * (fromDot.x * horizontal + fromDot.y * vertical);
                        Vector3 end = baseCenter + 0.029f * (toDot.x * horizontal + toDot.y * vertical);
                        // Offsets 0.006 either way across the segment in the face plane, so
                        // strokes are 0.012 wide.
                        Vector3 side = 0.006f * Vector3.Cross(normal, (end - start).normalized);
                        Facet(start - side, end - side, end + side);
                        Facet(start - side, end + side, start + side);
                    }
                }
            }

            /// <summary>
            /// Shifts only the vertices added so far.
            /// </summary>
            internal void MoveForward(float z)
            {
                for (int i = 0; i < points.Count; i++) points[i] += Vector3.forward * z;
            }

            /// <summary>
            /// Builds a band around the y axis at height y. Rings 0 and 1 use the outer radius and
            /// rings 2 and 3 sit 0.035 further in; rings 0 and 3 are at y + thickness, rings 1 and
            /// 2 at y − thickness. Joining 0 to 1 to 2 to 3 and back to 0 closes a rectangular
            /// cross-section.
            /// </summary>
            internal void Cuff(float y, float radius, float thickness)
            {
                int first = points.Count;
                for (int ring = 0; ring < 4; ring++)
                    for (int column = 0; column < 24; column++)
                    {
                        float theta = column * 2f * Mathf.PI / 24f;
                        float localRadius = ring < 2 ? radius : radius - 0.035f;
                        float x = localRadius * Mathf.Cos(theta), ringY = y + (ring == 0 || ring == 3 ? thickness : -thickness);
                        Vertex(new Vector3(x, ringY, localRadius * Mathf.Sin(theta)));
                    }
                for (int ring = 0; ring < 4; ring++) Connect(first + ring * 24, first + ((ring + 1) % 4) * 24, 24);
            }

            /// <summary>
            /// Extrudes an outline with bevelled edges using four rings: the inset outline at back,
            /// the full outline at back + bevel and at front − bevel, and the inset again at front.
            /// The caps are fans from the vertex average, so every edge must be visible from that
            /// point. A clockwise outline is first reversed in place.
            /// </summary>
            internal void Prism(Vector2[] outline, float back, float front, float bevel)
            {
                Vector2 centre = Vector2.zero; float area = 0f;
                for (int i = 0; i < outline.Length; i++) { centre += outline[i]; Vector2 next = outline[(i + 1) % outline.Length]; area += outline[i].x * next.y - outline[i].y * next.x; }
                // Only the reversal is conditional. The centre division always runs, and the order
                // doesn't affect it.
                if (area < 0f) Array.Reverse(outline); centre /= outline.Length;
                Vector2[] inset = ScaleOutline(outline, 0.92f);
                int count = outline.Length, start = points.Count;
                foreach (Vector2 point in inset) Vertex(new Vector3(point.x, point.y, back));
                foreach (Vector2 point in outline) Vertex(new Vector3(point.x, point.y, back + bevel));
                foreach (Vector2 point in outline) Vertex(new Vector3(point.x, point.y, front - bevel));
                foreach (Vector2 point in inset) Vertex(new Vector3(point.x, point.y, front));
                Connect(start, start + count, count); Connect(start + count, start + 2 * count, count); Connect(start + 2 * count, start + 3 * count, count);
                Cap(start, count, new Vector3(centre.x, centre.y, back), false); Cap(start + 3 * count, count, new Vector3(centre.x, centre.y, front), true);
            }

            /// <summary>
            /// Builds a capped cylinder with sides facets between two points. When the axis is
            /// within about 26 degrees of vertical, the frame uses world right instead of up,
            /// avoiding a near-zero cross product.
            /// </summary>
            internal void Tube(Vector3 start, Vector3 end, float radius, int sides)
            {
                Vector3 axis = (end - start).normalized;
                Vector3 reference = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
                Vector3 first = Vector3.Cross(axis, reference).normalized;
                Vector3 second = Vector3.Cross(axis, first);
                int baseIndex = points.Count;
                foreach (Vector3 point in new[] { start, end })
                    for (int side = 0; side < sides; side++)
                    {
                        float theta = 2f * Mathf.PI * side / sides;
                        Vertex(point + radius * (Mathf.Cos(theta) * first + Mathf.Sin(theta) * second));
                    }
                Connect(baseIndex, baseIndex + sides, sides);
                Cap(baseIndex, sides, start, false);
                Cap(baseIndex + sides, sides, end, true);
            }

            /// <summary>
            /// Chains 10-sided tubes along the path and puts a sphere of the same radius at every
            /// point, filling gaps at bends and rounding the ends. A one-point path gives a lone
            /// sphere.
            /// </summary>
            internal void Rod(Vector3[] path, float radius)
            {
                for (int i = 1; i < path.Length; i++) Tube(path[i - 1], path[i], radius, 10);
                Vector3 joint = Vector3.one * radius;
                foreach (Vector3 point in path) Ellipsoid(point, joint);
            }

            /// <summary>
            /// A UV sphere scaled per axis: a top pole, seven rings of twelve vertices at latitudes
            /// π·ring / 8, and a bottom pole, 86 vertices in all. lastRing is the seventh ring,
            /// next to the bottom pole.
            /// </summary>
            internal void Ellipsoid(Vector3 center, Vector3 radius)
            {
                int top = Vertex(center + Vector3.up * radius.y);
                int first = points.Count;
                for (int ring = 1; ring < 8; ring++)
                {
                    float latitude = Mathf.PI * ring / 8f;
                    for (int side = 0; side < 12; side++)
                    {
                        float theta = 2f * Mathf.PI * side / 12f;
                        Vertex(center + new Vector3(radius.x * Mathf.Sin(latitude) * Mathf.Cos(theta), radius.y * Mathf.Cos(latitude), radius.z * Mathf.Sin(latitude) * Mathf.Sin(theta)));
                    }
                }
                int lastRing = first + 6 * 12, bottom = Vertex(center - Vector3.up * radius.y);
                for (int side = 0; side < 12; side++)
                {
                    int next = (side + 1) % 12;
                    Tri(top, first + next, first + side);
                    Tri(bottom, lastRing + side, lastRing + next);
                }
                for (int ring = 0; ring < 6; ring++) Connect(first + ring * 12, first + (ring + 1) * 12, 12);
            }

            /// <summary>
            /// Builds the mesh on the first call and reuses it, and the material, for every later
            /// anchor. UVs are a planar projection skewed by depth and scaled by 1.6 to tile the
            /// grain. UploadMeshData(true) frees the CPU copy.
            /// </summary>
            internal void Attach(Transform anchor)
            {
                if (mesh == null)
                {
                    mesh = new Mesh(); mesh.name = material.name; mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    mesh.SetVertices(points); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
                    List<Vector2> uv = new List<Vector2>(points.Count);
                    foreach (Vector3 point in points) uv.Add(new Vector2(point.x + 0.55f * point.z, point.y + 0.34f * point.z) * 1.6f);
                    mesh.SetUVs(0, uv);
                    mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                }
                GameObject piece = new GameObject(material.name); piece.transform.SetParent(anchor, false);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }
    }
}
