/*
 * Writes the base-and-production JSON built by AlteTecBase.Build to ConfigPath/Wonderland, using
 * AlteTecStats.WriteAtomic, and deletes that file on request. It works like AlteTecActivityExport:
 * errors are logged as warnings instead of thrown, and Remove also deletes any file at the same
 * path with ".tmp" appended.
 */
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using Wonderland.Core;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>
    /// The third AlteTec stats file, "base and production", kept as its own sibling file in
    /// the BepInEx config folder like <see cref="AlteTecActivityExport"/>.
    /// </summary>
    public static class AlteTecBaseExport
    {
        public static string FilePath()
        {
            return Path.Combine(Paths.ConfigPath, "Wonderland", AlteTecBase.FileName);
        }

        public static void Write()
        {
            string path = FilePath();
            try
            {
                // Creates the Wonderland folder if this is the first file written there.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                AlteTecStats.WriteAtomic(path, JsonConvert.SerializeObject(AlteTecBase.Build(), Formatting.Indented));
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[AlteTec] base export write failed: " + ex.Message);
            }
        }

        public static void Remove()
        {
            string path = FilePath();
            try
            {
                // A missing file is skipped, not treated as an error.
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[AlteTec] could not remove " + path + ": " + ex.Message);
            }
        }
    }
}
