using System.Drawing;

namespace WizardEmbreeUtils
{
    /// <summary>
    /// Reads images that are embedded in this assembly under their manifest resource names.
    /// </summary>
    public static class ResourceLoader
    {
        /// <summary>
        /// Returns the named embedded image scaled to width x height.
        /// </summary>
        public static Bitmap LoadEmbeddedIcon(string resourceName, int width, int height)
        {
            using (var stream = typeof(ResourceLoader).Assembly.GetManifestResourceStream(resourceName))
            using (var image = Image.FromStream(stream))
            {
                return new Bitmap(image, width, height);
            }
        }
    }
}
