namespace LogHarvest.Setup
{
    static class Product
    {
        /// <summary>The setup's own version, as the build file gives it to the assembly.</summary>
        public static readonly string Version = typeof(Product).Assembly.GetName().Version.ToString(3);
    }
}
