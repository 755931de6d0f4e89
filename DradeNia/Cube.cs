/*
 * Exports a patient as a GDT file to the configured Cube path and then opens that patient's page
 * on the Cube server in the default handler for the URL. SendGDTCube writes export.gdt inside a
 * NetworkAccess scope built from the path, Cube username and password. It notes and logs a Win32
 * or IO failure and returns. Only after a successful write does it build the patient URL from the
 * CubeServer setting and the patient ID and pass it to Process.Start. VerifySettings is a separate
 * check callers run first.
 */
using DradeNia.Logic;
using MiraRen;
using GDTInterface;
using System;
using System.Diagnostics;
using System.IO;

namespace DradeNia
{
    public static class Cube
    {
        public static void SendGDTCube(GDTPatient patient)
        {
            try
            {
                // The using block disposes the NetworkAccess object as soon as the write finishes
                // or throws, so it spans only the file write.
                using (new NetworkAccess(SettingsConfig.FullPath, (string)SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeUsername],
                         SettingsConfig.CubePassword))
                {
                    patient.Version = "2.10";
                    patient.WriteFile(SettingsConfig.FullPath + "\\export.gdt");
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Misc.Note(e.Message);
                Logging.SendNote(false, "BtnDradeNia_Click ended: {0}", e.Message);
                return;
            }
            catch (IOException e)
            {
                Misc.Note("Unable to write GDT file to path: \n{0}", patient.FilePath);
                Logging.SendNote(true, "Failed to write patient GDT file. \n{0}", e.Message);
                return;
            }

            // Reached only after a successful write, since both catch blocks return early.
            Logging.SendNote(false, "Created gdt file");
            if (SettingsConfig.IsDiagnostic)
            {
                Misc.Note("Created gdt file");
                Misc.Note("path \"{0}\"", $"http://{SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeServer]}/patientext/{patient.ID}");
            }

            var url = $"http://{SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeServer]}/patientext/{patient.ID}";
            Process.Start(url);
            Logging.SendNote(false, "BtnDradeNia_Click ended normally");
        }

        /// <summary>
        ///     Returns true if all settings that are necessary for Cube-BP communication has been set.
        /// </summary>
        public static bool VerifySettings() => SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.BestPracticeRecallFile, out object recallFile) && recallFile != null
                                               && SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.CubeServer, out object server) && server != null
                                               && SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.CubeUsername, out object username) && username != null
                                               && SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.PatMappingTable, out object mappingTable) && mappingTable != null;
    }
}
