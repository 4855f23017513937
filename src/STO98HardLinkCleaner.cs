/*
 * Deletes duplicate .exe files from several install folders when the same relative file also
 * exists in a shared folder, using a PatchManifest.xml placed beside the running executable as the
 * list of files. Main sets up logging to a text file and the console, loads the manifest into a
 * Patch, then calls CleanHardLinks once for each of three target folders against the same shared
 * folder. Each call returns 0 or -1, and Main adds them into the process exit code, so any
 * negative result means at least one failure.
 */
using System;
using System.Xml.Serialization;
using System.Diagnostics;
using System.IO;

using Sage.Install.SparrowSDK.Libraries;
using Sage.Install.SparrowSDK.CoreObjects;
using Sage.Install.Tools;

namespace Sage.Install.Tools.STO98HardLinkCleaner
{
    public class STO98HardLinkCleaner
    {
        // This tool takes in a PatchManifest.XML file and works on it
        private static int Main(string[] args)
        {
            // Exit code: 0 on success, negative on any failure; after the three cleaning passes it
            // can reach -3.
            int iRet = 0;
            Patch patch = null;

            try
            {
                string outputLog = Path.Combine(StdLib.ExecutingAssemblyPath(), "STO98HardLinkCleanerLog.txt");

                // The old log is removed so the file reflects this run; a failed delete is ignored
                // and the run continues.
                if (File.Exists(outputLog))
                {
                    try
                    {
                        File.Delete(outputLog);
                    }
                    catch { }
                }

                // Clearing first drops the default listener, so trace output goes only to the file
                // and console listeners added below.
                Trace.Listeners.Clear();

                TextWriterTraceListener twtl = new TextWriterTraceListener(Path.Combine(StdLib.ExecutingAssemblyPath(), "STO98HardLinkCleanerLog.txt"));
                twtl.Name = "HardLinkTextLogger";
                twtl.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId;

                // Passing false sends console output to standard output rather than standard
                // error.
                ConsoleTraceListener ctl = new ConsoleTraceListener(false);
                ctl.TraceOutputOptions = TraceOptions.DateTime;

                Trace.Listeners.Add(twtl);
                Trace.Listeners.Add(ctl);
                // Flushing after every write keeps the log complete even if the process ends
                // abruptly.
                Trace.AutoFlush = true;

                Trace.WriteLine("");
                Trace.WriteLine("Sage Timberline Office 9.8.0 Hard Link Cleaner - " + DateTime.Now.ToString());
                Trace.WriteLine("------------------------------------------------------------------------------------------");

                // Open PatchManifest and create a Patch object so that we can get a list of all files
                string sTempManifestPath = Path.Combine(StdLib.ExecutingAssemblyPath(), "PatchManifest.xml");
                
                Trace.WriteLine("   Attempting to load " + sTempManifestPath);

                if (File.Exists(sTempManifestPath))
                {
                    // Load the XML file as a Patch object, bail if there is a major issue
                    try
                    {
                        // A load failure leaves patch null, so the cleaning block below is skipped
                        // and -1 is returned.
                        patch = Patch.LoadXML(sTempManifestPath);
                    }
                    catch
                    {
                        Trace.WriteLine("   The Patch Manifest Definition could not be loaded!");
                        iRet = -1;
                    }

                    if (patch != null)
                    {
                        try
                        {
                            // Every pass compares against the same shared folder; only the target
                            // folder changes between calls.
                            string currentPath = StrMan.ExpVar("[SharedDirectory]");
                            string currentTargetPath = StrMan.ExpVar("[SharedDirectory]..\\Accounting\\");

                            // The first result replaces iRet and later results are added, so -1
                            // from the first and third passes gives -1 + 0 + -1 = -2.
                            iRet = CleanHardLinks(patch, currentPath, currentTargetPath);

                            currentTargetPath = StrMan.ExpVar("[EstimatingPath]Estimating\\");

                            iRet = iRet + CleanHardLinks(patch, currentPath, currentTargetPath);

                            currentTargetPath = StrMan.ExpVar("[SharedDirectory]..\\");

                            iRet = iRet + CleanHardLinks(patch, currentPath, currentTargetPath);
                        }
                        catch (Exception ue)
                        {
                            Trace.WriteLine("An exception occurred while attempting to delete hard links.  Exception: " + ue.Message);
                            // An exception here discards the partial sum and forces -1; passes not
                            // yet run are skipped.
                            iRet = -1;
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("   PatchManifest.xml was not found!  Unable to execute tool.");
                    iRet = -1;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("   Exception caught in Main(): " + ex.Message);
                iRet = -1;
            }

            Trace.WriteLine("");

            // Zero counts as success, which includes passes skipped because a folder was missing.
            if (iRet >= 0)
            {
                Trace.WriteLine("The Hard Link Cleaner has completed successfully!");
            }
            else
            {
                Trace.WriteLine("Errors were encountered while attempting to remove hard links.");
            }


            // Returned from Main, so this becomes the process exit code.
            return iRet;
        }

        /// <summary>
        /// Returns 0 when it finishes or skips the pass, and -1 only if an exception escapes the
        /// loops; a single file that cannot be deleted is logged and does not change the result.
        /// </summary>
        private static int CleanHardLinks(Patch patch, string sSharedPath, string sHardLinkPath)
        {
            int iRet = 0;
            string sExtension = "";

            try
            {
                if (patch != null)
                {
                    Trace.WriteLine("");
                    Trace.WriteLine("   Setting Paths as follows:");
                    Trace.WriteLine("         Shared Folder = " + sSharedPath);
                    Trace.WriteLine("      Hard Link Folder = " + sHardLinkPath);
                    Trace.WriteLine("");

                    // A missing folder is not an error: the pass is logged as skipped and 0 is
                    // returned.
                    if (!Directory.Exists(sSharedPath))
                    {
                        Trace.WriteLine("   The Shared Folder doesn't exist, skipping test!");
                        Trace.WriteLine(" ");
                        return iRet;
                    }

                    if (!Directory.Exists(sHardLinkPath))
                    {
                        Trace.WriteLine("   The Hard Link Folder doesn't exist, skipping test!");
                        Trace.WriteLine(" ");
                        return iRet;
                    }

                    // DirectoryInfo.FullName resolves ".." segments, and ToLower makes the match
                    // case-insensitive. If both paths named the same folder, every file would be
                    // found in "both" places and the only copy would be deleted.
                    if (new DirectoryInfo(sSharedPath).FullName.ToLower() == new DirectoryInfo(sHardLinkPath).FullName.ToLower())
                    {

                        Trace.WriteLine("   The Shared and Hard Links Folders are the same, skipping test!");
                        return iRet;
                    }

                    foreach (Product prod in patch.Products)
                    {
                        Trace.WriteLine("   Current Product:  " + prod.Name);

                        foreach (PatchFile currentFile in prod.Files)
                        {
                            // GetExtension returns the dot and the extension, so "App.EXE" gives
                            // ".EXE", which matches after ToLower; a file with no extension gives
                            // an empty string and is skipped.
                            sExtension = Path.GetExtension(currentFile.TargetFile);

                            if (!(String.IsNullOrEmpty(sExtension)))
                            {
                                if (sExtension.ToLower() == ".exe")
                                {
                                    Trace.WriteLine("      Current File:  " + currentFile.TargetFile);

                                    // Both paths use the manifest's relative TargetFile. The only
                                    // test is that the file exists in both folders; contents and
                                    // link status are not compared.
                                    if ((File.Exists(Path.Combine(sSharedPath, currentFile.TargetFile))) && (File.Exists(Path.Combine(sHardLinkPath, currentFile.TargetFile))))
                                    {
                                        // We're going to assume that the current file is a hard link.
                                        Trace.WriteLine("      Hard link found, attempting to remove...");

                                        try
                                        {
                                            // Only the copy in the target folder is deleted; the
                                            // shared-folder copy is never touched.
                                            File.Delete(Path.Combine(sHardLinkPath, currentFile.TargetFile));
                                            Trace.WriteLine("      Removal successful.");
                                        }
                                        catch
                                        {
                                            // A failed delete is only logged, so the pass still
                                            // returns 0.
                                            Trace.WriteLine("      Unable to remove, skipping.");
                                        }
                                    }
                                    else
                                    {
                                        Trace.WriteLine("      Hard link not found, skipping.");
                                    }
                                }                        
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from enumerating products or files stops the whole pass, and the
                // remaining products are not processed.
                Trace.WriteLine("   Exception caught in LaunchHardLinkCleaner(): " + ex.Message);
                iRet = -1;
            }

            return iRet;
        }
    }
}
