namespace GModAddonShrinker
{
    public static class Fmt
    {
        /// <summary>MB here are SI megabytes (1,000,000 bytes).</summary>
        public static string MB(long bytes) { return (bytes / 1000d / 1000d).ToString("0.00") + " MB"; }

        /// <summary>KB below a megabyte, so an 88 KB saving doesn't print as "0.09 MB".</summary>
        public static string Size(long bytes)
        {
            // 88,000 bytes prints "88 KB", and 1,500,000 prints "1.50 MB".
            return bytes < 1_000_000 ? (bytes / 1e3).ToString("0") + " KB" : MB(bytes);
        }
    }
}
