/*
 * Checks VSSClient against the stub service manager and VSS helper. WithClient starts VSS, takes
 * the instance and runs the test body, then disposes the client and stops VSS in a finally block,
 * so this cleanup happens even when an assertion fails. The Collection attribute puts these tests
 * in one xUnit collection with WrapperTests, so xUnit runs them one after another, not in
 * parallel. This matters because the stubs keep static state that both classes touch: the service
 * statuses, the snapshot set under construction and the shadow copy counter.
 */
using System;
using System.Collections;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using BackupAgent.VssHelperWrappers;
using VSSHelperWrapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// VSSClient is a singleton over per-process state, so each test leaves the VSS service
    /// stopped and no client, as it found them.
    /// </summary>
    [Collection("VSS")]
    public class VSSClientTests
    {
        /// <summary>
        /// Two folders that exist on any test machine serve as two volumes. The stub helper accepts
        /// any existing directory as a volume, and rejects a missing one.
        /// </summary>
        private static readonly string first = AppContext.BaseDirectory;
        private static readonly string second = Path.GetTempPath();

        /// <summary>
        /// VSS is started before GetInstance because GetInstance gives null while VSS is stopped,
        /// as the first test checks.
        /// </summary>
        private static void WithClient(Action<VSSClient> use)
        {
            VSSClient.StartVssService();
            VSSClient client = VSSClient.GetInstance();
            try
            {
                use(client);
            }
            finally
            {
                client.Dispose();
                VSSClient.StopVssService(true);
            }
        }

        /// <summary>
        /// Dispose ends the singleton, so the next GetInstance makes a new client.
        /// </summary>
        [Fact]
        public void GetInstanceGivesOneClientWhileVssRuns()
        {
            Assert.Null(VSSClient.GetInstance());
            WithClient(client =>
            {
                Assert.Same(client, VSSClient.GetInstance());
                client.Dispose();
                VSSClient next = VSSClient.GetInstance();
                Assert.NotSame(client, next);
                next.Dispose();
            });
            Assert.Null(VSSClient.GetInstance());
        }

        /// <summary>
        /// Drive letters are given from Z: downward in the order of the ArrayList: first gets Z:\,
        /// second gets Y:\. After the client is disposed and a new one is made, lettering starts
        /// again at Z:\.
        /// </summary>
        [Fact]
        public void CreateVssVolumeMapsEachShadowVolumeFromZDownUntilDispose()
        {
            WithClient(client =>
            {
                Assert.True(client.CreateVssVolume(new ArrayList { first, second }));
                string shadow = client.GetVssVoume(first);
                Assert.StartsWith(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy", shadow);
                Assert.Equal(@"Z:\", client.GetVssDriveMap(shadow));
                Assert.Equal(@"Y:\", client.GetVssDriveMap(client.GetVssVoume(second)));
            });
            WithClient(client =>
            {
                client.CreateVssVolume(new ArrayList { second });
                Assert.Equal(@"Z:\", client.GetVssDriveMap(client.GetVssVoume(second)));
            });
        }

        /// <summary>
        /// The exception's Message is the name of the VSS error. A missing folder fails the whole
        /// call even when it is followed by a folder that exists.
        /// </summary>
        [Fact]
        public void CreateVssVolumeThrowsTheVssErrorOfAMissingFolder()
        {
            WithClient(client =>
            {
                Exception e = Assert.Throws<Exception>(() => client.CreateVssVolume(new ArrayList { Path.Combine(first, "missing") }));
                Assert.Equal("VSS_E_OBJECT_NOT_FOUND", e.Message);
                e = Assert.Throws<Exception>(() => client.CreateVssVolume(new ArrayList { Path.Combine(first, "missing"), first }));
                Assert.Equal("VSS_E_OBJECT_NOT_FOUND", e.Message);
            });
        }

        /// <summary>
        /// The other wrapper's AddVolume makes its set the one under construction in the stub. The
        /// client's AddVolume then gets VSS_E_SNAPSHOT_SET_IN_PROGRESS until the set is released
        /// after about a second. The test passes only if CreateVssVolume keeps retrying for longer
        /// than that.
        /// </summary>
        [Fact]
        public async Task CreateVssVolumeRetriesWhileAnotherSetIsUnderConstruction()
        {
            Vss2003Wrapper other = new Vss2003Wrapper();
            other.AddVolume(second);
            Task release = Task.Delay(1000).ContinueWith(t => other.ReleaseVssVolume(false));
            WithClient(client =>
            {
                Assert.True(client.CreateVssVolume(new ArrayList { first }));
                Assert.NotNull(client.GetVssVoume(first));
            });
            // Awaiting here makes sure the release has run before the test ends, so the next test
            // does not find the set still under construction.
            await release;
        }

        /// <summary>
        /// A path that was never added gives an empty string, not null.
        /// </summary>
        [Fact]
        public void LookUpsFindTheMountPointAsAddedAndNothingForOthers()
        {
            WithClient(client =>
            {
                client.CreateVssVolume(new ArrayList { first });
                Assert.Equal(@"Z:\", client.GetVssVoumeMountPoint(first));
                Assert.Equal("", client.GetVssVoumeMountPoint(second));
            });
        }

        /// <summary>
        /// The first release clears the stub's added volumes, so a second release gets
        /// VSS_E_BAD_STATE, which is thrown as an Exception.
        /// </summary>
        [Fact]
        public void ReleaseVssVolumeReleasesTheSetOnce()
        {
            WithClient(client =>
            {
                client.CreateVssVolume(new ArrayList { first });
                Assert.True(client.ReleaseVssVolume(true));
                Exception e = Assert.Throws<Exception>(() => client.ReleaseVssVolume(true));
                Assert.Equal("VSS_E_BAD_STATE", e.Message);
            });
        }

        [Fact]
        public void StartAndStopMoveVssBetweenRunningAndStopped()
        {
            Assert.True(VSSClient.IsVssEnabled);
            Assert.True(VSSClient.StartVssService());
            Assert.True(VSSClient.IsVssServiceRunning());
            Assert.True(VSSClient.StopVssService(true));
            Assert.Equal(ServiceControllerStatus.Stopped, VSSClient.GetVssService().Status);
            Assert.Equal("swprv", VSSClient.GetMSPrv().ServiceName);
        }

        /// <summary>
        /// The one-argument overload is checked against the VSS service, which is stopped between
        /// tests. The stub never starts a service by itself, so waiting for Running with a wait of
        /// 1 gives false.
        /// </summary>
        [Fact]
        public void WaitForStatusGivesFalseForNoServiceOrAStatusNotReached()
        {
            Assert.True(VSSClient.WaitForStatus(ServiceControllerStatus.Stopped));
            Assert.False(VSSClient.WaitForStatus(null, ServiceControllerStatus.Running));
            Assert.False(VSSClient.WaitForStatus(VSSClient.GetVssService(), ServiceControllerStatus.Running, 1));
        }
    }
}
