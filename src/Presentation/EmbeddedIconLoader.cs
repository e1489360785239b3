/*
 * Loads the PNG icons embedded in the plug-in as HaldorExpansion.Assets.<file> into sprites, once
 * per file. A file that is not embedded or cannot be decoded gives null, and then an item keeps the
 * icons it had.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HaldorExpansion.Presentation
{
    internal static class EmbeddedIconLoader
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        internal static Sprite LoadUiIcon(string file)
        {
            if (Cache.TryGetValue(file, out Sprite cached) && cached != null) return cached;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HaldorExpansion.Assets." + file))
            {
                if (stream == null) return null;
                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var texture = new Texture2D(2, 2);
                // LoadImage replaces the 2x2 placeholder size with the PNG's own size.
                if (!texture.LoadImage(buffer.ToArray())) return null;
                texture.name = file;
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.name = file;
                Cache[file] = sprite;
                return sprite;
            }
        }

        internal static bool TrySetEmbeddedIcon(ItemDrop.ItemData.SharedData shared, string file)
        {
            Sprite icon = LoadUiIcon(file);
            if (shared == null || icon == null) return false;
            shared.m_icons = new[] { icon };
            return true;
        }
    }
}
