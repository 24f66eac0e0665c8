/*
 * Tests that Harmony's reflection lookups repeat through a cache. They cover Assembly.GetTypes and
 * the AccessTools type, method, field and property lookups, and HarmonyTypeCachePatch.CacheHits
 * counts each reuse. Most tests call a lookup once to fill the cache, read the counter, then
 * repeat the call and expect the same answer with exactly one more hit. Other checks make sure
 * that requests differing only in generic arguments, parameter types or declaring type get
 * separate entries. The "Host" collection keeps these tests from running in parallel with others
 * that read the same shared counter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Photon.Pun.Simple;
using RoundsDashLoader.Patches;
using UnityEngine;
using Xunit;

namespace RoundsDashLoader.Tests
{
    [Collection("Host")]
    public class ReflectionCacheTests
    {
        /// <summary>
        /// One and Two each nest a class named Item, so the two Take overloads differ only by
        /// parameter types that share a short name.
        /// </summary>
        public class One
        {
            public class Item
            {
            }
        }

        public class Two
        {
            public class Item
            {
            }
        }

        private static void Take(One.Item item)
        {
        }

        private static void Take(Two.Item item)
        {
        }

        /// <summary>
        /// Solo takes one parameter, so asking for it with an empty parameter list must find
        /// nothing, even after an untyped lookup for Solo succeeded.
        /// </summary>
        private static void Solo(int count)
        {
        }

        [Fact]
        public void GetTypes_repeats_from_the_cache_and_keeps_the_loadable_types_of_a_broken_assembly()
        {
            // P.Good loads; P.Bad derives from a type in an assembly that is not there.
            AssemblyDefinition definition = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Partial", new Version(1, 0)), "Partial", ModuleKind.Dll);
            ModuleDefinition module = definition.MainModule;
            AssemblyNameReference missing = new AssemblyNameReference("Missing", new Version(1, 0));
            module.AssemblyReferences.Add(missing);
            module.Types.Add(new TypeDefinition("P", "Good", Mono.Cecil.TypeAttributes.Public, module.TypeSystem.Object));
            // P.Bad's base type is scoped to the Missing reference, which cannot be resolved when
            // the loaded assembly is inspected.
            module.Types.Add(new TypeDefinition("P", "Bad", Mono.Cecil.TypeAttributes.Public, new TypeReference("M", "Base", module, missing)));
            MemoryStream image = new MemoryStream();
            definition.Write(image);
            Assembly partial = Assembly.Load(image.ToArray());

            // Only P.Good is expected, so the patched GetTypes yields the loadable types instead
            // of failing on P.Bad.
            Assert.Equal("P.Good", partial.GetTypes().Single().FullName);
            // The counter is read after the first call has filled the cache, so only the repeat
            // can add the one expected hit.
            int hits = HarmonyTypeCachePatch.CacheHits;
            Assert.Equal("P.Good", partial.GetTypes().Single().FullName);
            Assert.Equal(hits + 1, HarmonyTypeCachePatch.CacheHits);
        }

        [Fact]
        public void AccessTools_lookups_repeat_as_hits_with_the_original_answer()
        {
            Assembly stubs = typeof(Player).Assembly;
            (Func<object> lookup, object expected)[] cases =
            {
                (() => AccessTools.GetTypesFromAssembly(stubs), stubs.GetTypes()),
                (() => AccessTools.TypeByName("CharacterData"), typeof(CharacterData)),
                (() => AccessTools.Method(typeof(Player), "FullReset"), typeof(Player).GetMethod("FullReset")),
                (() => AccessTools.Field(typeof(Player), "data"), typeof(Player).GetField("data")),
                (() => AccessTools.Property(typeof(Component), "gameObject"), typeof(Component).GetProperty("gameObject")),
            };
            // Each expected value comes from plain reflection, so the cached answer must match
            // what an uncached lookup gives.
            foreach ((Func<object> lookup, object expected) in cases)
            {
                Assert.Equal(expected, lookup());
                int hits = HarmonyTypeCachePatch.CacheHits;
                Assert.Equal(expected, lookup());
                Assert.Equal(hits + 1, HarmonyTypeCachePatch.CacheHits);
            }
        }

        [Fact]
        public void AccessTools_caches_give_each_request_its_own_member()
        {
            MethodInfo emptyOfInt = AccessTools.Method(typeof(Enumerable), "Empty", null, new[] { typeof(int) });
            // This lookup must return Empty<string> rather than the Empty<int> just cached, so the
            // generic arguments must separate the two requests.
            Assert.Equal(typeof(string), AccessTools.Method(typeof(Enumerable), "Empty", null, new[] { typeof(string) }).GetGenericArguments().Single());
            // Fills the cache for the One.Item overload, so the Two.Item lookup that follows must
            // not be answered with it.
            AccessTools.Method(typeof(ReflectionCacheTests), "Take", new[] { typeof(One.Item) });
            Assert.Equal(typeof(Two.Item), AccessTools.Method(typeof(ReflectionCacheTests), "Take", new[] { typeof(Two.Item) }).GetParameters()[0].ParameterType);
            // Fills an entry for Solo looked up without parameter types, which the empty-list
            // lookup must not reuse.
            AccessTools.Method(typeof(ReflectionCacheTests), "Solo");
            Assert.Null(AccessTools.Method(typeof(ReflectionCacheTests), "Solo", Type.EmptyTypes));

            // The copy has its own Player and Component types, and the lookups on them must return
            // members declared by those types, not the entries filled just before for the stub
            // types.
            Assembly copy = Host.CopyOfStubs();
            AccessTools.Field(typeof(Player), "data");
            AccessTools.Property(typeof(Component), "gameObject");
            Assert.Equal(copy.GetType("Player"), AccessTools.Field(copy.GetType("Player"), "data").DeclaringType);
            Assert.Equal(copy.GetType("UnityEngine.Component"), AccessTools.Property(copy.GetType("UnityEngine.Component"), "gameObject").DeclaringType);

            // After all the lookups above, Empty<int> must come back as the very same MethodInfo
            // object and count as one hit.
            int hits = HarmonyTypeCachePatch.CacheHits;
            Assert.Same(emptyOfInt, AccessTools.Method(typeof(Enumerable), "Empty", null, new[] { typeof(int) }));
            Assert.Equal(hits + 1, HarmonyTypeCachePatch.CacheHits);
        }

        [Fact]
        public void ContactTrigger_failure_is_swallowed_and_not_counted_as_a_hit()
        {
            int hits = HarmonyTypeCachePatch.CacheHits;
            // Record.Exception returns null when nothing is thrown, so the null argument must not
            // escape as an exception, and the counter must stay unchanged.
            Assert.Null(Record.Exception(() => ContactTrigger.FindDerivedTypesFromAssembly(null)));
            Assert.Equal(hits, HarmonyTypeCachePatch.CacheHits);
        }
    }
}
