/*
 * Keeps one process-wide client that snapshots a set of volumes together and exposes each snapshot
 * under a free drive letter. GetInstance returns the client only while the VSS service is running
 * or starting. CreateVssVolume adds the requested volumes to the helper and creates the set with
 * retries, then LoadAllVolumes walks the helper's volumes, recording original mount point to
 * snapshot volume name and giving each snapshot volume a drive letter through DefineDosDevice.
 * Callers resolve a mount point with GetVssVoumeMountPoint, which chains the two tables. Dispose
 * removes the drive letters, releases the set and clears the singleton; static helpers find,
 * start, stop and wait on the service through ServiceController.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using BackupAgent.Diagnostics.Interfaces;
using BackupAgent.VssHelperWrappers;
using BackupAgent.VSSXP;
using System.ServiceProcess;


namespace VSSHelperWrapper {
	public class VSSClient : IDisposable {
    
    /// <summary>
    /// Service names matched case-insensitively by GetService; the VSS name also gates GetInstance
    /// through IsVssServiceRunning.
    /// </summary>
    private const string VssServiceName = "VSS";
    private const string McpServiceName = "SwPrv";

    /// <summary>
    /// DefineDosDevice flags; in the code shown only DDD_REMOVE_DEFINITION is passed, by
    /// UnmapFolderFromDrive, while mapping passes 0.
    /// </summary>
    internal const UInt32 DDD_RAW_TARGET_PATH = 0x00000001;
    internal const UInt32 DDD_REMOVE_DEFINITION = 0x00000002;
    internal const UInt32 DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
    internal const UInt32 DDD_NO_BROADCAST_SYSTEM = 0x00000008;

    #region since we do not have nice class structures, the actually handling, mapping etc

    /// <summary>
    /// Replaced wholesale by ReCreateVSSHelper, which first calls ReleaseVssVolume(false) on the
    /// old one.
    /// </summary>
    private IVssWrapper helper = null;

		/// <summary>
		/// Keyed by the upper-cased original mount point, as GetVssVoume looks it up, and holding the
		/// snapshot volume name.
		/// </summary>
		private Hashtable volumes;

    /// <summary>
    /// The dictionary of already mapped Volumes and their drive letter
    /// </summary>
    private Hashtable shadowVoulumesMap = new Hashtable();

    /// <summary>
    /// Set by GetInstance, and reset to null by Dispose and by GetInstance whenever the service is
    /// not running.
    /// </summary>
    private static VSSClient vssclient;
    #endregion

    /// <summary>
    /// Win32 call that, with flags 0, makes a drive letter an alias for a target path, and with
    /// DDD_REMOVE_DEFINITION removes such an alias; returns true on success.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool DefineDosDevice(
      uint dwFlags,
      string lpDeviceName, string lpTargetPath);

    /// <summary>
    /// Win32 call that writes the current target of a device name such as "X:" into the buffer;
    /// IsDriveFree reads an empty buffer as an unused letter.
    /// </summary>
    [DllImport("Kernel32.dll")]
    private static extern uint QueryDosDevice(
          string lpDeviceName, StringBuilder lpTargetPath,
          uint ucchMax);


    #region Constructor and Dispose
    /// <summary>
    /// Reached only from GetInstance; builds the first helper before the volume table exists.
    /// </summary>
    private VSSClient() {

      ReCreateVSSHelper();

			volumes = new Hashtable();

		}

		public void Dispose() {
			try {
				foreach (DictionaryEntry entry in shadowVoulumesMap) {
					string value = entry.Value.ToString();
					string key = entry.Key.ToString();
          // Each entry maps a snapshot volume name to a drive root; "Y:\" becomes "Y:" after
          // upper-casing and stripping backslashes, the bare letter form used when it was defined.
          UnmapFolderFromDrive(value.ToUpper().Replace("\\", ""), key);
				}
			} finally {
				// Runs even when unmapping throws; ReleaseVss logs its own failures instead of
				// throwing, so the table and singleton are then reset and the next GetInstance
				// builds a new client.
				ReleaseVss();
        shadowVoulumesMap = new Hashtable();
        vssclient = null;
			}
		}
		#endregion

		#region Singleton Pattern
		/// <summary>
		/// provide a private constructor which will safeguard instantialtion
		/// if one instance already is existent
		/// </summary>
		/// <returns></returns>
		public static VSSClient GetInstance() {

      // Returns null when the service is neither running nor starting, and drops any existing
      // instance in that case; callers must check for null.
      if (IsVssServiceRunning()) {
        if (vssclient == null)
          vssclient = new VSSClient();
      }
      else
        vssclient = null;

			return vssclient;
		}
		#endregion

		#region Properties
    /// <summary>
    /// Chooses the 2003 helper on 5.2 and later, e.g. 5.2 or 6.1, and the XP helper on 5.1 or
    /// earlier.
    /// </summary>
    private bool EnabledEnhancedVss {
      get {
        int MajorVersion = Environment.OSVersion.Version.Major;
        int MinorVersion = Environment.OSVersion.Version.Minor;

        if (MajorVersion == 5 && MinorVersion <= 1)
          return false;
        if (MajorVersion < 5)
          return false;

        return true;
      }
    }

    /// <summary>
    /// True from 5.1 on: 5.0 gives false, 5.1 true, 10.0 true. When false, IsVssServiceRunning
    /// skips the service query.
    /// </summary>
    public static bool IsVssEnabled {
      get {
        Int32 MajorVersion = Environment.OSVersion.Version.Major;
        Int32 MinorVersion = Environment.OSVersion.Version.Minor;

        if (MajorVersion == 5 && MinorVersion >= 1)
          return true;
        else
          return MajorVersion >= 6;
      }
    }
		#endregion

		#region Public
		/// <summary>
		/// Adds every volume to one snapshot set and creates it, retrying up to 6 times on the
		/// errors IsRetryableError lists. Returns true only after a snapshot was created and its
		/// volumes were loaded and mapped; any other error is thrown.
		/// </summary>
		public bool CreateVssVolume(ArrayList requestedVolumes) {
			DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { requestedVolumes }, string.Empty);

			bool hasCreated = false;
			ulong hResult = 0;
			string errorMsg = string.Empty;

      int counter = 0;
      // At most six passes, each after the first on a fresh helper following a retryable failure.
      int maxCounter = 6;

      try {
        while (counter < maxCounter) {
          // With an empty list hResult stays 0 and the set is created with no volumes added.
          foreach (string volume in requestedVolumes) {
            hResult = helper.AddVolume(volume);
            // Stops adding volumes at the first error; after a retryable one the set is rebuilt
            // from scratch on a new helper.
            if (hResult != 0) {
              break;
            }
          }

          // Creation is attempted only when every AddVolume returned 0, so a non-retryable
          // error from AddVolume skips creation and falls through to the throw below.
          if (hResult == 0) {
            hResult = helper.CreateVssVolume();
            // CheckError maps only 0 to an empty string; any other code, including the VSS_S_ ones
            // it names, leaves hasCreated false and is thrown after the loop.
            if (!IsRetryableError(hResult)) {
              errorMsg = CheckError(hResult);
              if (errorMsg == string.Empty) {
                LoadAllVolumes();
                hasCreated = true;
              }
            }
          }

          // A retryable code is reset to 0, so if all six passes fail that way, CheckError after
          // the loop finds nothing and the method returns false rather than throwing.
          if (!IsRetryableError(hResult)) {
            break;
          }
          else {
            hResult = 0;
          }

          counter++;
          ReCreateVSSHelper();
          if (counter < maxCounter) {
            // Waits grow with the pass count: 5, 10, 15, 20 and 25 seconds, 75 in all. After the
            // sixth pass the helper is still recreated but there is no wait.
            System.Threading.Thread.Sleep(counter * 5 * 1000);
          }
        }

        errorMsg = CheckError(hResult);
        if (errorMsg != string.Empty) {
          DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { requestedVolumes }, string.Format("VSS_ERROR: {0}", errorMsg));
          throw new Exception(errorMsg);
        }
      } catch (System.Exception ex) {
        DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { requestedVolumes }, string.Format("VSS_ERROR: {0}", errorMsg), ex.Message, ex.StackTrace);
        throw new Exception(errorMsg, ex);
      }

			return hasCreated;
		}
		#endregion

    #region private Methods
    /// <summary>
    /// Passes false to the old helper's ReleaseVssVolume before dropping it, then builds a
    /// Vss2003Wrapper when EnabledEnhancedVss holds and a VssXpWrapper otherwise. In the
    /// constructor no helper exists yet, so the release is skipped.
    /// </summary>
    private void ReCreateVSSHelper() {
      if (helper != null) {
        helper.ReleaseVssVolume(false);
        helper = null;
      }

      if (EnabledEnhancedVss) {
        DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, "Windows Enhanced VSS");
        helper = new Vss2003Wrapper();
      }
      else {
        DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, "Windows Reduced VSS");
        helper = new VssXpWrapper();
      }
    }

		/// <summary>
		/// load all virtual volumes 
		///  into the volumes including a mapping to a vss virtual volume 
		/// </summary>
		private void LoadAllVolumes() {
			string mountpoint = String.Empty;
			string vssVolumeName = String.Empty;
			try {

				//set counter to 0
				helper.Reset();

				//get the names of the vss volumes
				while (helper.NextVolume()) {
					// Reset rewinds the helper's cursor and each NextVolume step exposes one
					// volume, whose mount point and snapshot name arrive through ref. Keys are
					// upper-cased to match GetVssVoume; a repeated mount point makes Hashtable.Add
					// throw, which the catch rethrows.
					helper.GetCurrentVolume(ref mountpoint, ref vssVolumeName);
					volumes.Add(mountpoint.ToUpper(), vssVolumeName);
          // Each snapshot volume also gets its own drive letter, recorded in shadowVoulumesMap.
          MapVssVolumeToDrive(vssVolumeName);
				}
			} catch (Exception ex) {
				DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[0], "VSS_ERROR: Mapping the drives", ex.Message, ex.StackTrace);
				throw new Exception("VSS_ERROR: Mapping the drives", ex);
			}
		}
		#endregion

		#region Service Handling
		/// <summary>
		/// decides if the VSS service is running
		/// </summary>
		/// <returns></returns>
		public static bool IsVssServiceRunning() {

			DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, string.Empty);

			bool running = false;
			// Without IsVssEnabled no service is queried and false is returned; StartPending
			// counts as running, so a service still coming up is accepted.
			if (IsVssEnabled) {

				ServiceController sc = GetService(VssServiceName);

				running = sc.Status.Equals(ServiceControllerStatus.Running) ||
						sc.Status.Equals(ServiceControllerStatus.StartPending);
			}
			return running;
		}

    /// <summary>
    /// Gets the service in the service data base per servise name
    /// </summary>
    /// <param name="serviceName"></param>
    /// <returns></returns>
    public static ServiceController GetService(string serviceName) {
      ServiceController result = null;
      // Linear scan of every installed service, case-insensitive; returns null when none matches.
      foreach (ServiceController sc in ServiceController.GetServices()) {
        if (sc.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase)) {
          result = sc;
          break;
        }
      }
      return result;
    }

    /// <summary>
    /// Gets the VSS Service
    /// </summary>
    /// <returns></returns>
    public static ServiceController GetVssService() {
      return GetService(VssServiceName);
    }

    /// <summary>
    /// Gets the MS Prv Service
    /// </summary>
    /// <returns></returns>
    public static ServiceController GetMSPrv() {
      return GetService(McpServiceName);
    }

    /// <summary>
    /// stop the vss service
    /// </summary>
    /// <returns></returns>
    public static bool StopVssService(bool waitForStop) {
      DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, string.Empty);
      bool result = false;

      ServiceController sc = GetVssService();
      if (sc != null) {
        if (sc.Status.Equals(ServiceControllerStatus.Running)) {
          sc.Stop();
          result = true;
        }
      }
      if (sc != null) {
        // wait until the service is really stopped
        if (waitForStop) {
          // With waitForStop the earlier result is replaced by whether Stopped was reached in
          // time, so an already stopped service gives true. Without it, true means only that Stop
          // was issued.
          result = WaitForStatus(sc, ServiceControllerStatus.Stopped);
        }
      }
      return result;
    }

    public static bool WaitForStatus(ServiceController service, ServiceControllerStatus requiredStatus) {
      return WaitForStatus(service, requiredStatus, 10);
    }

    public static bool WaitForStatus(ServiceController service, ServiceControllerStatus requiredStatus, int maxWaitTimes) {
      if (service == null) {
        return false;
      }

      int counter = 0;
      bool result = true;
      // ServiceController caches Status, so Refresh runs after each 100 ms sleep. The loop gives
      // up once counter exceeds maxWaitTimes: the default 10 allows 11 sleeps, about 1.1 seconds.
      // A status that already matches returns true at once.
      while (!service.Status.Equals(requiredStatus)) {
        System.Threading.Thread.Sleep(100);
        counter++;
        if (counter > maxWaitTimes) {
          DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[0], string.Format("VSS: Required status '{0}' not reached. Current status is '{1}'", requiredStatus, service.Status));
          result = false;
          break;
        }
        service.Refresh();
      }
      return result;
    }

    /// <summary>
    /// Awaits a requiredStatus for the vss service
    /// </summary>
    /// <param name="requiredStatus"></param>
    /// <returns></returns>
    public static bool WaitForStatus(ServiceControllerStatus requiredStatus) {
      // Returns false when no VSS service is installed.
      ServiceController service = GetVssService();
      if (service == null) {
        return false;
      }
      return WaitForStatus(service, requiredStatus);
    }

    /// <summary>
    /// Starts the service
    /// </summary>
    /// <returns></returns>
    public static bool StartVssService() {
			DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, "VSS: Trying to start the VSS service");

      ServiceController sc = GetVssService();
			bool hasStarted = false;
			if (sc != null) {
				if (!sc.Status.Equals(ServiceControllerStatus.Running)) {
					sc.Start();
          hasStarted = true;
				}
			}
      if (sc != null) {
        // Whenever the service exists, the result becomes whether it reached Running within the
        // wait, so an already running service also returns true. A missing service returns false.
        hasStarted = WaitForStatus(sc, ServiceControllerStatus.Running);
				DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, "VSS: Start checking if the service is running");
		  }

    	DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, string.Format("VSS: Service is now running: {0}", hasStarted));
      return hasStarted;
		}
		#endregion

    #region utilities
    /// <summary>
    /// get back the vss volume of the given mountpoint
    /// </summary>
    /// <param name="mountpoint"></param>
    /// <returns></returns>
    public string GetVssVoume(string mountpoint) {
      // make sure the mountpoint is uppercase
      return (string)volumes[mountpoint.ToUpper()];
    }

    /// <summary>
    /// Keyed by snapshot volume name, returning a drive root such as "X:\", or null when that
    /// volume was not mapped.
    /// </summary>
    public string GetVssDriveMap(string volumeName) {
      return (string)shadowVoulumesMap[volumeName];
    }

    public string GetVssVoumeMountPoint(string mountpoint) {
      string result = string.Empty;
      string volumeName = GetVssVoume(mountpoint);

      // Chains the two tables: an unknown mount point returns an empty string, while a known one
      // whose drive mapping failed returns null.
      if (!string.IsNullOrEmpty(volumeName)) {
        result = GetVssDriveMap(volumeName);
      }
      return result;
    }
    #endregion

    #region release VSSVolume
    public bool ReleaseVssVolume(bool success) {
			DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { success }, string.Empty);
			bool hasFineResult = false;
			string errorMessage = String.Empty;

			try {
				// Any code other than 0 is logged and thrown, then wrapped by the catch with the
				// original inside; the mount point and drive tables are left as they are.
				ulong hResult = helper.ReleaseVssVolume(success);
				errorMessage = CheckError(hResult);
				if (errorMessage != String.Empty) {
          DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { success }, string.Format("Thread name: {0}. VSS_ERROR: {1}", System.Threading.Thread.CurrentThread.Name, errorMessage));
          throw new Exception(errorMessage);
				}
        hasFineResult = true;

			} catch (Exception ex) {
				DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { success }, string.Format("Thread name: {0}. VSS_ERROR: {1}", System.Threading.Thread.CurrentThread.Name, errorMessage), ex.Message, ex.StackTrace);
        throw new Exception(errorMessage, ex);
			}
			return hasFineResult;
		}

		private void ReleaseVss() {

			DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, String.Empty);

			string errorMsg = String.Empty;
			try {
				// Releases with true, then rewinds the helper's volume cursor; failures are only
				// logged, so Dispose can go on.
				ulong hResult = helper.ReleaseVssVolume(true);
				helper.Reset();
				errorMsg = CheckError(hResult);
				if (errorMsg != String.Empty) {
					DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, string.Format("Thread name: {0}. VSS_ERROR: {1}", System.Threading.Thread.CurrentThread.Name, errorMsg));
				}
			} catch (Exception ex) {
				DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { string.Empty }, string.Format("Thread name: {0}. VSS_ERROR: {1}", System.Threading.Thread.CurrentThread.Name, errorMsg), ex.Message, ex.StackTrace);
			}
		}
		#endregion

		#region mapping
		private void MapVssVolumeToDrive(string volumename) {
      DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.WARN, new object[] { volumename }, string.Empty);

			// Scans down from Z for the first letter that QueryDosDevice reports unused: if Z: and
			// Y: are taken, X: is chosen. The mapping is recorded only when DefineDosDevice
			// succeeds.
			int counter = 'Z';
			while (!IsDriveFree(((char)counter) + ":")) { //Check if drive is available
				counter--;
			}
      
      //set to candidate
      if (MapVolumeToDrive(((char)counter) + ":", volumename)) {
				string driveRoot = ((char)counter) + ":\\";

				shadowVoulumesMap.Add(volumename, driveRoot);
			}
		}
		#endregion

		#region private methods
		/// <summary>
		/// helper for error handling and differenctiating errors
		/// that could induce a recreation of the VSS Helper class
		/// </summary>
		/// <param name="hResult"></param>
		/// <returns></returns>
		private bool IsRetryableError(ulong hResult) {
			// Seven codes count as retryable, and CreateVssVolume rebuilds the helper and tries
			// again for them; every other code, 0 included, returns false.
			bool hasErrors = false;
			switch (hResult) {
				//remove states
				case 0x80042312: // VSS_E_MAXIMUM_NUMBER_OF_VOLUMES_REACHED
					hasErrors = true;
					break;
				case 0x80042313: // VSS_E_FLUSH_WRITES_TIMEOUT
					hasErrors = true;
					break;
				case 0x80042314: // VSS_E_HOLD_WRITES_TIMEOUT
					hasErrors = true;
					break;
				case 0x80042315: // VSS_E_UNEXPECTED_WRITER_ERROR
					hasErrors = true;
					break;
				case 0x80042316: // VSS_E_SNAPSHOT_SET_IN_PROGRESS
					hasErrors = true;
					break;
				case 0x80042317: // VSS_E_MAXIMUM_NUMBER_OF_SNAPSHOTS_REACHED
					hasErrors = true;
					break;
				case 0x80042319: // VSS_E_WRITER_NOT_RESPONDING
					hasErrors = true;
					break;
				default:
					hasErrors = false;
					break;
			}
			return hasErrors;
		}

		private string CheckError(ulong hResult) {
			string vssErrorMessage = "";
			// Only 0 gives an empty string, which callers read as success. A code not listed
			// becomes "VSS_UNKNOWN HRESULT:" plus lowercase hex, e.g. 0x1A gives "VSS_UNKNOWN
			// HRESULT:1a".
			switch (hResult) {
				case 0x80042301:
					vssErrorMessage = "VSS_E_BAD_STATE";
					break;
				case 0x80042303:
					vssErrorMessage = "VSS_E_PROVIDER_ALREADY_REGISTERED";
					break;
				case 0x80042304:
					vssErrorMessage = "VSS_E_PROVIDER_NOT_REGISTERED";
					break;
				case 0x80042306:
					vssErrorMessage = "VSS_E_PROVIDER_VETO";
					break;
				case 0x80042307:
					vssErrorMessage = "VSS_E_PROVIDER_IN_USE";
					break;
				case 0x80042308:
					vssErrorMessage = "VSS_E_OBJECT_NOT_FOUND";
					break;
				case 0x8004230C:
					vssErrorMessage = "VSS_E_VOLUME_NOT_SUPPORTED";
					break;
				case 0x8004230D:
					vssErrorMessage = "VSS_E_OBJECT_ALREADY_EXISTS";
					break;
				case 0x8004230E:
					vssErrorMessage = "VSS_E_VOLUME_NOT_SUPPORTED_BY_PROVIDER";
					break;
				case 0x8004230F:
					vssErrorMessage = "VSS_E_UNEXPECTED_PROVIDER_ERROR";
					break;
				case 0x80042310:
					vssErrorMessage = "VSS_E_CORRUPT_XML_DOCUMENT";
					break;
				case 0x80042311:
					vssErrorMessage = "VSS_E_INVALID_XML_DOCUMENT";
					break;
				case 0x80042312:
					vssErrorMessage = "VSS_E_MAXIMUM_NUMBER_OF_VOLUMES_REACHED";
					break;
				case 0x80042313:
					vssErrorMessage = "VSS_E_FLUSH_WRITES_TIMEOUT";
					break;
				case 0x80042314:
					vssErrorMessage = "VSS_E_HOLD_WRITES_TIMEOUT";
					break;
				case 0x80042315:
					vssErrorMessage = "VSS_E_UNEXPECTED_WRITER_ERROR";
					break;
				case 0x80042316:
					vssErrorMessage = "VSS_E_SNAPSHOT_SET_IN_PROGRESS";
					break;
				case 0x80042317:
					vssErrorMessage = "VSS_E_MAXIMUM_NUMBER_OF_SNAPSHOTS_REACHED";
					break;
				case 0x80042318:
					vssErrorMessage = "VSS_E_WRITER_INFRASTRUCTURE";
					break;
				case 0x80042319:
					vssErrorMessage = "VSS_E_WRITER_NOT_RESPONDING";
					break;
				case 0x8004231A:
					vssErrorMessage = "VSS_E_WRITER_ALREADY_SUBSCRIBED";
					break;
				case 0x8004231B:
					vssErrorMessage = "VSS_E_UNSUPPORTED_CONTEXT";
					break;
				case 0x8004231D:
					vssErrorMessage = "VSS_E_VOLUME_IN_USE";
					break;
				case 0x8004231E:
					vssErrorMessage = "VSS_E_MAXIMUM_DIFFAREA_ASSOCIATIONS_REACHED";
					break;
				case 0x8004231F:
					vssErrorMessage = "VSS_E_INSUFFICIENT_STORAGE";
					break;
				case 0x80042320:
					vssErrorMessage = "VSS_E_NO_SNAPSHOTS_IMPORTED";
					break;
				case 0x80042321:
					vssErrorMessage = "VSS_E_SOME_SNAPSHOTS_NOT_IMPORTED";
					break;
				case 0x80042322:
					vssErrorMessage = "VSS_E_MAXIMUM_NUMBER_OF_REMOTE_MACHINES_REACHED";
					break;
				case 0x80042323:
					vssErrorMessage = "VSS_E_REMOTE_SERVER_UNAVAILABLE";
					break;
				case 0x80042324:
					vssErrorMessage = "VSS_E_REMOTE_SERVER_UNSUPPORTED";
					break;
				case 0x80042325:
					vssErrorMessage = "VSS_E_REVERT_IN_PROGRESS";
					break;
				case 0x80042326:
					vssErrorMessage = "VSS_E_REVERT_VOLUME_LOST";
					break;
				case 0x00042309:
					vssErrorMessage = "VSS_S_ASYNC_PENDING";
					break;
				case 0x0004230A:
					vssErrorMessage = "VSS_S_ASYNC_FINISHED";
					break;
				case 0x0004230B:
					vssErrorMessage = "VSS_S_ASYNC_CANCELLED";
					break;
				case 0x00042320:
					vssErrorMessage = "VSS_S_SOME_SNAPSHOTS_NOT_IMPORTED";
					break;
				case 0x08004237:
					vssErrorMessage = "VSS_E_REBOOT_REQUIRED";
					break;
				case 0:
					vssErrorMessage = "";
					break;
				default:
					vssErrorMessage = "VSS_UNKNOWN HRESULT:" + hResult.ToString("x");
					break;
			}
			return vssErrorMessage;
		}

		#endregion

    #region VSS 2003 wild drive mapping
    private bool MapVolumeToDrive(string driveLetter, string volumeName) {
      bool hasDone;
      StringBuilder targetPath = new StringBuilder(1024);
      
      QueryDosDevice(driveLetter, targetPath, 1024);

      if (IsDriveFree(driveLetter))
      {
        hasDone = false;      
      }
      
      // Flags 0 defines the letter as an alias for the volume name; the return value decides
      // whether MapVssVolumeToDrive records the mapping.
      hasDone = DefineDosDevice(0, driveLetter, volumeName);
      return hasDone;
    }

    /// <summary>
    /// A letter counts as free when QueryDosDevice returns no target for it.
    /// </summary>
    private bool IsDriveFree(string driveLetter) {
			bool isFree = false;
      StringBuilder targetPath = new StringBuilder(1024);

      QueryDosDevice(driveLetter, targetPath, 1024);

      // Any text in the 1024-character buffer means the letter already has a device.
      if (targetPath.Length == 0) {
				isFree = true;
			}

			return isFree;
    }

    /// <summary>
    /// Dos Device function 'Unmap folder <-> Drive'.
    /// This function deletes a defined dos device
    /// </summary>
    /// <param name="driveLetter">i.e. F:</param>
    /// <param name="volumeName">i.e. \\?\Volume{40b2e89e-b863-4447-9f00-dfa7bbfeb8da}\</param>
    /// <returns></returns>
    private bool UnmapFolderFromDrive(string driveLetter, string volumeName) {
      // Dispose passes the letter without a trailing backslash, together with the volume name that
      // was mapped to it.
      return DefineDosDevice(DDD_REMOVE_DEFINITION, driveLetter, volumeName);
    }

    #endregion
  }
}
