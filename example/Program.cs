using System;
using System.Collections;
using BackupAgent.VSS;
using VSSHelperWrapper;

namespace Example
{
    /// <summary>
    /// Reads the paths given on the command line through snapshots, as the backup agent does:
    /// first each file's path inside a copy of its volume, then the drive each path's snapshot
    /// is mapped to.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                Wrapper wrapper = new Wrapper();
                foreach (string path in args)
                {
                    Console.WriteLine(wrapper.GetVSSFile(path));
                }
                wrapper.Finalize();

                if (!VSSClient.IsVssServiceRunning())
                {
                    VSSClient.StartVssService();
                }
                using (VSSClient client = VSSClient.GetInstance())
                {
                    client.CreateVssVolume(new ArrayList(args));
                    foreach (string path in args)
                    {
                        Console.WriteLine("{0} -> {1}", path, client.GetVssVoumeMountPoint(path));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
