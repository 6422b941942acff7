// Stand-in for GHI's GHI.Premium.IO.PersistentStorage, the board's SD card. The board's root `\` is the
// working directory here, so mounting "SD" makes sure the folder ./SD is there: the board's `\SD\`.
using System.IO;

namespace GHI.Premium.IO
{
    public class PersistentStorage
    {
        private string _deviceName;

        public PersistentStorage(string deviceName)
        {
            _deviceName = deviceName;
        }

        public void MountFileSystem()
        {
            Directory.CreateDirectory(_deviceName);
        }
    }
}
