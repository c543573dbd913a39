/*
 * Edits Kerbin's PQS in a different way for each case before the flight starts. Each time, the
 * add-on must switch off and name the one part that no longer matches its shader.
 */
using UnityEngine;
using Xunit;

// A kind of vertex mod that Kerbin's shader does not know.
public sealed class PQSMod_VertexColorNoise : PQSMod { }

namespace FarGround.Tests
{
    // Kerbin's ground is read only where it is as the shader has it; each way it may differ is refused with its reason.
    public class RuleTests
    {
        /// <summary>
        /// Each row pairs an edit with the reason the status must give in brackets.
        /// </summary>
        [Theory]
        [InlineData("a decal renamed", "a decal it does not know: 'KSC3'")]
        [InlineData("a decal moved", "the decal 'KSC'")]
        [InlineData("a flattening renamed", "a flattening it does not know: 'Sphinx'")]
        [InlineData("a flattening moved", "the flattening 'Desert_Airfield'")]
        [InlineData("a second simplex layer", "the simplex layer")]
        [InlineData("an unknown vertex mod", "a layer of a kind it does not know: PQSMod_VertexColorNoise")]
        [InlineData("a seed changed", "no simplex with the seed 121214")]
        public void KerbinIsRefusedWhereItDiffers(string change, string why)
        {
            void Change(PQS pqs)
            {
                // Finds the first mod of a kind with the given name, or the first of that kind
                // when the name is null.
                T Mod<T>(string name) where T : PQSMod => System.Array.Find(pqs.GetComponentsInChildren<T>(true), m => name == null || m.name == name);
                // Adds a new child under the PQS, so the mod is found with the body's own layers.
                void Add<T>() where T : PQSMod
                {
                    var made = new GameObject("added");
                    made.transform.parent = pqs.transform;
                    made.AddComponent<T>();
                }
                switch (change)
                {
                    case "a decal renamed": Mod<PQSMod_MapDecal>("KSC2").name = "KSC3"; break;
                    case "a decal moved": Mod<PQSMod_MapDecal>("KSC").position.x += 0.6f; break;
                    case "a flattening renamed": Mod<PQSMod_FlattenArea>("Pyramids").name = "Sphinx"; break;
                    case "a flattening moved": Mod<PQSMod_FlattenArea>("Desert_Airfield").position.y += 1.5; break;
                    case "a second simplex layer": Add<PQSMod_VertexSimplexHeightAbsolute>(); break;
                    case "an unknown vertex mod": Add<PQSMod_VertexColorNoise>(); break;
                    // Changing the land control's altitude seed leaves a seed with no matching
                    // simplex.
                    case "a seed changed": Mod<PQSLandControl>(null).altitudeSeed = 7; break;
                }
            }
            using (var flight = new Flown(null, Change))
                Assert.Equal("off: Kerbin's ground is not as its shader has it (" + why + ")", flight.Status);
        }
    }
}
