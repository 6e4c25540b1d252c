using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace AutoUpdateApp
{
    /// <summary>
    /// Loads the launcher's images from the program's folder once and keeps them until disposed.
    /// </summary>
    internal sealed class AssetStore : IDisposable
    {
        private readonly Dictionary<string, Image> images = new Dictionary<string, Image>();

        public Image Get(string path)
        {
            Image image;
            if (!images.TryGetValue(path, out image))
            {
                image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
                images[path] = image;
            }
            return image;
        }

        public void Dispose()
        {
            foreach (var image in images.Values) image.Dispose();
            images.Clear();
        }
    }
}
