// A blank placeholder for the authored art, which is not part of the project: every sprite is a
// transparent texture of a plausible natural size, so the world view lays the art out (and the
// artwork checks measure it) as it would the real drawings, but nothing shows.
using UnityEngine;

namespace EmberRail.Player
{
    public static class PlaceholderArt
    {
        const float PixelsPerUnit = 64f;

        /// <summary>The palette the scene assigned: robots, nest, carrot, rocks, enemies and the
        /// conductor's portrait. Whatever the world view draws procedurally when unset stays null.</summary>
        public static ArtPalette Create()
        {
            var palette = ScriptableObject.CreateInstance<ArtPalette>();
            palette.name = "Placeholder art palette";
            palette.robot = Blank("Worker", 64, 64);
            palette.miner = Blank("Miner", 64, 64);
            palette.hauler = Blank("Hauler", 80, 64);
            palette.roller = Blank("Roller", 64, 64);
            palette.cultivator = Blank("Cultivator", 64, 72);
            palette.crawler = Blank("Crawler", 80, 56);
            palette.nest = Blank("Nest", 72, 56);
            palette.carrotPlant = Blank("Carrot", 48, 64);
            palette.carrot = palette.carrotPlant;
            palette.conductorPortrait = Blank("Conductor", 64, 64);
            palette.rockVariants = new[] { Blank("Rock A", 64, 56), Blank("Rock B", 72, 56), Blank("Rock C", 56, 64) };
            palette.enemyVariants = new[] { Blank("Ash creature A", 64, 56), Blank("Ash creature B", 72, 64) };
            return palette;
        }

        /// <summary>A transparent width x height texture as a sprite whose pivot is its bottom centre,
        /// where a standing figure touches the ground.</summary>
        static Sprite Blank(string name, int width, int height)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(new Color32[width * height]);
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0f), PixelsPerUnit);
            sprite.name = name;
            return sprite;
        }
    }
}
