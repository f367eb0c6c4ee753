/*
 * Download settings: date subfolders off by default, size cap in KB.
 */
namespace peltetro.com
{
    public class Config
    {
        public bool IsDate = false;
        public int Max = 40960;
    }
}
