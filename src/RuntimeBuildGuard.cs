/*
 * Checks that the files and loaded assemblies the runtime depends on match a compiled contract.
 * The contract is a set of parallel arrays giving, for each id, a relative path, size, SHA-256,
 * assembly name, version and module version id (MVID). File checks resolve the path under the game
 * root, reject paths that leave it, hash the file and read its assembly identity. Loaded checks
 * compare name, version, MVID and physical location. VerifyCore checks everything except
 * lane-scoped files, while VerifyOptional and the UI entry points check one id when its lane needs
 * it; RuntimeDecision holds small rules fed entirely by parameters.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;

namespace StrongholdEuropeDE.Runtime
{
    internal static class RuntimeBuildGuard
    {
        /// <summary>
        /// Runs the core checks and then r3, so an r3 failure throws after core has already passed;
        /// Probe runs the two separately to keep their outcomes apart.
        /// </summary>
        internal static void Verify()
        {
            VerifyCore();
            VerifyOptional("r3");
        }

        internal static void VerifyCore()
        {
            int count = GeneratedAudioContract.PrerequisiteIds.Length;
            // All seven arrays must hold exactly 15 entries because every later check uses one
            // index across them; a short array would otherwise surface as an
            // IndexOutOfRangeException partway through.
            if (count < 1 ||
                count != 15 ||
                GeneratedAudioContract.PrerequisiteRelativePaths.Length != count ||
                GeneratedAudioContract.PrerequisiteSizes.Length != count ||
                GeneratedAudioContract.PrerequisiteSha256.Length != count ||
                GeneratedAudioContract.PrerequisiteAssemblyNames.Length != count ||
                GeneratedAudioContract.PrerequisiteAssemblyVersions.Length != count ||
                GeneratedAudioContract.PrerequisiteMvids.Length != count)
            {
                throw new InvalidDataException("Compiled runtime prerequisite contract is malformed");
            }

            // Do not hash every possible self-contained lane before its behavior is
            // enabled.  An unrelated optional DLL must never be able to disable
            // audio/localization, and a Core build must tolerate a corrupt native
            // GUI DLL until the native presenter actually uses that implementation.
            for (int index = 0; index < count; index++)
            {
                // Lane-scoped files are not hashed here; for instance, the image conversion module
                // is checked through VerifyUiImageConversionAssembly.
                if (!IsLaneScopedPrerequisite(GeneratedAudioContract.PrerequisiteIds[index]))
                    VerifyPrerequisiteFile(index);
            }

            // These identities are exercised by Core/native initialization.
            // Unity modules are omitted if unloaded early in the host lifecycle,
            // but if BepInEx has already loaded one its exact pinned identity is
            // verified rather than relying only on its manifest metadata.
            VerifyLoadedAssembly(typeof(SFXManager).Assembly, "assembly_csharp");
            VerifyLoadedAssembly(typeof(SHCDESE.API.GameAssetManagerAPI).Assembly, "shcdese");
            // The noesis_gui file is not hashed by VerifyCore, yet if that assembly is already
            // loaded, its identity and location are still checked here.
            VerifyLoadedAssemblyIfPresent("nlua");
            VerifyLoadedAssemblyIfPresent("keralua");
            VerifyLoadedAssemblyIfPresent("noesis_gui");
            VerifyLoadedAssembly(typeof(ReadOnlyMemory<byte>).Assembly, "system_memory");
            VerifyLoadedAssembly(typeof(BepInEx.BaseUnityPlugin).Assembly, "bepinex_core");
            VerifyLoadedAssembly(typeof(HarmonyLib.Harmony).Assembly, "harmony");
            VerifyLoadedAssembly(typeof(UnityEngine.Material).Assembly, "unity_engine_core_module");
            VerifyLoadedAssembly(typeof(UnityEngine.AssetBundle).Assembly, "unity_engine_asset_bundle_module");
            VerifyLoadedAssembly(typeof(UnityEngine.AudioClip).Assembly, "unity_engine_audio_module");
            VerifyLoadedAssemblyIfPresent("unity_engine");
        }

        /// <summary>
        /// Hashes the file for the id and, if an assembly with its pinned name is already loaded,
        /// verifies that too; an unloaded assembly is not an error.
        /// </summary>
        internal static void VerifyOptional(string dependencyId)
        {
            VerifyPrerequisiteFile(dependencyId);
            VerifyLoadedAssemblyIfPresent(dependencyId);
        }

        /// <summary>
        /// Verifies the file before returning its full path, so callers only get a path whose
        /// contents matched the contract at the time of the check.
        /// </summary>
        internal static string GetVerifiedPrerequisitePath(string dependencyId)
        {
            int index = Array.IndexOf(GeneratedAudioContract.PrerequisiteIds, dependencyId);
            if (index < 0)
                throw new InvalidDataException("Missing compiled prerequisite: " + dependencyId);
            VerifyPrerequisiteFile(index);
            return ExpectedPrerequisitePath(index);
        }

        /// <summary>
        /// Unlike VerifyLoadedAssemblyIfPresent, this checks the exact assembly object handed in,
        /// even if other loaded assemblies share its name.
        /// </summary>
        internal static void VerifyEarlyLoadedAssembly(Assembly assembly, string dependencyId)
        {
            VerifyPrerequisiteFile(dependencyId);
            VerifyLoadedAssembly(assembly, dependencyId);
        }

        internal static void VerifyUiImageConversionAssembly(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException("assembly");
            VerifyPrerequisiteFile("unity_engine_image_conversion_module");
            VerifyLoadedAssembly(assembly, "unity_engine_image_conversion_module");
        }

        /// <summary>
        /// Resolves the id to its contract index; an id not in the contract throws
        /// InvalidDataException rather than being ignored.
        /// </summary>
        private static void VerifyPrerequisiteFile(string dependencyId)
        {
            int index = Array.IndexOf(GeneratedAudioContract.PrerequisiteIds, dependencyId);
            if (index < 0)
                throw new InvalidDataException("Missing compiled prerequisite: " + dependencyId);
            VerifyPrerequisiteFile(index);
        }

        private static void VerifyPrerequisiteFile(int index)
        {
            // Trimming trailing separators keeps the prefix below from doubling up when the root
            // already ends with one.
            string gameRoot = Path.GetFullPath(Paths.GameRootPath).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // The appended separator stops sibling folders from passing: with root C:\Game, the
            // path C:\GameX\a.dll starts with C:\Game but not with C:\Game\. A relative path such
            // as ../x.dll resolves outside the root and is rejected.
            string gamePrefix = gameRoot + Path.DirectorySeparatorChar;
            string relativePath = GeneratedAudioContract.PrerequisiteRelativePaths[index];
            string path = Path.GetFullPath(Path.Combine(
                gameRoot,
                relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(gamePrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Runtime prerequisite escapes game root: " + relativePath);

            // A size mismatch or a change during hashing throws from Sha256FileStable before the
            // digest is compared.
            string actualHash = Hashing.Sha256FileStable(
                path,
                GeneratedAudioContract.PrerequisiteSizes[index]);
            if (!string.Equals(
                actualHash,
                GeneratedAudioContract.PrerequisiteSha256[index],
                StringComparison.Ordinal))
                throw new InvalidDataException("Runtime prerequisite SHA-256 mismatch: " +
                    GeneratedAudioContract.PrerequisiteIds[index]);

            // Reads the name and version from the file's metadata without loading it, then
            // compares the version's string form exactly.
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(path);
            if (!string.Equals(
                assemblyName.Name,
                GeneratedAudioContract.PrerequisiteAssemblyNames[index],
                StringComparison.Ordinal) ||
                !string.Equals(
                    assemblyName.Version.ToString(),
                    GeneratedAudioContract.PrerequisiteAssemblyVersions[index],
                    StringComparison.Ordinal))
                throw new InvalidDataException("Runtime prerequisite assembly identity mismatch: " +
                    GeneratedAudioContract.PrerequisiteIds[index]);
        }

        private static bool IsLaneScopedPrerequisite(string dependencyId)
        {
            return string.Equals(dependencyId, "r3", StringComparison.Ordinal) ||
                string.Equals(dependencyId, "unity_engine_image_conversion_module", StringComparison.Ordinal) ||
                string.Equals(dependencyId, "noesis_gui", StringComparison.Ordinal);
        }

        /// <summary>
        /// Scans the current domain by pinned name. No match means there is nothing to verify, one
        /// match is verified, and two distinct assemblies with that name throw
        /// InvalidDataException.
        /// </summary>
        private static void VerifyLoadedAssemblyIfPresent(string dependencyId)
        {
            int index = Array.IndexOf(GeneratedAudioContract.PrerequisiteIds, dependencyId);
            if (index < 0)
                throw new InvalidDataException("Missing compiled prerequisite: " + dependencyId);

            // Do not call Assembly.Location/GetName().Version directly while
            // scanning: a plugin's premature optional-DLL probe must never throw
            // and disable unrelated audio or localization.
            string expectedName = GeneratedAudioContract.PrerequisiteAssemblyNames[index];
            Assembly found = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                if (!string.Equals(
                    assembly.GetName().Name,
                    expectedName,
                    StringComparison.Ordinal))
                    continue;
                // Seeing the same object twice is tolerated; only a second, different assembly
                // counts as a duplicate.
                if (found != null && !object.ReferenceEquals(found, assembly))
                    throw new InvalidDataException("Multiple loaded assemblies have pinned name: " + dependencyId);
                found = assembly;
            }
            if (found != null)
                VerifyLoadedAssembly(found, dependencyId);
        }

        /// <summary>
        /// Checks identity before location. The contract MVID must parse in the hyphenated D
        /// format, and the name, version and manifest module's MVID must all match; the error
        /// message names both MVIDs.
        /// </summary>
        private static void VerifyLoadedAssembly(Assembly assembly, string dependencyId)
        {
            int index = Array.IndexOf(GeneratedAudioContract.PrerequisiteIds, dependencyId);
            if (index < 0)
                throw new InvalidDataException("Missing compiled prerequisite: " + dependencyId);

            string expectedPath = ExpectedPrerequisitePath(index);
            AssemblyName loadedName = assembly.GetName();
            Guid expectedMvid;
            if (!Guid.TryParseExact(
                    GeneratedAudioContract.PrerequisiteMvids[index],
                    "D",
                    out expectedMvid) ||
                !string.Equals(
                    loadedName.Name,
                    GeneratedAudioContract.PrerequisiteAssemblyNames[index],
                    StringComparison.Ordinal) ||
                !string.Equals(
                    loadedName.Version.ToString(),
                    GeneratedAudioContract.PrerequisiteAssemblyVersions[index],
                    StringComparison.Ordinal) ||
                assembly.ManifestModule.ModuleVersionId != expectedMvid)
            {
                throw new InvalidDataException("Loaded assembly identity/MVID mismatch: " +
                    dependencyId + " expectedMvid=" +
                    GeneratedAudioContract.PrerequisiteMvids[index] + " actualMvid=" +
                    assembly.ManifestModule.ModuleVersionId.ToString("D"));
            }

            // Either lookup may yield an empty string when the runtime cannot supply a path, which
            // LoadedAssemblyPathsMatch treats as no physical path.
            string loadedPath = GetAssemblyLocation(assembly);
            string modulePath = GetModulePath(assembly.ManifestModule);
            // Only the six Unity-loaded ids may pass with no physical path at all; every other
            // assembly must show at least one path equal to the expected one.
            bool allowPathlessUnityLoad = IsUnityLoadedAssembly(dependencyId);
            if (!RuntimeDecision.LoadedAssemblyPathsMatch(
                    expectedPath,
                    allowPathlessUnityLoad,
                    loadedPath,
                    modulePath))
                throw new InvalidDataException("Loaded assembly path mismatch or unexpectedly pathless: " +
                    dependencyId);
        }

        /// <summary>
        /// Builds the same full path as the file check, without its containment test.
        /// </summary>
        private static string ExpectedPrerequisitePath(int index)
        {
            return Path.GetFullPath(Path.Combine(
                Paths.GameRootPath,
                GeneratedAudioContract.PrerequisiteRelativePaths[index].Replace(
                    '/', Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// Location throws NotSupportedException for dynamic assemblies; that case maps to an empty
        /// string instead of escaping the check.
        /// </summary>
        private static string GetAssemblyLocation(Assembly assembly)
        {
            try { return assembly.Location; }
            catch (NotSupportedException) { return string.Empty; }
        }

        private static string GetModulePath(Module module)
        {
            try { return module.FullyQualifiedName; }
            catch (NotSupportedException) { return string.Empty; }
        }

        private static bool IsUnityLoadedAssembly(string dependencyId)
        {
            return string.Equals(dependencyId, "assembly_csharp", StringComparison.Ordinal) ||
                string.Equals(dependencyId, "unity_engine", StringComparison.Ordinal) ||
                string.Equals(dependencyId, "unity_engine_core_module", StringComparison.Ordinal) ||
                string.Equals(dependencyId, "unity_engine_asset_bundle_module", StringComparison.Ordinal) ||
                string.Equals(dependencyId, "unity_engine_audio_module", StringComparison.Ordinal) ||
                string.Equals(dependencyId, "unity_engine_image_conversion_module", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Small decision rules that take every fact as a parameter and read no shared state.
    /// </summary>
    internal static class RuntimeDecision
    {
        /// <summary>
        /// Audio activates only when all four conditions hold; any single false disables it.
        /// </summary>
        internal static bool ShouldActivateAudio(
            bool supportedRuntime,
            bool manifestValid,
            bool payloadDeclared,
            bool payloadValid)
        {
            return supportedRuntime && manifestValid && payloadDeclared && payloadValid;
        }

        internal static bool ShouldApplyFoliage(
            bool supportedRuntime,
            bool featureEnabled,
            bool atlasExists,
            int materialSlotCount,
            bool everySlotUsesTeamColour,
            bool everySlotSharesTeamMask,
            bool foliageShaderAvailable,
            bool exactOverrideTexturesReady)
        {
            // The slot count must be exactly 7; 6 or 8 slots return false even when every other
            // condition is met.
            return supportedRuntime &&
                featureEnabled &&
                atlasExists &&
                materialSlotCount == 7 &&
                everySlotUsesTeamColour &&
                everySlotSharesTeamMask &&
                foliageShaderAvailable &&
                exactOverrideTexturesReady;
        }

        /// <summary>
        /// Compares identity, not Equals: an equal but distinct object returns false, and two nulls
        /// return true.
        /// </summary>
        internal static bool ShouldRestoreOwnedReference(object current, object owned)
        {
            return ReferenceEquals(current, owned);
        }

        internal static bool SupportsPinnedRosterLocale(string locale)
        {
            // The comparison is ordinal, so only the exact lowercase dede matches; deDE or null
            // return false.
            return string.Equals(locale, "dede", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true only for the first shutdown transition.
        /// </summary>
        internal static bool TryBeginShutdown(ref bool shuttingDown)
        {
            if (shuttingDown) return false;
            // The flag is set through the ref parameter, so the caller's own field records the
            // transition for later calls.
            shuttingDown = true;
            return true;
        }

        /// <summary>
        /// Normalizes the expected path, returning false if it is malformed, then requires each
        /// candidate to either match it or be pathless. For example, location C:\G\bepinex\X.dll
        /// matches expected C:\G\BepInEx\x.dll because case is ignored. An empty location with an
        /// empty module name passes only when pathless Unity loads are allowed.
        /// </summary>
        internal static bool LoadedAssemblyPathsMatch(
            string expectedPath,
            bool allowPathlessUnityLoad,
            string assemblyLocation,
            string moduleFullyQualifiedName)
        {
            string expected;
            try { expected = Path.GetFullPath(expectedPath); }
            catch (Exception error) when (
                error is ArgumentException ||
                error is NotSupportedException ||
                error is PathTooLongException)
            { return false; }

            bool sawPhysicalPath = false;
            if (!PhysicalPathMatches(expected, assemblyLocation, ref sawPhysicalPath) ||
                !PhysicalPathMatches(expected, moduleFullyQualifiedName, ref sawPhysicalPath))
                return false;
            // If both candidates are blank or unrooted, sawPhysicalPath stays false and the result
            // depends on allowPathlessUnityLoad alone.
            return sawPhysicalPath || allowPathlessUnityLoad;
        }

        private static bool PhysicalPathMatches(
            string expectedPath,
            string candidate,
            ref bool sawPhysicalPath)
        {
            // A blank or relative candidate carries no checkable location, so it neither fails nor
            // counts as seen.
            if (string.IsNullOrWhiteSpace(candidate) || !Path.IsPathRooted(candidate))
                return true;
            string actual;
            try { actual = Path.GetFullPath(candidate); }
            catch (Exception error) when (
                error is ArgumentException ||
                error is NotSupportedException ||
                error is PathTooLongException)
            { return false; }
            // The flag is set before the comparison, so a rooted but different path still counts
            // as seen while returning false.
            sawPhysicalPath = true;
            return string.Equals(
                expectedPath,
                actual,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
