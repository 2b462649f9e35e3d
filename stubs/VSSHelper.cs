// Stand-in for the native VSS helper over Windows' Volume Shadow Copy service, which this Linux
// machine lacks. A shadow copy is only a name; no data is copied. It keeps real state and answers
// with VSS's own codes.
using System;
using System.Collections.Generic;
using System.IO;

namespace BackupAgent.VSSXP
{
    public class VSSHelper
    {
        private const uint VSS_E_BAD_STATE = 0x80042301;
        private const uint VSS_E_OBJECT_NOT_FOUND = 0x80042308;
        private const uint VSS_E_OBJECT_ALREADY_EXISTS = 0x8004230D;
        private const uint VSS_E_SNAPSHOT_SET_IN_PROGRESS = 0x80042316;

        private static readonly object machine = new object();
        // The helper whose snapshot set is under construction; only one at a time in the process.
        private static VSSHelper building;
        private static int shadowCopies;

        private readonly List<string> added = new List<string>();
        private List<string[]> created;
        private int current = -1;
        private readonly HashSet<int> copies = new HashSet<int>();
        private int nextIndex;

        private static string NewShadowCopy()
        {
            return @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy" + ++shadowCopies;
        }

        public uint AddVolume(string volume)
        {
            lock (machine)
            {
                if (created != null)
                    return VSS_E_BAD_STATE;
                if (!Directory.Exists(volume))
                    return VSS_E_OBJECT_NOT_FOUND;
                if (building != null && building != this)
                    return VSS_E_SNAPSHOT_SET_IN_PROGRESS;
                if (added.Exists(v => string.Equals(v, volume, StringComparison.OrdinalIgnoreCase)))
                    return VSS_E_OBJECT_ALREADY_EXISTS;
                added.Add(volume);
                building = this;
                return 0;
            }
        }

        public uint CreateVssVolume()
        {
            lock (machine)
            {
                if (created != null || added.Count == 0)
                    return VSS_E_BAD_STATE;
                created = added.ConvertAll(v => new[] { v, NewShadowCopy() });
                building = null;
                current = -1;
                return 0;
            }
        }

        public void Reset()
        {
            current = -1;
        }

        public bool NextVolume()
        {
            if (created == null || current + 1 >= created.Count)
                return false;
            current++;
            return true;
        }

        public bool GetCurrentVolume(ref string originalVolume, ref string vssVolume)
        {
            if (created == null || current < 0 || current >= created.Count)
                return false;
            originalVolume = created[current][0];
            vssVolume = created[current][1];
            return true;
        }

        public uint ReleaseVssVolume(bool success)
        {
            lock (machine)
            {
                if (added.Count == 0)
                    return VSS_E_BAD_STATE;
                added.Clear();
                created = null;
                if (building == this)
                    building = null;
                return 0;
            }
        }

        public int CreateVSSCopy(string volume, ref int index, ref string vssVolume)
        {
            lock (machine)
            {
                if (!Directory.Exists(volume))
                    return unchecked((int)VSS_E_OBJECT_NOT_FOUND);
                index = nextIndex++;
                vssVolume = NewShadowCopy();
                copies.Add(index);
                return 0;
            }
        }

        public int ReleaseVSSCopy(int index)
        {
            lock (machine)
            {
                return copies.Remove(index) ? 0 : unchecked((int)VSS_E_OBJECT_NOT_FOUND);
            }
        }
    }
}
