/*
 * Maps a file path onto a snapshot copy of its volume. GetVSSFile takes the file's root, has the
 * helper create a copy for that root the first time it is seen, and rewrites the path under the
 * copy's location. The helper, XP or 2003, is picked once in the constructor from the OS version.
 * Each root's copy location and release index sit in two hashtables kept in step, so a root is
 * copied once until Finalize(file) or Finalize() releases it.
 */
using System;
using System.Collections;
using System.IO;
using BackupAgent.VSSXP;
using BackupAgent.VssHelperWrappers;
using BackupAgent.Diagnostics.Interfaces;

namespace BackupAgent.VSS
{
    /// <summary>
    /// A wrapper around the vss helper.
    /// Able to create a vss copy and return the mount point of it.
    /// </summary>
    public class Wrapper
    {

        #region since we do not have nice class structures, the actually handling, mapping etc

        private IVssWrapper helper = null;

        /// <summary>
        /// Root path from Directory.GetDirectoryRoot to the copy location the helper wrote into
        /// vssVolume.
        /// </summary>
        private Hashtable volumes;
        /// <summary>
        /// Same keys as volumes, holding each copy's index, which Finalize passes to
        /// ReleaseVSSCopy.
        /// </summary>
        private Hashtable volumeIndices;

        #endregion

        #region Properties

        /// <summary>
        /// Picks the helper by OS: 5.1 (XP) selects the XP helper, and everything else selects the
        /// 2003 one. The setter does nothing.
        /// </summary>
        private bool Enabled2003
        {
            get
            {
                int MajorVersion = Environment.OSVersion.Version.Major;
                int MinorVersion = Environment.OSVersion.Version.Minor;

                if (MajorVersion == 5 && MinorVersion == 1)
                    return false;
                else
                    return true;
            }
            set { }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor for the wrapper
        /// </summary>
        public Wrapper()
        {
            if (Enabled2003)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { "Windows 2003 VSS" }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);
                helper = new Vss2003Wrapper();
            }
            else
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { "Windows XP VSS" }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);
                helper = new VssXpWrapper();
            }

            volumes = new Hashtable();
            volumeIndices = new Hashtable();
        }
        #endregion

        #region Publics
        /// <summary>
        /// returns a vss mount point.
        /// Also creates a vss copy if there is none.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public string GetVSSFile(string file)
        {

            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { file }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);
            // The root keeps its separator, e.g. "C:\" for "C:\data\a.txt", and serves as the
            // cache key, so all files on one volume share one copy.
            string volume = GetVolumeFromFile(file);

            // chek if this volume already has one
            if (!volumes.ContainsKey(volume))
            {
                // create a new vss copy
                CreateVSSCopy(volume);
            }

            // return it
            string vssFile = Path.Combine(volumes[volume] as string, file.Substring(volume.Length));

            // For "C:\data\a.txt" the root has length 3, so the relative "data\a.txt" is appended
            // to the copy location recorded for "C:\".
            return vssFile;
        }
        #endregion

        #region private helpers

        /// <summary>
        /// return the volume (root folder)
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private string GetVolumeFromFile(string filename)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { filename }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);
            return Directory.GetDirectoryRoot(filename);
        }

        /// <summary>
        /// Runs only for a root not yet recorded, since Hashtable.Add throws on a duplicate key.
        /// index starts at -1 and vssVolume at the volume itself; the helper overwrites both
        /// through ref.
        /// </summary>
        private int CreateVSSCopy(string volume)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { volume }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);
            int hResult = 0;
            int index = -1;
            string vssVolume = volume;
            try
            {
                hResult = helper.CreateVSSCopy(volume, ref index, ref vssVolume);
            }
            catch (Exception e)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { volume }, "Thread name: " + System.Threading.Thread.CurrentThread.Name, e.Message, e.StackTrace);
                // After an exception the copy is released with whatever index was set, -1 if none,
                // and the entry is still recorded, so this volume is not tried again.
                helper.ReleaseVSSCopy(index);
            }

            // record it
            volumes.Add(volume, vssVolume);
            volumeIndices.Add(volume, index);

            return hResult;
        }

        /// <summary>
        /// Releases and forgets the copy for the file's root, so the next GetVSSFile on that volume
        /// makes a new one; a root with no copy returns 0 without calling the helper.
        /// </summary>
        public int Finalize(string file)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { file }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);
            int hResult = 0;
            string volume = GetVolumeFromFile(file);
            if (volumeIndices.ContainsKey(volume))
            {
                hResult = helper.ReleaseVSSCopy((int)volumeIndices[volume]);
                volumeIndices.Remove(volume);
                volumes.Remove(volume);
            }
            return hResult;
        }

        /// <summary>
        /// Keys are collected and removed after the loop, since changing a Hashtable while
        /// enumerating it throws InvalidOperationException.
        /// </summary>
        public int Finalize()
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[0], "Thread name: " + System.Threading.Thread.CurrentThread.Name);

            int hResult = 0;
            ArrayList list = new ArrayList();
            foreach (string volume in volumes.Keys)
            {
                hResult = helper.ReleaseVSSCopy((int)volumeIndices[volume]);
                list.Add(volume);
                // The failing volume is already listed and so is forgotten; volumes not yet
                // reached stay recorded, and the failing code is returned. With no copies the
                // result is 0.
                if (hResult != 0)
                {
                    break;
                }
            }
            foreach (string volume in list)
            {
                volumeIndices.Remove(volume);
                volumes.Remove(volume);
            }
            return hResult;
        }

        #endregion

    }
}
