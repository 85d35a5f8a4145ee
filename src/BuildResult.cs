/*
 * Output path, content and zip byte sizes, and file count of one build.
 */
namespace GModAddonShrinker
{
    public sealed class BuildResult
    {
        public string OutputPath;
        public long ContentBytes;
        public long ZipBytes;
        public int FileCount;
    }
}
