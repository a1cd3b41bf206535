/*
 * Runs the DALRIVIK cosmetics plug-in end to end on the stub engine and checks what it leaves
 * behind: log lines on the console, entries in CosmeticRegistry, the spawned hierarchy and the
 * vertices of the meshes it builds. Load sets the disabled list and adds the plug-in component.
 * Rig builds a posed skeleton, Wear applies a cosmetic through it and returns the model node, and
 * MeshOf and Pieces read that node's children. The constructor captures Console.Out before the
 * test body runs, and Dispose refills shared static objects in place, because the plug-in and
 * MoreCompany hold the very same instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MoreCompany;
using MoreCompany.Cosmetics;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in, its patches and the registry are static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DallaRen.Tests
{
    /// <summary>
    /// Drives the plug-in as the start does: the loader adds it to a GameObject, MoreCompany
    /// populates its menu and a player wears cosmetics. Each test leaves the registry, the
    /// disabled list, the shaders and the patches as it found them.
    /// </summary>
    public sealed class CosmetiquesDALRIVIKTests : IDisposable
    {
        private const string HeadsetId = "dallaren.casque_chat_micro";
        private const string Plugin = "Cosmétiques des Créateurs de Compagnie";
        /// <summary>
        /// Facing turns the body about more than one axis, with forward toward (1, 0.2, 2) and up
        /// tilted, so a model that lines up with it cannot be relying on an upright rig facing +z.
        /// </summary>
        private static readonly Quaternion Facing = Quaternion.LookRotation(new Vector3(1f, 0.2f, 2f), new Vector3(0.3f, 1f, 0f));
        /// <summary>
        /// This is the live static dictionary, not a copy: tests edit it and Dispose refills it.
        /// </summary>
        private readonly Dictionary<string, CosmeticInstance> registry = CosmeticRegistry.cosmeticInstances;
        /// <summary>
        /// xUnit builds a fresh instance for every test, so this snapshot and the one of
        /// Shader.shipped are taken before that test's Load and hold the state to restore.
        /// </summary>
        private readonly Dictionary<string, CosmeticInstance> registered = new Dictionary<string, CosmeticInstance>(CosmeticRegistry.cosmeticInstances);
        private readonly Dictionary<string, string[]> shaders = new Dictionary<string, string[]>(Shader.shipped);
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        public CosmetiquesDALRIVIKTests()
        {
            // Every log assertion reads this writer, so the capture has to start before Load runs.
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            // Removes whatever the plug-in patched under its Harmony id, so the next test's Load
            // starts from unpatched methods instead of adding a second set of patches.
            new Harmony("fr.dallaren.casque").UnpatchAll("fr.dallaren.casque");
            MainClass.disabledCosmetics.Value = "";
            // The dictionary is cleared and refilled rather than replaced, since registry is the
            // dictionary that CosmeticRegistry itself uses.
            registry.Clear();
            foreach (KeyValuePair<string, CosmeticInstance> entry in registered) registry.Add(entry.Key, entry.Value);
            RestoreShaders();
        }

        private void RestoreShaders()
        {
            // Shader.shipped is static readonly and read by Shader.Find, so it is emptied and
            // refilled rather than reassigned.
            Shader.shipped.Clear();
            foreach (KeyValuePair<string, string[]> shader in shaders) Shader.shipped.Add(shader.Key, shader.Value);
        }

        private static void Load(string disabled = "")
        {
            // The disabled list is set first because registration is complete once AddComponent
            // returns, which runs the component's Awake at once.
            MainClass.disabledCosmetics.Value = disabled;
            new GameObject("BepInEx_Manager").AddComponent<CosmetiquesDALRIVIK>();
        }

        /// <summary>
        /// A standing player turned by facing. Each bone is placed in the world and points its own
        /// way, as in a real rig, so only the bones' positions give the body frame.
        /// </summary>
        private static CosmeticApplication Rig(Quaternion facing, bool shoulders = true)
        {
            // Each bone is parented with worldPositionStays false first, and then its world
            // rotation and position are written. In the other order the world values would be kept
            // as local ones and shifted by the parent's placement.
            Transform Bone(string name, Transform parent, float x, float y, float z)
            {
                Transform bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                // Every bone gets the same tilt from up toward (1, 2, 3), so a bone's own axes say
                // nothing about the body.
                bone.rotation = Quaternion.FromToRotation(Vector3.up, new Vector3(1f, 2f, 3f));
                bone.position = facing * new Vector3(x, y, z);
                return bone;
            }
            CosmeticApplication rig = new GameObject("Player").AddComponent<CosmeticApplication>();
            // Before facing is applied, the hip sits at height 1, the chest at 1.4 and the head at
            // 1.7, with thighs and shoulders either side on x. The right forearm runs from (0.25,
            // 1.2, 0) to a hand 0.25 lower, and +x is the body's right.
            rig.hip = Bone("hip", rig.transform, 0f, 1f, 0f);
            Bone("thigh.L", rig.hip, -0.1f, 0.95f, 0f);
            Bone("thigh.R", rig.hip, 0.1f, 0.95f, 0f);
            rig.chest = Bone("chest", rig.hip, 0f, 1.4f, 0f);
            // Only the last no-direction test leaves the shoulders out, to see a chest model left
            // untouched.
            if (shoulders) Bone("shoulder.L", rig.chest, -0.2f, 1.5f, 0f);
            if (shoulders) Bone("shoulder.R", rig.chest, 0.2f, 1.5f, 0f);
            rig.head = Bone("head", rig.chest, 0f, 1.7f, 0f);
            rig.lowerArmRight = Bone("lowerArmRight", rig.chest, 0.25f, 1.2f, 0f);
            Bone("hand.R", rig.lowerArmRight, 0.25f, 0.95f, 0f);
            return rig;
        }

        private static Transform Wear(CosmeticApplication rig, string id)
        {
            // A refused apply fails the test. Find reaches only direct children, so the model node
            // has to sit right under the spawned cosmetic.
            Assert.True(rig.ApplyCosmetic(id, true));
            return rig.spawnedCosmetics[rig.spawnedCosmetics.Count - 1].transform.Find("DALRIVIK Model");
        }

        private static Mesh MeshOf(Transform model, string piece)
        {
            return model.Find(piece).gameObject.GetComponent<MeshFilter>().sharedMesh;
        }

        private static string[] Pieces(Transform model)
        {
            return Enumerable.Range(0, model.childCount).Select(i => model.GetChild(i).name).ToArray();
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Positions are compared by distance, at most 0.0001, because they pass through
            // several quaternion products and are not exact.
            Assert.True((expected - actual).magnitude < 0.0001f, "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void LoadRegistersEveryDesignAsAnInactiveTemplateWithItsIcon()
        {
            // The log line reads registered out of total: 21/21 here, and 19/21 when two ids are
            // disabled in the next test.
            Load();
            Assert.Contains("[Info: " + Plugin + "] Cosmétiques DALRIVIK enregistrés : 21/21", log.ToString());
            Assert.Equal(21, registry.Count);
            Transform root = registry[HeadsetId].transform.parent;
            Assert.Equal("DALRIVIK Cosmetic Templates", root.name);
            foreach (KeyValuePair<string, CosmeticInstance> entry in registry)
            {
                Assert.StartsWith("dallaren.", entry.Key);
                Assert.Equal(entry.Key, entry.Value.cosmeticId);
                Assert.False(entry.Value.gameObject.activeSelf);
                Assert.Same(root, entry.Value.transform.parent);
                Assert.Equal(16, entry.Value.icon.width);
            }
            Assert.Equal(CosmeticType.HAT, registry[HeadsetId].cosmeticType);
            Assert.Equal(CosmeticType.R_LOWER_ARM, registry["dallaren.fallout"].cosmeticType);
        }

        [Fact]
        public void DisabledIdsAreTrimmedMatchedIgnoringCaseAndNeverRegistered()
        {
            // The list has stray spaces and mixed case, yet both ids are dropped, and the keys
            // that are registered are all lower case.
            Load(" DALLAREN.Fallout ,dallaren.BG3");
            Assert.Contains("Cosmétiques DALRIVIK enregistrés : 19/21", log.ToString());
            Assert.False(registry.ContainsKey("dallaren.fallout"));
            Assert.False(registry.ContainsKey("dallaren.bg3"));
            CosmeticApplication rig = Rig(Quaternion.identity);
            Assert.False(rig.ApplyCosmetic("dallaren.fallout", true));
            // The menu does not bring disabled ids back, unlike an entry removed by hand in the
            // next test.
            Assert.Equal(19, CosmeticRegistry.PopulateCosmetics().Count);
        }

        [Fact]
        public void MenuRegistersARemovedEntryAgain()
        {
            Load();
            registry.Remove("dallaren.zelda");
            // Building the menu registers the missing design again, so the count is back to 21.
            List<CosmeticInstance> menu = CosmeticRegistry.PopulateCosmetics();
            Assert.Equal(21, menu.Count);
            Assert.Contains(menu, entry => entry.cosmeticId == "dallaren.zelda");
        }

        [Fact]
        public void MenuReplacesADestroyedIconOrTemplate()
        {
            Load();
            CosmeticInstance disco = registry["dallaren.disco"], joel = registry["dallaren.joel"];
            Texture2D icon = disco.icon;
            // Both objects are destroyed, not removed, so the registry holds a dead icon and a
            // dead template until PopulateCosmetics replaces them.
            Object.Destroy(icon);
            Object.Destroy(joel.gameObject);
            Assert.Equal(21, CosmeticRegistry.PopulateCosmetics().Count);
            // The test uses != null rather than Assert.NotNull, because UnityEngine's == treats a
            // destroyed object as null while NotNull checks only the reference.
            Assert.True(registry["dallaren.disco"].icon != null);
            Assert.NotSame(icon, registry["dallaren.disco"].icon);
            Assert.True(registry["dallaren.joel"] != null);
            Assert.NotSame(joel, registry["dallaren.joel"]);
        }

        [Fact]
        public void WearingTheHeadsetBuildsItsSixSurfacesOnTheHead()
        {
            Load();
            CosmeticApplication rig = Rig(Quaternion.identity);
            Transform model = Wear(rig, HeadsetId);
            // The spawned cosmetic hangs under the head bone and the model node under the spawned
            // cosmetic, hence two parents up.
            Assert.Same(rig.head, model.parent.parent);
            // Assert.Equal on arrays also checks order, so this fixes the order in which the
            // pieces are created.
            Assert.Equal(new[] { "Bordure bleu nuit", "Coque bleu canard", "Intérieur vert d'eau", "Mousse graphite", "Attaches crème", "Voyant corail" }, Pieces(model));
            foreach (string piece in Pieces(model))
            {
                Assert.NotEmpty(MeshOf(model, piece).triangles);
                // In Shader.shipped only HDRP/Lit lists _BaseColor, so every piece here got that
                // shader.
                Assert.True(model.Find(piece).gameObject.GetComponent<MeshRenderer>().sharedMaterial.HasProperty("_BaseColor"));
            }
        }

        [Fact]
        public void MeshesAreBuiltAtTheFirstWearAndSharedAndHatsTakeTheirOffset()
        {
            Load();
            CosmeticApplication rig = Rig(Facing);
            CosmeticInstance template = registry["dallaren.disco"];
            // Templates start empty. The model is built into the template on the first wear, and
            // the second wear only copies it, so the template keeps one child.
            Assert.Equal(0, template.transform.childCount);
            Transform first = Wear(rig, "dallaren.disco"), second = Wear(rig, "dallaren.disco");
            Assert.Equal(1, template.transform.childCount);
            Mesh chrome = MeshOf(first, "Lunettes disco 382622");
            // Both copies hold the same Mesh, since Instantiate shares references that point
            // outside the cloned hierarchy.
            Assert.Same(chrome, MeshOf(second, "Lunettes disco 382622"));
            // Even on the turned rig, the hat keeps a fixed local offset and no rotation of its
            // own, so hats are not re-aimed by the body frame.
            Near(new Vector3(0f, 0.38f, 0.5f), first.localPosition);
            Assert.Equal(Quaternion.identity, first.localRotation);
            // A new template after re-registration gets pieces that share the same meshes.
            Object.Destroy(template.gameObject);
            // The mesh outlives the template: the rebuilt template takes the meshes already made
            // rather than building new ones.
            Assert.Same(chrome, MeshOf(Wear(rig, "dallaren.disco"), "Lunettes disco 382622"));
        }

        [Fact]
        public void CatalogueShapesBecomeOneSurfacePerColourWithTheirExtras()
        {
            Load();
            CosmeticApplication rig = Rig(Quaternion.identity);
            Transform disco = Wear(rig, "dallaren.disco");
            Assert.Equal(new[] { "Lunettes disco 382622", "Lunettes disco 6FB7C9" }, Pieces(disco));
            // The chrome temples run back past the plate, which ends at z -0.12.
            Assert.True(MeshOf(disco, "Lunettes disco 382622").vertices.Min(point => point.z) < -0.5f);
            // Zelda's plate is ridged: its front, at z 0.085, rises by 0.09 on the centre line.
            Transform zelda = Wear(rig, "dallaren.zelda");
            // The value is compared to three decimals: 0.085 + 0.09 = 0.175 is the furthest
            // forward that any vertex of the plate reaches.
            Assert.Equal(0.175f, MeshOf(zelda, "Bouclier à crête 2F4E9E").vertices.Max(point => point.z), 3);
            Transform fallout = Wear(rig, "dallaren.fallout");
            Assert.Equal(3, fallout.childCount);
            // The cuffs ring the forearm, 0.255 out from it.
            Assert.Contains(MeshOf(fallout, "Ordinateur de poignet 262D27").vertices, point => point.x < -0.25f);
        }

        [Fact]
        public void HandModelledDesignsBuildTheirOwnSurfaces()
        {
            Load();
            CosmeticApplication rig = Rig(Quaternion.identity);
            // Each tuple gives the id suffix, the name of the first piece and the number of
            // pieces.
            foreach ((string id, string first, int count) in new[] { ("chat_refuge", "Pelage roux", 8), ("alanwake", "Corps anodisé", 5),
                ("pokemon", "Émail vermillon", 4), ("portal", "Céramique usée", 5), ("bg3", "Améthyste", 3) })
            {
                Transform model = Wear(rig, "dallaren." + id);
                Assert.Equal(count, model.childCount);
                Assert.Equal(first, model.GetChild(0).name);
                foreach (string piece in Pieces(model)) Assert.NotEmpty(MeshOf(model, piece).triangles);
            }
        }

        [Fact]
        public void DieFacesShowOneToTwentyWithOppositeFacesSummingTo21()
        {
            Load();
            Transform die = Wear(Rig(Quaternion.identity), "dallaren.bg3");
            List<Vector3> centres = new List<Vector3>();
            // The 20 triangular faces are split between these two pieces. Each face has three
            // vertices of its own, read in order, and their mean is the face's centre.
            foreach (string piece in new[] { "Améthyste", "Facettes prune" })
            {
                Vector3[] corners = MeshOf(die, piece).vertices;
                for (int i = 0; i < corners.Length; i += 3) centres.Add((corners[i] + corners[i + 1] + corners[i + 2]) / 3f);
            }
            Assert.Equal(20, centres.Count);
            // Each segment of a digit is two facets, six vertices, whose mean is the segment's
            // middle. Read on the face's own grid, the middles give the digits back.
            List<Vector3>[] middles = centres.Select(centre => new List<Vector3>()).ToArray();
            Vector3[] digits = MeshOf(die, "Chiffres dorés").vertices;
            for (int i = 0; i < digits.Length; i += 6)
            {
                Vector3 middle = Vector3.zero;
                for (int k = 0; k < 6; k++) middle += digits[i + k] / 6f;
                // Each segment goes to the face whose centre is nearest its middle.
                middles[Enumerable.Range(0, 20).OrderBy(face => (centres[face] - middle).sqrMagnitude).First()].Add(middle);
            }
            int[] numbers = Enumerable.Range(0, 20).Select(face => Read(centres[face], middles[face])).ToArray();
            // Sorting makes the check ignore which face carries which number: every number from 1
            // to 20 must appear once.
            Assert.Equal(Enumerable.Range(1, 20), numbers.OrderBy(number => number));
            for (int face = 0; face < 20; face++)
            {
                // With the die centred on the model's origin, the opposite face's centre is about
                // the negative of this one, so their sum is the shortest.
                int opposite = Enumerable.Range(0, 20).OrderBy(other => (centres[face] + centres[other]).sqrMagnitude).First();
                Assert.Equal(21, numbers[face] + numbers[opposite]);
            }
            // Ordering by -z puts first the face whose centre points most toward +z, and that face
            // must show 20.
            Assert.Equal(20, numbers[Enumerable.Range(0, 20).OrderBy(face => -centres[face].normalized.z).First()]);
        }

        /// <summary>
        /// Each segment middle is placed on a grid laid across the face and matched to one of the
        /// seven points in segments. The matched indices form a bitmask, and the mask's index in
        /// shapes is the digit. For example, middles only at (1, 1) and (1, -1) set bits 1 and 2,
        /// giving mask 6, which sits at index 1, so the face reads 1.
        /// </summary>
        private static int Read(Vector3 centre, List<Vector3> middles)
        {
            int[] shapes = { 63, 6, 91, 79, 102, 109, 125, 7, 127, 111 };
            Vector2[] segments = { new Vector2(0, 2), new Vector2(1, 1), new Vector2(1, -1), new Vector2(0, -2), new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(0, 0) };
            // World up projected onto the face gives the vertical axis, or world forward when the
            // face looks almost straight up or down. The horizontal axis is square to both.
            Vector3 normal = centre.normalized, vertical = Vector3.ProjectOnPlane(Vector3.up, normal);
            if (vertical.sqrMagnitude < 0.001f) vertical = Vector3.ProjectOnPlane(Vector3.forward, normal);
            vertical.Normalize();
            Vector3 horizontal = Vector3.Cross(vertical, normal);
            // Dividing by 0.029 makes one grid step equal to one unit of the segments table.
            List<Vector2> grid = middles.Select(m => new Vector2(Vector3.Dot(m - centre, horizontal) / 0.029f, Vector3.Dot(m - centre, vertical) / 0.029f)).ToList();
            // Two digits sit 0.0425 either side of the centre, off the whole numbers of the grid.
            bool pair = grid.Any(point => Math.Abs(point.x - Math.Round(point.x)) > 0.25f);
            int number = 0;
            // The shift 0.0425 / 0.029 is about 1.47 grid steps. The left digit, on negative x, is
            // read first and multiplied by ten, so 1 then 7 gives 17.
            foreach (float shift in pair ? new[] { -0.0425f / 0.029f, 0.0425f / 0.029f } : new[] { 0f })
            {
                int mask = 0;
                // The < operator binds before ==, so this keeps the points on the same side as the
                // shift. Adding the shift below moves them back onto one digit's grid.
                foreach (Vector2 point in grid.Where(point => !pair || point.x < 0f == shift < 0f))
                    mask |= 1 << Array.FindIndex(segments, segment => Math.Abs(segment.x - point.x + shift) + Math.Abs(segment.y - point.y) < 0.1f);
                number = number * 10 + Array.IndexOf(shapes, mask);
            }
            return number;
        }

        [Fact]
        public void ForearmModelsSit62PercentTowardTheHandWithTheirUpAlongTheForearm()
        {
            Load();
            CosmeticApplication rig = Rig(Facing);
            Transform model = Wear(rig, "dallaren.fallout");
            // With no facing, the forearm runs from (0.25, 1.2, 0) to (0.25, 0.95, 0), and 62
            // percent of the way along is (0.25, 1.045, 0); Facing turns that same point.
            Vector3 arm = rig.lowerArmRight.position, hand = rig.lowerArmRight.Find("hand.R").position;
            Near(Vector3.Lerp(arm, hand, 0.62f), model.position);
            // The model's up runs from the hand toward the lowerArmRight bone.
            Near((arm - hand).normalized, model.rotation * Vector3.up);
            // It faces away from the body: toward the body's right, where the arm hangs.
            Near(Facing * Vector3.right, model.rotation * Vector3.forward);
        }

        [Fact]
        public void ChestAndHipModelsFollowTheBodyFrameWithTheirOffset()
        {
            Load();
            CosmeticApplication rig = Rig(Facing);
            foreach ((string id, Transform bone, Vector3 offset) in new[] { ("dallaren.chat_refuge", rig.chest, new Vector3(0.3f, 0.15f, 0.05f)),
                ("dallaren.bg3", rig.hip, new Vector3(-0.3f, 0f, 0.1f)) })
            {
                Transform model = Wear(rig, id);
                Assert.Same(bone, model.parent.parent);
                // The bones' own rotations are all the same fixed tilt, so matching Facing shows
                // that the frame was built from bone positions.
                Near(Facing * Vector3.forward, model.rotation * Vector3.forward);
                Near(Facing * Vector3.up, model.rotation * Vector3.up);
                // The offset is given in the body frame, so it is turned by Facing before being
                // added to the bone's world position.
                Near(bone.position + Facing * offset, model.position);
            }
        }

        [Fact]
        public void ModelsStayAsParentedWhereTheBodyGivesNoDirection()
        {
            Load();
            // An arm pointing straight at the chest keeps the rotation it was parented with.
            CosmeticApplication rig = Rig(Facing);
            Transform arm = rig.lowerArmRight, hand = arm.Find("hand.R");
            // The hand is moved one chest-to-arm length past the arm, on the line from the chest
            // through it.
            hand.position = arm.position + (arm.position - rig.chest.position);
            Transform model = Wear(rig, "dallaren.fallout");
            // Forward still matches the arm bone's forward, the rotation the model was parented
            // with, while the 62 percent position rule still applies.
            Near(arm.rotation * Vector3.forward, model.rotation * Vector3.forward);
            Near(Vector3.Lerp(arm.position, hand.position, 0.62f), model.position);
            // Without shoulder bones a chest model is left where it was parented.
            Transform chest = Wear(Rig(Facing, false), "dallaren.chat_refuge");
            // Neither the offset nor a rotation is applied: the position stays zero and the
            // rotation identity, as parented.
            Near(Vector3.zero, chest.localPosition);
            Assert.Equal(Quaternion.identity, chest.localRotation);
        }

        [Fact]
        public void ApplyRefusesNullAndDeadForeignEntriesAndHandsLiveOnesOn()
        {
            Load();
            CosmeticApplication rig = Rig(Quaternion.identity);
            Assert.False(rig.ApplyCosmetic(null, true));
            CosmeticInstance hat = new GameObject("Chapeau").AddComponent<CosmeticInstance>();
            hat.cosmeticId = "autre.chapeau";
            registry.Add(hat.cosmeticId, hat);
            // An id outside dallaren. with a live template is handed on to MoreCompany and lands
            // under the head.
            Assert.True(rig.ApplyCosmetic("autre.chapeau", true));
            Assert.Same(rig.head, rig.spawnedCosmetics[rig.spawnedCosmetics.Count - 1].transform.parent);
            // An id not in the registry is refused without a warning. Only a registered but
            // destroyed template draws one.
            Assert.False(rig.ApplyCosmetic("autre.inconnu", true));
            Assert.DoesNotContain("Warning", log.ToString());
            Object.Destroy(hat.gameObject);
            Assert.False(rig.ApplyCosmetic("autre.chapeau", true));
            Assert.Contains("[Warning: MoreCompany] Cosmétique indisponible : autre.chapeau", log.ToString());
            // Refused applies spawn nothing, so only the first foreign hat is in the list.
            Assert.Single(rig.spawnedCosmetics);
        }

        [Fact]
        public void ADesignThatFailsIsLoggedRemovedAndStaysFailedWhileOthersWork()
        {
            Load();
            CosmeticApplication rig = Rig(Quaternion.identity);
            GameObject template = registry["dallaren.zelda"].gameObject;
            // With no shaders, Shader.Find gives null for every name, so building Zelda's
            // materials fails on its first wear.
            Shader.shipped.Clear();
            Assert.False(rig.ApplyCosmetic("dallaren.zelda", true));
            Assert.Contains("[Error: " + Plugin + "] Impossible de charger dallaren.zelda : System.InvalidOperationException: Aucun shader compatible.", log.ToString());
            // The failing design is dropped from the registry and its template destroyed, which
            // UnityEngine's == reports as null.
            Assert.False(registry.ContainsKey("dallaren.zelda"));
            Assert.True(template == null);
            RestoreShaders();
            // Restoring the shaders does not help: the design stays failed, and the menu, at 20,
            // does not register it again.
            Assert.False(rig.ApplyCosmetic("dallaren.zelda", true));
            Assert.Equal(20, CosmeticRegistry.PopulateCosmetics().Count);
            // Other designs still build: disco gets its two pieces.
            Assert.Equal(2, Wear(rig, "dallaren.disco").childCount);
        }
    }
}
