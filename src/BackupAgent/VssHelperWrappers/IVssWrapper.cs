/*
 * Common contract through which callers use either the XP helper or the 2003 helper behind one
 * type.
 */
namespace BackupAgent.VssHelperWrappers
{
    interface IVssWrapper
    {
        uint AddVolume(string volume);
        int CreateVSSCopy(string volume, ref int index, ref string vssVolume);
        uint CreateVssVolume();
        bool GetCurrentVolume(ref string orginalVolume, ref string vssVolume);
        bool NextVolume();
        int ReleaseVSSCopy(int index);
        uint ReleaseVssVolume(bool success);
        void Reset();
    }
}
